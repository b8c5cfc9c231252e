/*
 * MSBuild task that empties a folder but keeps the folder itself. Execute passes it to removeAll,
 * which deletes visible files and then visible subdirectories depth-first. Any exception is logged
 * and makes Execute return false.
 */
using System;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;

namespace SELREFEN.SE.Build 
{
	public class CleanDirectory : Task
	{
		private string folder;
		[Required]
		public string Folder
		{
			get { return folder; }
			set { folder = value; }
		}
		
		public override bool Execute() 
		{
			Log.LogMessage("Removing all files/directories from {0}", Folder);
			bool success = true;
			try
			{
				removeAll(new DirectoryInfo(Folder));
			}
			catch (Exception exc)
			{
				Log.LogErrorFromException(exc);
				success = false;
			}

			return success;
		}
		
		private void removeAll(DirectoryInfo folder) 
		{
			// Delete files first.
			foreach (FileInfo fi in folder.GetFiles()) 
			{
				// Hidden files and hidden directories are skipped and stay in place.
				if ((fi.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
				{
					fi.Delete();
				}
			}
			
			// Then subdirectories using recursion.
			foreach (DirectoryInfo diSubDir in folder.GetDirectories()) 
			{
				if ((diSubDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
				{
					removeAll(diSubDir);
					// This runs only after the recursive call has emptied the subdirectory,
					// because this Delete overload removes an empty directory only.
					diSubDir.Delete();
				}
			}
		}
	}
}
