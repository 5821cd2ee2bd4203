using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Library
{
    /// <summary>
    /// Log, settings and facts about the running program, shared by the watcher's jobs
    /// </summary>
    public class G
    {
        static bool consoleShown;
        string logFile;
        public bool isDebug;

        /// <summary>
        /// Log to folder + appName + ".log" and read the name=value lines of folder + settingsFile when it exists
        /// </summary>
        public G(string appName, string settingsFile, string folder)
        {
            logFile = folder + appName + ".log";
            if (File.Exists(folder + settingsFile))
            {
                foreach (string line in File.ReadAllLines(folder + settingsFile))
                {
                    string[] setting = line.Split(new[] { '=' }, 2);
                    if (setting.Length == 2 && setting[0].Trim() == "debug")
                        isDebug = setting[1].Trim() == "true";
                }
            }
        }

        /// <summary>
        /// Append the date, time and message to the log, and to the console while it is shown
        /// </summary>
        public void WriteLog(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            File.AppendAllText(logFile, line + Environment.NewLine);
            if (consoleShown)
                Console.WriteLine(line);
        }

        /// <summary>
        /// Show the log on the console or not
        /// </summary>
        public static void showConsole(bool show)
        {
            consoleShown = show;
        }

        /// <summary>
        /// The folder of the program's own file
        /// </summary>
        public static string getExecutablePath()
        {
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Another running process of this same program, else null
        /// </summary>
        public static Process PriorProcess()
        {
            Process currentProcess = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (process.Id != currentProcess.Id && process.MainModule.FileName == currentProcess.MainModule.FileName)
                    return process;
            }
            return null;
        }

        /// <summary>
        /// The version of the program's assembly
        /// </summary>
        public static string getAssemblyVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// "&lt;4.5" when the running framework is older than 4.5, else its version
        /// </summary>
        public static string getDotNetVersion()
        {
            // frameworks from 4.5 on run CLR 4.0.30319 with a revision of 17000 or more
            System.Version version = Environment.Version;
            if (version < new System.Version(4, 0, 30319, 17000))
                return "<4.5";
            return version.ToString();
        }
    }
}
