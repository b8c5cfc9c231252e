// Stand-in for the render engine (a host program), doing the engine's part for the scene tools:
//   mono SceneHost.exe export <scene.xml> [x y width height]
//       loads the scene plug-in (006) on the scene and calls its I2SceneExporter: Save over the scene
//       file's path (writes <scene>_SceneRefs.xml, _SceneLayout.xml, _SceneDataGraph.xml), then Dump
//       and DumpFull; the window is 0 0 1920 1080 unless given
//   mono SceneHost.exe sdpath <scene.xml> <oldPath> <newPath>
//       the plug-in's path rename (I2SceneExporter.SDPath); the renamed scene is saved back to its file
//   mono SceneHost.exe remoting <dataFolder> [port]
//       the engine's remoting service (038) on tcp://localhost:2901/Galvavik (or the port given),
//       serving the folders image, scene, ... under dataFolder, until stopped
namespace SceneHost
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Threading;

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "export")
            {
                SceneFile scene = new SceneFile(args[1]);
                I2SceneExporter export = scene.LoadPlugin();
                float[] window = (args.Length >= 6 ? args.Skip(2).Take(4) : new[] { "0", "0", "1920", "1080" }).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
                Console.WriteLine(export.Save(scene.Path, window[0], window[1], window[2], window[3]));
                export.Dump();
                export.DumpFull();
                foreach (string file in scene.Files)
                    Console.WriteLine("attached to the scene: " + file);
                return 0;
            }
            if (args.Length == 4 && args[0] == "sdpath")
            {
                SceneFile scene = new SceneFile(args[1]);
                Console.WriteLine(scene.LoadPlugin().SDPath(args[2], args[3]));
                scene.Save();
                return 0;
            }
            if (args.Length >= 2 && args[0] == "remoting")
            {
                GalvavikRemotingService.DataPath = args[1];
                int port = args.Length > 2 ? int.Parse(args[2]) : 2901;
                IDictionary properties = new Hashtable { { "port", port }, { "bindTo", "127.0.0.1" } };
                new RemotingService(typeof(GalvavikRemotingService), "Galvavik", new TcpServerChannel(properties, null)).Start();
                Console.WriteLine("serving tcp://localhost:{0}/Galvavik over {1}", port, args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            Console.Error.WriteLine("usage: SceneHost.exe export <scene.xml> [x y width height] | sdpath <scene.xml> <oldPath> <newPath> | remoting <dataFolder> [port]");
            return 1;
        }
    }
}
