/*
 * Windows service that watches an inbox folder for new .csv files. The folder sits under the
 * installation directory taken from the SMS setup registry key. Each file's lines are handed as a
 * host list to nw.exe from the MeshCommander install. OnStart reads the paths and the ignoreTls
 * and debugMode flags into fields and starts a FileSystemWatcher. Each Created event then reads
 * the file, writes a JSON list to a temporary file, runs the tool with the poweron script and
 * waits for it to exit. The handler relies on the fields OnStart sets.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using Microsoft.Win32;
using System;
using System.Web.Script.Serialization;
using System.Linq;
using System.Threading;

namespace PNFWatchService
{
    public class PnfWatchService : ServiceBase
    {
        private string _meshCommanderPath;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Both flags stay -1 until OnStart; only a registry value of exactly 1 adds the matching
        /// command-line switch.
        /// </summary>
        private static int _ignoreTls = -1;
        private static int _inDebug = -1;

        public PnfWatchService()
        {
            ServiceName = "PnfWatchService";
            CanStop = true;
            CanPauseAndContinue = true;
            // AutoLog makes ServiceBase record start and stop in the Application event log.
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                string keyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\SMS\\Setup";
                string valueName = "Installation Directory";
                // If the value is missing, baseDir is null and Path.Combine throws; the catch
                // below then logs the error and fails the start.
                var baseDir = (string) Registry.GetValue(keyPath, valueName, null);
                var dirToWatch = Path.Combine(baseDir, "inboxes\\WOLMGR.box\\Partners");

                keyPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Open Source\\MeshCommander\\Setup";
                _meshCommanderPath = (string) Registry.GetValue(keyPath, "installDir", null);
                // Registry.GetValue returns null when the key itself is missing, and unboxing null
                // to int throws, which the catch reports.
                _ignoreTls = (int) Registry.GetValue(keyPath, "ignoreTls", 0);
                _inDebug = (int) Registry.GetValue(keyPath, "debugMode", 0);
                _watcher = new FileSystemWatcher(dirToWatch, "*.csv");
                _watcher.Created += OnCreatedStartMeshCommander;
                _watcher.IncludeSubdirectories = false;
                _watcher.EnableRaisingEvents = true;

            }
            catch (Exception e)
            {
                Logger.WriteError("Could not start watching the inbox", e);
                throw;
            }
        }

        private void OnCreatedStartMeshCommander(object source, FileSystemEventArgs args)
        {
            // A null result means the file stayed locked or access was denied; the event is then
            // dropped without logging.
            var fqdns = GetFqdnsFromFile(args.FullPath);
            if (fqdns == null)
            {
                return;
            }
            // Every line, blank ones included, becomes one entry: lines host1 and host2 give
            // [{"hostname":"host1","username":"*","password":"","transport":"1"}, followed by the
            // same for host2].
            var fqdnsAsObject = fqdns.Select(fqdn => new {hostname = fqdn, username = "*", password = "" , transport = "1"}).ToList();
            var serializer = new JavaScriptSerializer();
            string json = serializer.Serialize(fqdnsAsObject);

            // GetTempFileName creates a new empty file under the user temp folder each call; it is
            // written here, passed to the tool and deleted once the tool exits.
            var jsonTempFile = Path.GetTempFileName();
            using (var outputFile = new StreamWriter(jsonTempFile))
            {
                outputFile.Write(json);
            }

            // Paths are quoted so spaces in the temp or install directory survive; with both flags
            // set the arguments end in -autoexit -ignoretls -debug.
            var argument = $"-list:\"{jsonTempFile}\" -script:\"{Path.Combine(_meshCommanderPath, "poweron.mescript")}\" -autoexit";
            argument += (_ignoreTls == 1) ? " -ignoretls" : "";
            argument += (_inDebug == 1) ? " -debug" : "";

            var meshCommanderProcess = new Process()
            {
                EnableRaisingEvents = true,
                StartInfo = { FileName = Path.Combine(_meshCommanderPath, "nw.exe"), Arguments = argument, UseShellExecute = false}
            };

            meshCommanderProcess.Start();
            // The handler blocks until the tool exits, and the temp file is deleted only
            // afterwards so the tool can still read it.
            meshCommanderProcess.WaitForExit();
            meshCommanderProcess.Dispose();
            File.Delete(jsonTempFile);
        }

        private string[] GetFqdnsFromFile(string filePath)
        {
            var stopwatch = Stopwatch.StartNew();
            // Retries every 100 ms for up to 60 seconds, about 600 attempts, while reading raises
            // IOException, such as a sharing violation while its writer still holds the file.
            // FileNotFoundException also derives from IOException, so a file removed in the
            // meantime is retried until time runs out.
            while (stopwatch.ElapsedMilliseconds < 60000)
            {
                try
                {
                    return File.ReadAllLines(filePath);
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
                catch (UnauthorizedAccessException)
                {
                    return null;
                }
            }
            return null; // could not open after 60 seconds.
        }

        protected override void OnStop()
        {
            // Null-conditional because OnStart may have thrown before the watcher was created.
            _watcher?.Dispose();
        }

        public static void Main()
        {
            Run(new PnfWatchService());
        }
    }
}
