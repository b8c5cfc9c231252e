/*
 * Callback type reporting a text message about a tar archive entry.
 */
namespace ICSharpCode.SharpZipLib.Tar
{
	public delegate void ProgressMessageHandler(
		TarArchive archive, 
		TarEntry entry, 
		string message);

}
