/*
 * Runs a watchdog that keeps the programs listed in a downloaded manifest present, up to date and
 * running. Main first resolves mainFolder, and only enters the endless loop when the executable's
 * own path contains "valrovan"; otherwise it just picks a folder and returns. Each cycle writes a
 * heartbeat file, downloads version.json, deserializes it into Version and clsFile, then
 * re-downloads missing, unversioned or older files through downLoad, kills outdated processes and
 * starts the alwaysRun ones. The static fields g and mainFolder are set once in Main and read by
 * every helper, so Main must assign them before any helper runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Net;

namespace ralvidex
{
    /// <summary>
    /// Holds the watch loop and its process and download helpers, all static and sharing g and
    /// mainFolder.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Logger and settings object; it is created only on the watch branch of Main, so helpers
        /// that log rely on that branch.
        /// </summary>
        static Library.G g;
        /// <summary>
        /// Target folder for downloads and the working directory given to every started process.
        /// </summary>
        static string mainFolder;

        static void Main(string[] args)
        {

            mainFolder = Library.G.getExecutablePath();

            // Matching is case-insensitive; from any other path Main only sets mainFolder, from a
            // running mgrntw process or the fixed default, and then ends.
            if (!mainFolder.ToLower().Contains("valrovan"))
            {
                Process[] sudsProcesses = Process.GetProcessesByName("mgrntw");
                if (sudsProcesses.Length > 0)
                {
                    // pull it from the suds folder if it exists
                    mainFolder = sudsProcesses[0].MainModule.FileName.Replace("\\mgrntw.exe", "");
                }
                else
                    mainFolder = @"c:\valrovan";
            }
            else
            {
                // Runs before the prior-instance check, so a stale instance older than the
                // removeOldProcesses limit is killed, while a younger one still makes this
                // instance exit below.
                removeOldProcesses("valrovan-watch");

                // check the exe has not been started already
                if (Library.G.PriorProcess() != null)
                    return;
                g = new Library.G("valrovan-watch", "portal.txt", @"." + @"\");

                Library.G.showConsole(g.isDebug);
                g.WriteLog("####################################");
                g.WriteLog("valrovan-watch started");
                g.WriteLog(Library.G.getAssemblyVersion());


                // Runs until the process is killed; one cycle plus its sleep is one check.
                while (true)/// constant loop
                {
                    try
                    {
                        // try and rewrite the heatbeat at the start
                        try
                        {
                            StreamWriter heartbeatWriter;
                            // FileMode.Create truncates the file each cycle, and
                            // FileShare.ReadWrite lets other readers open it meanwhile; failures
                            // are swallowed so the rest of the cycle still runs.
                            heartbeatWriter = new StreamWriter(File.Open(@"tmp\valrovan-watch-heartbeat.txt", FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                            heartbeatWriter.WriteLine(DateTime.Now.ToLongTimeString());
                            heartbeatWriter.Close();
                        }
                        catch (Exception e)
                        {
                        }

                        // If the manifest cannot be fetched, nothing is checked or started this
                        // cycle.
                        if (downLoad("version.json"))
                        {
                            // ok readJson
                            string myJsonString = File.ReadAllText("version.json").TrimEnd();
                            Version manifest =
                                JsonConvert.DeserializeObject<Version>(myJsonString);

                            // A manifest with no files array makes this loop throw, and the
                            // exception is logged by the outer catch.
                            foreach (clsFile file in manifest.files)
                            {
                                if (file.version == "0.0.0.0" && File.Exists(file.file))
                                {
                                    if (!IsProcessOpen(file.file.Replace(".exe", "")) && file.alwaysRun.CompareTo("true") == 0)
                                    {
                                        var ver = FileVersionInfo.GetVersionInfo(file.file).FileVersion;

                                        if (ver == null)
                                        {
                                            g.WriteLog(file.file + " starting");
                                            ProcessStartInfo psi = new ProcessStartInfo(file.file);
                                            psi.WorkingDirectory = mainFolder;
                                            Process.Start(psi);
                                        }
                                    }

                                }
                                // is it valrovan-watch
                                else if (file.file.CompareTo("valrovan-watch.exe") != 0)
                                {
                                    try
                                    {
                                        // Every download path here also requires that
                                        // getDotNetVersion not report "<4.5"; otherwise files are
                                        // only checked and started.
                                        if (!File.Exists(file.file) && file.version != "0.0.0.0" && Library.G.getDotNetVersion() != "<4.5")
                                        {
                                            // if it is missing - redownload it
                                            downLoad(file.file);
                                        }
                                        else
                                        {
                                            // file exists - make sure its not vanilla 
                                            try
                                            {
                                                // if there is a problem with the file - then download a new one
                                                var myFileVersionInfo = FileVersionInfo.GetVersionInfo(file.file);

                                                // A file without a FileVersion is treated as damaged
                                                // and fetched again.
                                                if (myFileVersionInfo.FileVersion == null && Library.G.getDotNetVersion() != "<4.5")
                                                {
                                                    g.WriteLog(file.file + "corrupted - redownloading");
                                                    downLoad(file.file);
                                                }
                                                else // otherwise check the version
                                                    if (CompareVersions(myFileVersionInfo.FileVersion, file.version) < 0 && Library.G.getDotNetVersion() != "<4.5")
                                                {
                                                    g.WriteLog(file.file + "out of date version required:" + file.version + ", current " + myFileVersionInfo.FileVersion);
                                                    KillProcess(file.file.Replace(".exe", ""));
                                                    downLoad(file.file);
                                                }

                                            }
                                            catch (Exception e)
                                            {
                                                g.WriteLog("file-watch Error for " + file.file + ": " + e.Message);
                                                if (Library.G.getDotNetVersion() != "<4.5")
                                                    downLoad(file.file);
                                            }
                                        }

                                        // The file is started from mainFolder even if the download
                                        // above failed; a failed start throws and is logged by the
                                        // catch below.
                                        if (!IsProcessOpen(file.file.Replace(".exe", "")) && file.alwaysRun.CompareTo("true") == 0)
                                        {
                                            g.WriteLog(file.file + " starting");
                                            ProcessStartInfo psi = new ProcessStartInfo(file.file);
                                            psi.WorkingDirectory = mainFolder;
                                            Process.Start(psi);
                                        }
                                        else if (IsProcessOpen(file.file.Replace(".exe", "")) && ProcessRunTime(file.file.Replace(".exe", ""), 4 * 60) == 0)
                                        {
                                            // if a normal process stopped then restart it
                                            g.WriteLog(file.file + " stopped after long 4 hours and restarted");
                                            ProcessStartInfo psi = new ProcessStartInfo(file.file);
                                            psi.WorkingDirectory = mainFolder;
                                            Process.Start(psi);
                                        }

                                    }
                                    catch (Exception e)
                                    {
                                        g.WriteLog("file-watch Error: " + e.Message);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        g.WriteLog("file-watch Error: " + e.Message);
                    }

                    // 7 * 60 * 1000 + 30 * 1000 = 450000 ms, so cycles start about every seven and
                    // a half minutes.
                    System.Threading.Thread.Sleep(7 * 60 * 1000 + 30 * 1000);
                }
            }
        }

        /// <summary>
        /// Compare two version strings numerically where possible
        /// </summary>
        static int CompareVersions(string current, string required)
        {
            System.Version currentVersion, requiredVersion;
            if (System.Version.TryParse(current, out currentVersion) && System.Version.TryParse(required, out requiredVersion))
                return currentVersion.CompareTo(requiredVersion);
            // Fallback for strings that are not valid versions, compared as text.
            return current.CompareTo(required);
        }

        /// <summary>
        /// Kill other instances of the process running longer than MaxMinutes and count the ones still running
        /// </summary>
        static int ProcessRunTime(string processName, double MaxMinutes)
        {
            // Counts only instances younger than MaxMinutes, since older ones are killed and the
            // current process is excluded.
            int countRunning = 0;
            Process currentProcess = Process.GetCurrentProcess();
            Process[] runningProcesses = Process.GetProcessesByName(processName);
            foreach (Process process in runningProcesses)
            {
                TimeSpan age = DateTime.Now.Subtract(process.StartTime);
                if (currentProcess.Id != process.Id)
                {
                    g.WriteLog(processName + " running for " + age.ToString());
                    if (age.TotalMinutes > MaxMinutes)
                    {
                        process.Kill();
                    }
                    else
                        countRunning++;
                }
            }

            return countRunning;
        }

        /// <summary>
        /// Kill old instances of the same process (except for the current process)
        /// </summary>
        static void removeOldProcesses(string processName)
        {
            // The current process is skipped so a freshly started instance never kills itself.
            Process currentProcess = Process.GetCurrentProcess();
            Process[] runningProcesses = Process.GetProcessesByName(processName);
            foreach (Process process in runningProcesses)
            {
                TimeSpan age = DateTime.Now.Subtract(process.StartTime);
                // 600 * 100 = 60000 seconds, roughly 16.7 hours.
                if (age.TotalSeconds > 600 * 100 && currentProcess.Id != process.Id)
                {
                    process.Kill();
                }
            }
        }



        /// <summary>
        /// Fetches filename from the portal into mainFolder, returning true on success and false
        /// after logging any failure.
        /// </summary>
        static bool downLoad(string filename)
        {
            try
            {
                // load the portal
                var portalHost = "portal.example";


                // grab the proxy server from the .exe.config file
                using (WebClient myWebClient = new WebClient())
                {
                    Uri u = new Uri("http://portal.example");
                    // GetProxy returns the address itself when no proxy applies, so a differing
                    // host means a configured proxy.
                    Uri p = myWebClient.Proxy.GetProxy(u);

                    if (p.Host != "portal.example")
                    {
                        // The second argument bypasses the proxy for local addresses; default
                        // credentials are used for proxy authentication.
                        myWebClient.Proxy = new WebProxy(p, true);
                        myWebClient.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    }

                    // create a good filename - assume that all the files are http:....exe.txt
                    if (System.IO.File.Exists(mainFolder + @"\" + filename))
                        System.IO.File.Delete(mainFolder + @"\" + filename);

                    // An existing copy is deleted first, so a failed download leaves the file
                    // absent and the next cycle's missing-file branch tries again.
                    var url = filename;
                
                    // The server name swaps the ending "exe" for "txt": "agent.exe" is requested
                    // as "agent.txt" but saved as "agent.exe".
                    if (url.EndsWith("exe"))
                        url = filename.Substring(0, filename.Length - 3) + "txt";

                    // download the file to the current directory
                    myWebClient.DownloadFile("http://" + portalHost + "/services/download.php?download_file=" + url, mainFolder + @"\" + filename);
                }
                g.WriteLog("valrovan-watch: downloaded " + filename);


                System.IO.FileInfo fileInfo = new System.IO.FileInfo(mainFolder + @"\" + filename);
                // FileVersion may be null here, in which case the line logs an empty version.
                g.WriteLog("valrovan-watch: version " + FileVersionInfo.GetVersionInfo(mainFolder + @"\" + filename).FileVersion);
                g.WriteLog("valrovan-watch: date " + fileInfo.CreationTime.ToShortDateString() + " " + fileInfo.CreationTime.ToShortTimeString());

                return true;
            }
            catch (Exception e)
            {
                g.WriteLog("valrovan-watch:Error Downloading [" + filename + "] : " + e.Message);
                return false;
            }

        }
		
        /// <summary>
        /// Matches the executable name without extension, ignoring case, against every running
        /// process.
        /// </summary>
        public static bool IsProcessOpen(string name)
        {
            //here we're going to get a list of all running processes on
            //the computer
            foreach (Process clsProcess in Process.GetProcesses())
            {
                try
                {
                    // MainModule can throw for processes that cannot be inspected; those are
                    // skipped by the empty catch.
                    if (Path.GetFileNameWithoutExtension(clsProcess.MainModule.FileName).ToLower() == name.ToLower())
                    {

                        return true;

                    }
                }
                catch { }

            }
            return false;


        }

        /// <summary>
        /// Kills every process whose executable name, without extension, matches exactly with case,
        /// waiting one second after each kill.
        /// </summary>
        public static bool KillProcess(string name)
        {
            //here we're going to get a list of all running processes on
            //the computer
            foreach (Process clsProcess in Process.GetProcesses())
            {
                try
                {
                    if (Path.GetFileNameWithoutExtension(clsProcess.MainModule.FileName) == name)
                    {
                        try
                        {
                            clsProcess.Kill();
                        }
                        catch
                        {
                            // Stops at the first kill that fails, leaving any later matches
                            // running; the caller at the update step ignores this result.
                            return false;
                        }
                        System.Threading.Thread.Sleep(1000);

                    }
                }
                catch { }

            }
            // Also returned when nothing matched.
            return true;


        }
    }

    public class clsFile
    {
        public string file;
        public string version;
        public string alwaysRun;
    }

    /// <summary>
    /// Root of version.json, deserialized by Json.NET; it holds the list of files to check each
    /// cycle.
    /// </summary>
    public class Version
    {
        public clsFile[] files;
    }




}
