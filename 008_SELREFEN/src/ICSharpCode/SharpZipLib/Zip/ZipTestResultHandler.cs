using System;

namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Delegate invoked during <see cref="ZipFile.TestArchive(bool)">testing</see> if supplied.
	/// <para>
	/// If the message is non-null an error has occured.  If the message is null
	/// verification is progressing using the status argument to give the current state.
	/// </para>
	/// </summary>
	public delegate void ZipTestResultHandler(TestStatus status, string message);

}
