using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace tests
{
    /// <summary>
    /// The watched program of the tests: leaves a mark in its working folder and exits
    /// </summary>
    public static class Watched
    {
        public static void Main()
        {
            File.WriteAllText(AppDomain.CurrentDomain.FriendlyName + ".ran", "");
        }
    }

    /// <summary>
    /// A fresh install folder with the built watcher, the folder that the stand-in portal serves, and the processes started over them
    /// </summary>
    public class Install : IDisposable
    {
        static readonly string built = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Program = typeof(Watched).Assembly.Location;
        public readonly string Folder;
        public readonly string Served = Path.Combine(Path.GetTempPath(), "served-" + Guid.NewGuid());
        Process portal, watcher;

        public Install(string name = "valrovan")
        {
            Folder = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
            Directory.CreateDirectory(Served);
            foreach (string file in new[] { "valrovan-watch.exe", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(built, file), In(file));
        }

        public string In(string name)
        {
            return Path.Combine(Folder, name);
        }

        public string Log
        {
            get { return File.Exists(In("valrovan-watch.log")) ? File.ReadAllText(In("valrovan-watch.log")) : ""; }
        }

        /// <summary>
        /// Serve a manifest that lists these files and versions, each with alwaysRun "true"
        /// </summary>
        public void List(params string[] filesAndVersions)
        {
            var entries = Enumerable.Range(0, filesAndVersions.Length / 2).Select(i =>
                "{\"file\":\"" + filesAndVersions[2 * i] + "\",\"version\":\"" + filesAndVersions[2 * i + 1] + "\",\"alwaysRun\":\"true\"}");
            File.WriteAllText(Path.Combine(Served, "version.json"), "{\"files\":[" + string.Join(",", entries) + "]}");
        }

        /// <summary>
        /// Start the stand-in portal when asked, then the watcher with the portal as its proxy
        /// </summary>
        public Process Start(bool withPortal = true)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            if (withPortal)
            {
                portal = Process.Start(new ProcessStartInfo("python3", "portal.py " + port + " \"" + Served + "\"")
                { UseShellExecute = false, WorkingDirectory = built, RedirectStandardError = true });
                Until(() => Connects(port));
            }
            var start = new ProcessStartInfo("mono", "valrovan-watch.exe")
            { UseShellExecute = false, WorkingDirectory = Folder, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
            return watcher = Process.Start(start);
        }

        static bool Connects(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Wait at most a minute for done
        /// </summary>
        public static bool Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 60)
                Thread.Sleep(200);
            return done();
        }

        /// <summary>
        /// Wait at most a minute for the mark that a started program leaves in the install folder
        /// </summary>
        public bool Ran(string program)
        {
            return Until(() => File.Exists(In(program + ".ran")));
        }

        public void Dispose()
        {
            foreach (Process process in new[] { watcher, portal }.Where(p => p != null && !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Folder, true);
            Directory.Delete(Served, true);
        }
    }
}
