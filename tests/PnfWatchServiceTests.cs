/*
 * Tests the service end to end against registry values in the scratch registry. The site key's
 * installation directory locates the inbox under inboxes\WOLMGR.box\Partners, and the tool key
 * supplies nw.exe's folder and its flags. StartableService exposes the protected OnStart and
 * OnStop so a test can drive the service's lifecycle. One test checks that a CSV dropped into the
 * inbox reaches the tool as a JSON host list. The other checks that a missing site key is logged
 * and fails the start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PNFWatchService.Tests
{
    public class PnfWatchServiceTests
    {
        const string SiteKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\SMS\Setup";
        const string ToolKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Open Source\MeshCommander\Setup";

        /// <summary>Starts and stops the service as mono-service does.</summary>
        class StartableService : PnfWatchService
        {
            public void RunOnStart() => OnStart(null);
            public void RunOnStop() => OnStop();
        }

        [Fact]
        public void CsvDroppedIntoTheInboxIsHandedToTheToolAsHostList()
        {
            var site = Scratch.NewFolder("site");
            var inbox = Directory.CreateDirectory(Path.Combine(site, "inboxes\\WOLMGR.box\\Partners")).FullName;
            var tool = Scratch.NewFolder("tool");
            // The test expects this stub to write nw.log in the tool folder: its command line on
            // the first line, the host list it received on the second.
            File.Copy(Path.Combine(Scratch.Stubs(), "nw.exe"), Path.Combine(tool, "nw.exe"));
            Registry.SetValue(SiteKey, "Installation Directory", site);
            Registry.SetValue(ToolKey, "installDir", tool);
            // ignoreTls 1 is expected to add -ignoretls to the command line.
            Registry.SetValue(ToolKey, "ignoreTls", 1);
            Registry.SetValue(ToolKey, "debugMode", 0);
            var service = new StartableService();
            service.RunOnStart();
            try
            {
                var csv = Path.Combine(tool, "hosts.csv");
                File.WriteAllLines(csv, new[] {"pc1.example.org", "pc2.example.org"});
                // The CSV is written outside the inbox and then moved in, so it appears there
                // already complete.
                File.Move(csv, Path.Combine(inbox, "hosts.csv"));
                var log = Path.Combine(tool, "nw.log");
                var stopwatch = Stopwatch.StartNew();
                var recorded = new string[0];
                // Polls every 100 ms for up to 10 seconds until the log holds two lines.
                while (recorded.Length < 2 && stopwatch.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(100);
                    recorded = File.Exists(log) ? File.ReadAllLines(log) : recorded;
                }
                Assert.StartsWith("-list:", recorded[0]);
                Assert.EndsWith(" -script:" + Path.Combine(tool, "poweron.mescript") + " -autoexit -ignoretls", recorded[0]);
                // Each CSV line becomes one host object with username "*", an empty password and
                // transport "1".
                Assert.Equal("[{\"hostname\":\"pc1.example.org\",\"username\":\"*\",\"password\":\"\",\"transport\":\"1\"}," +
                             "{\"hostname\":\"pc2.example.org\",\"username\":\"*\",\"password\":\"\",\"transport\":\"1\"}]", recorded[1]);
            }
            finally
            {
                // Stopping in finally ends the inbox watcher even when an assertion fails.
                service.RunOnStop();
            }
        }

        [Fact]
        public void StartWithoutTheSiteKeyLogsTheErrorAndFailsTheStart()
        {
            // Passing false avoids an exception when the key is already absent.
            Scratch.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\SMS", false);
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Throws<ArgumentNullException>(() => new StartableService().RunOnStart());
            }
            finally
            {
                // Removes the listener from the shared Trace.Listeners collection so it does not
                // collect output from later tests.
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("[ERROR] (", trace.ToString());
            Assert.Contains("Could not start watching the inbox (Source: OnStart, PnfWatchService.cs:", trace.ToString());
        }
    }
}
