/*
 * Runs each watcher job end to end: every test builds a fresh Install, serves a manifest and files
 * through it, starts the watcher and then polls the log and the marks that started programs leave.
 * Each Install is disposed at the end of its using block, so the processes are killed and both
 * temporary folders are deleted even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace tests
{
    /// <summary>
    /// The watcher's jobs, each run through the built program under Mono against the stand-in portal
    /// </summary>
    public class WatcherTests
    {
        [Fact]
        public void FirstCycleLogsBeatsAndFetchesAndStartsAMissingProgram()
        {
            using (var install = new Install())
            {
                // The file is served as fetched.txt while the manifest names fetched.exe, so the
                // test relies on the watcher asking the portal for the .txt name.
                File.Copy(Install.Program, Path.Combine(install.Served, "fetched.txt"));
                install.List("valrovan-watch.exe", "9.0.0.0", "fetched.exe", "1.0.0.9");
                install.Start();

                Assert.True(install.Ran("fetched.exe"), install.Log);
                Assert.Contains("####################################", install.Log);
                Assert.Contains("valrovan-watch started", install.Log);
                Assert.Contains(" 1.0.0.0", install.Log);
                // DateTime.Parse throws, and fails the test, when the heartbeat file is missing or
                // holds no date.
                DateTime.Parse(File.ReadAllText(install.In("tmp/valrovan-watch-heartbeat.txt")));
                Assert.Equal(File.ReadAllBytes(Install.Program), File.ReadAllBytes(install.In("fetched.exe")));
                Assert.DoesNotContain("valrovan-watch.exe", install.Log);
            }
        }

        [Fact]
        public void OlderAndVersionlessCopiesAreFetchedAgainButACurrentOneIsNot()
        {
            using (var install = new Install())
            {
                foreach (string name in new[] { "stale", "blank", "fresh" })
                {
                    // Each name is both served and already installed, so only the version check
                    // decides whether it is fetched again.
                    File.Copy(Install.Program, Path.Combine(install.Served, name + ".txt"));
                    File.Copy(Install.Program, install.In(name + ".exe"));
                }
                // Overwriting blank.exe with plain text leaves it with no file version to compare.
                File.WriteAllText(install.In("blank.exe"), "no version");
                install.List("stale.exe", "1.0.0.10", "blank.exe", "1.0.0.9", "fresh.exe", "1.0.0.9");
                install.Start();

                // fresh.exe is listed last, so once it has run the cycle has passed the other two
                // entries.
                Assert.True(install.Ran("fresh.exe"), install.Log);
                Assert.Contains("downloaded stale.exe", install.Log);
                Assert.Contains("downloaded blank.exe", install.Log);
                Assert.DoesNotContain("downloaded fresh.exe", install.Log);
            }
        }

        [Fact]
        public void APresentHelperWithNoFileVersionIsStartedButAProgramNotAlwaysRunIsNot()
        {
            using (var install = new Install())
            {
                // A shell script has no file version, and the manifest asks only for 0.0.0.0.
                File.WriteAllText(install.In("sidekick.exe"), "#!/bin/sh\ntouch sidekick.exe.ran\n");
                Process.Start("chmod", "+x " + install.In("sidekick.exe")).WaitForExit();
                File.Copy(Install.Program, install.In("quiet.exe"));
                File.WriteAllText(Path.Combine(install.Served, "version.json"), "{\"files\":[{\"file\":\"quiet.exe\",\"version\":\"1.0.0.9\",\"alwaysRun\":\"false\"},"
                    + "{\"file\":\"sidekick.exe\",\"version\":\"0.0.0.0\",\"alwaysRun\":\"true\"}]}");
                install.Start();

                Assert.True(install.Ran("sidekick.exe"), install.Log);
                Assert.DoesNotContain("quiet.exe", install.Log);
                Assert.False(File.Exists(install.In("quiet.exe.ran")));
            }
        }

        [Fact]
        public void ErrorsAreLoggedAndTheWatchGoesOn()
        {
            using (var install = new Install())
            {
                File.Copy(Install.Program, Path.Combine(install.Served, "after.txt"));
                // Nothing named lacking is served, so its download fails before after.exe is
                // handled.
                install.List("lacking.exe", "1.0.0.9", "after.exe", "1.0.0.9");
                install.Start();

                Assert.True(install.Ran("after.exe"), install.Log);
                Assert.Contains("valrovan-watch:Error Downloading [lacking.exe]", install.Log);
                Assert.Contains("file-watch Error", install.Log);
            }
            using (var install = new Install())
            {
                File.WriteAllText(Path.Combine(install.Served, "version.json"), "not a manifest");
                install.Start();

                Assert.True(Install.Until(() => install.Log.Contains("file-watch Error")), install.Log);
            }
            using (var install = new Install())
            {
                // With no portal the proxy port is closed, so even the manifest download fails.
                install.Start(false);

                Assert.True(Install.Until(() => install.Log.Contains("valrovan-watch:Error Downloading [version.json]")), install.Log);
                Assert.True(File.Exists(install.In("tmp/valrovan-watch-heartbeat.txt")));
            }
        }

        [Fact]
        public void OutsideAnInstallFolderItExitsAtOnceWithNoLog()
        {
            // The folder name does not start with valrovan.
            using (var install = new Install("watch"))
            {
                Assert.True(install.Start(false).WaitForExit(60000));
                Assert.False(File.Exists(install.In("valrovan-watch.log")));
            }
        }

        [Fact]
        public void TheLogReachesTheConsoleOnlyWithDebugInTheSettings()
        {
            foreach (bool debug in new[] { true, false })
            {
                using (var install = new Install())
                {
                    File.WriteAllText(install.In("portal.txt"), "debug=" + debug.ToString().ToLower() + "\n");
                    // Starting without a portal makes a download error, which gives the loop a log
                    // line to wait for.
                    Process watcher = install.Start(false);

                    Assert.True(Install.Until(() => install.Log.Contains("Error Downloading")), install.Log);
                    // Standard output is redirected, so ReadToEnd would block until the watcher
                    // exits; killing it first ends the stream.
                    watcher.Kill();
                    watcher.WaitForExit();
                    Assert.Equal(debug, watcher.StandardOutput.ReadToEnd().Contains("valrovan-watch started"));
                }
            }
        }
    }
}
