/*
 * Starts SceneHost.exe under mono as a separate process serving a temp data folder over .NET
 * Remoting TCP, then queries it through GalvavikRemoteInterface the way a client would. Two
 * bitmaps of known size are written under image/ first. The test walks the ImageRoot tree with
 * Walk, checks the resource names and opens each image to read its size. The client channel is
 * registered before any remote call; in finally it is unregistered and the host is killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Galvavik.Remoting;
using Xunit;

namespace SELREFEN.Tests.Scene
{
    public class RemotingServiceTests
    {
        /// <summary>
        /// Depth first: each directory adds its file paths before recursing into its children, so
        /// the order follows the server's listing and callers sort before comparing.
        /// </summary>
        private static void Walk(Galvavik.Remoting.Directory directory, List<string> files)
        {
            files.AddRange(directory.Files.Select(f => f.Path));
            foreach (Galvavik.Remoting.Directory child in directory.Directories)
                Walk(child, files);
        }

        [Fact]
        public void ImageRootWalkAndOpenImageGiveTheImagesOnDiskWithTheirSizes()
        {
            string data = Path.Combine(Path.GetTempPath(), "RemotingServiceTests", Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Path.Combine(data, "image", "maps"));
            // The two images have different sizes (64x32 and 100x50), so the size check can tell
            // them apart.
            using (Bitmap bitmap = new Bitmap(64, 32))
                bitmap.Save(Path.Combine(data, "image", "maps", "europe.png"), ImageFormat.Png);
            using (Bitmap bitmap = new Bitmap(100, 50))
                bitmap.Save(Path.Combine(data, "image", "logo.jpg"), ImageFormat.Jpeg);

            // Port 0 makes the OS pick a free port; the listener is stopped at once so the host
            // process can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The engine stand-in serves the folder in a process of its own, as the engine does.
            Process host = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../bin/SceneHost.exe") + "\" remoting \"" + data + "\" " + port)
                { UseShellExecute = false, RedirectStandardOutput = true });
            // A client-only TCP channel with no properties; it opens no listening port of its own.
            TcpClientChannel client = new TcpClientChannel("RemotingServiceTestsClient", null);
            ChannelServices.RegisterChannel(client, false);
            try
            {
                // ReadLine blocks until the host prints its first line, so no remote call is made
                // before the host reports it is serving.
                Assert.StartsWith("serving", host.StandardOutput.ReadLine());
                // The calls GalvavikSceneResourcer makes to find the textures that are not a power of two.
                GalvavikRemoteInterface galvavik = (GalvavikRemoteInterface)Activator.GetObject(typeof(GalvavikRemoteInterface), "tcp://localhost:" + port + "/Galvavik");
                List<string> files = new List<string>();
                Walk(galvavik.ImageRoot, files);
                // Names are "IMAGE*" plus the path under image/, with "/" separators and no
                // extension: image/maps/europe.png becomes IMAGE*maps/europe.
                Assert.Equal(new[] { "IMAGE*logo", "IMAGE*maps/europe" }, files.OrderBy(f => f));
                Assert.Equal(new[] { "IMAGE*logo [100x50]", "IMAGE*maps/europe [64x32]" }, files.OrderBy(f => f).Select(f =>
                {
                    // OpenImage takes the same names that Walk collected; each Image is disposed
                    // right after its Location and Size are read.
                    using (Galvavik.Remoting.Image image = galvavik.OpenImage(f))
                        return string.Format("{0} [{1}x{2}]", image.Location, image.Size.X, image.Size.Y);
                }));
                // A name with no file behind it raises FileNotFoundException on the client side of
                // the remoting call.
                Assert.Throws<FileNotFoundException>(() => galvavik.OpenImage("IMAGE*maps/asia"));
            }
            finally
            {
                // A channel name can be registered only once per process, so unregistering lets a
                // later run register "RemotingServiceTestsClient" again.
                ChannelServices.UnregisterChannel(client);
                host.Kill();
            }
        }
    }
}
