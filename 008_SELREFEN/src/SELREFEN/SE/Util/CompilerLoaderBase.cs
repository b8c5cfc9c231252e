/*
 * Loads a file through a subclass's Load, first recompiling it with the subclass's Compile into
 * "<name>.<ext>" whenever the compiled copy is missing or not newer than the source; the extension
 * defaults to "compiled".
 */
using System;
using System.IO;

namespace SELREFEN.SE.Util
{
	public abstract class CompilerLoaderBase<T>
	{
		private string compiledFileExt;

		public CompilerLoaderBase() : this("compiled")
		{		
		}

		public CompilerLoaderBase(string compiledFileExt)
		{
			this.compiledFileExt = compiledFileExt;		
		}

		public virtual T LoadFile(string fname)
		{
			string c_fname = string.Format("{0}.{1}", fname, compiledFileExt);
			FileInfo f_exec = new FileInfo(fname);
			FileInfo f_c_exec = new FileInfo(c_fname);

			if(!(f_exec.Exists || f_c_exec.Exists))
				throw new FileNotFoundException(string.Format("source and .compiled version of file '{0}' is missing", fname));

			// With no source present, the compiled copy is loaded as is, with no staleness check.
			if(!f_exec.Exists) return Load(c_fname);

			// Uses >=, so equal timestamps also force a recompile.
			if(!f_c_exec.Exists || f_exec.LastWriteTime >= f_c_exec.LastWriteTime)
			{
                Exception compileException = null;
				try 
                {
					Compile(fname, c_fname);				
				}
				catch(Exception ex)
				{
					// Any partial output is deleted, and the compile error becomes the inner
					// exception below.
					File.Delete(c_fname);
                    compileException = ex;
				}

				f_c_exec = new FileInfo(c_fname);
				// Uses >, so a compiled file stamped the same instant as the source (both
				// 10:00:00) passes.
				if(!f_c_exec.Exists || f_exec.LastWriteTime > f_c_exec.LastWriteTime)
				{
					throw new ApplicationException(string.Format("compile-procedure failed to produce compiled file for '{0}'", fname), compileException);
				}
			}

			return Load(c_fname);
		}

		protected abstract void Compile(string srcFile, string outFile);
		protected abstract T Load(string fname);
	}
}
