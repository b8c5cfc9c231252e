/*
 * MSBuild task that mirrors one folder tree into another. Execute hands both roots to copyAll,
 * which creates the target if needed, copies visible files with overwrite, then recurses into each
 * visible subdirectory. Hidden files and directories are not copied. Any exception stops the copy,
 * is logged, and makes Execute return false.
 */
using System;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;

namespace SELREFEN.SE.Build
{
	public class CopyDirectory:Task
	{
		private string sourceFolder;
		[Required]
		public string SourceFolder
		{
			get { return sourceFolder; }
			set { sourceFolder = value; }
		}
		
		private string destinationFolder;
		[Required]
		public string DestinationFolder
		{
			get { return destinationFolder; }
			set { destinationFolder = value; }
		}
		public override bool Execute() 
		{
			Log.LogMessage("Copying from {0} to {1}", SourceFolder, DestinationFolder);
			bool success = true;
			try
			{
				copyAll(new DirectoryInfo(SourceFolder), new DirectoryInfo(DestinationFolder));
			}
			catch (Exception exc)
			{
				Log.LogErrorFromException(exc);
				success = false;
			}

			return success;
		}

		private void copyAll(DirectoryInfo source, DirectoryInfo target) 
		{
			if (!Directory.Exists(target.FullName)) 
			{
				Directory.CreateDirectory(target.FullName);
			}
			// Copy each file into the new directory.
			foreach (FileInfo fi in source.GetFiles()) 
			{
				if ((fi.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
				{
					// With overwrite set to true, a file of the same name in the target is
					// replaced. Files that exist only in the target are left alone.
					fi.CopyTo(System.IO.Path.Combine(target.FullName, fi.Name), true);
				}
			}
			// Copy each subdirectory using recursion.
			foreach (DirectoryInfo diSourceSubDir in source.GetDirectories()) 
			{
				if ((diSourceSubDir.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
				{
					// CreateSubdirectory also returns a directory that already exists, so repeated
					// runs merge into what is there.
					DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
					copyAll(diSourceSubDir, nextTargetSubDir);
				}
			}
		}
	}
}
