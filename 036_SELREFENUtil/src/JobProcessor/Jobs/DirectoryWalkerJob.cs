/*
 * Base class for jobs that apply the abstract Process method to files under a configured
 * directory. Run resolves the directory through Toolbox.GetFilePath and returns with a warning if
 * it does not exist. Otherwise it walks the files, recursing when Recurse is set, and counts
 * processed files against ProcessLimit. When DeleteEmptyDirectories is set it removes empty
 * directories afterwards. Most setters mirror their value into a job attribute through
 * SetAttribute; Ctx and ExcludeDirectoryRegEx do not. Every file in one run receives the same now
 * timestamp.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

using SELREFEN.Util.Logging;
namespace SELREFEN.Util.JobProcessor.Jobs
{
	public abstract class DirectoryWalkerJob : PropertyParamsJob
	{
		protected abstract void Process(string path, DateTime now);
		
		private string baseDir;
		private bool recurse;
		private string filePattern;
		protected Regex regEx;
		private int processLimit;
		private JobContext ctx;
		private bool delEmpty;
		private string excludeDir;
		public  DirectoryWalkerJob(){
			Directory = "C:\\temp";
			Recurse = false;
			FilePattern = null;
		}
		public string Directory {
			get{return baseDir;}
			set{baseDir = value; SetAttribute("Directory", baseDir);}
		}
		public bool Recurse {
			get{return recurse;}
			set{recurse = value; SetAttribute("Recurse", recurse.ToString());}
		}
		public string FilePattern {
			get{return filePattern;}
			set{filePattern = value; 
				// The pattern is compiled once, when it is set; null means every file matches. It
				// is matched against the full path that GetFiles returns.
				this.regEx = filePattern != null ? new Regex(filePattern) : null;
				SetAttribute("FilePattern", filePattern);
			}
		}
		public int ProcessLimit {
			get{return processLimit;}
			// Zero means no limit, because WalkDirectories only checks the limit when processLimit
			// is not 0.
			set{processLimit = value; SetAttribute("ProcessLimit", processLimit);}
		}
		
		public bool DeleteEmptyDirectories {
			get{return delEmpty;}
			set{delEmpty = value; SetAttribute("DeleteEmptyDirectories", delEmpty);}
		}
		public JobContext Ctx {
			get{return ctx;}
			set{ctx = value;}
		}
		public string ExcludeDirectoryRegEx {
			get{return excludeDir;}
			set{excludeDir = value;}
		}
		
		public override void Run(SELREFEN.Util.JobProcessor.JobContext context)
		{
			base.Run(context);
			this.Ctx = context;
			var process_dir = Toolbox.GetFilePath(this.baseDir);
			if(!System.IO.Directory.Exists(process_dir)){
				Log.Warning("{0}: {1} does not exist", this.Name, process_dir);
				return;
			}
			DateTime now = DateTime.Now;
			Log.Info("{0}: Starting {0} Job for {1}\\{2} at {3}", this.Name, process_dir, this.regEx, now);
			int cnt = 0;
			// The returned count is discarded, so the limit applies to a single Run only.
			WalkDirectories(process_dir, now, cnt);
			
			if(DeleteEmptyDirectories) DeleteEmptyDirectory(process_dir);
			
			Log.Info("{0}: Finished {0} Job for {1}\\{2} at {3}", this.Name, process_dir, this.regEx, DateTime.Now);
		}
		protected void LogError(string file, Exception ex){
			SELREFEN.Util.Logging.Log.Error("{0}: {1}", this.Name, ex.Message);
		}
		
		/// <summary>
		/// Children are handled first, so a parent left empty after its children are deleted can be
		/// removed as well; the base directory itself is deleted too if it ends up empty.
		/// </summary>
		private void DeleteEmptyDirectory(string arg_dir){
			if(Recurse){
				var sub_dirs = System.IO.Directory.GetDirectories(arg_dir);
				foreach(var sub_dir in sub_dirs){
					DeleteEmptyDirectory(sub_dir);
				}
			}
			if(isDirectoryEmpty(arg_dir)){
				SELREFEN.Util.Logging.Log.Info("Deleting empty directory {0}", arg_dir);
				System.IO.Directory.Delete(arg_dir);
			}
		}
		private static bool isDirectoryEmpty(string path){
			var dirs = System.IO.Directory.GetDirectories(path);
			if(dirs.Length == 0){
				var files = System.IO.Directory.GetFiles(path);
				return (files.Length == 0);
			}
			return false;
		}
		
		/// <summary>
		/// Subdirectories are walked before the current directory's own files, with the count
		/// passed through return values. Example, with limit 3: subdirectory A has 2 matches and B
		/// has 2, so A brings the count to 2, B stops after one file at 3, and the root's files are
		/// skipped. An excluded directory skips only its own files; its subdirectories have already
		/// been walked.
		/// </summary>
		private int WalkDirectories(string path, System.DateTime now, int count){
			if(Recurse){
				var dirs = System.IO.Directory.GetDirectories(path);
				foreach(var dir in dirs){
					if(processLimit != 0 && count >= processLimit) {
						return count;
					}
					count = WalkDirectories(dir, now, count);
				}
			}
			
			if(!this.Exclude(path)){
				var files = System.IO.Directory.GetFiles(path);
				foreach(string file in files){
					if(processLimit != 0 && count >= processLimit) break;
					try {
						if(regEx == null || this.regEx.IsMatch(file)) {
							Process(file, now);
							// Only files that match and are processed without an exception are
							// counted; a file whose Process call throws is logged and does not
							// count against the limit.
							count++;
						}
					}catch(Exception ex){
						LogError(file, ex);
					}
				}
			}else{
				
				Log.Debug("Path {0} excluded by regex {1}, skipping", path, this.ExcludeDirectoryRegEx);
			}
			return count;
		}
		
		private bool Exclude(string path){
			if(this.ExcludeDirectoryRegEx == null){
				return false;
			}
			
			// The exclusion pattern is case-insensitive and can match anywhere in the full path.
			if(Regex.Match(path, this.ExcludeDirectoryRegEx, RegexOptions.IgnoreCase).Success){
				return true;
			}
			return false;
				
		}
	}
}
