/*
 * Tests the Logger's level filtering and its three outputs by running each probe in a fresh
 * application domain. RunProbe builds that domain with the current setup and gets a Probe proxy
 * from it. It calls Run across the domain boundary, which returns the trace, event log and console
 * text in that order, and unloads the domain afterwards. The tests read the result by index: 0 is
 * the trace, 1 is the event log and 2 is the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PNFWatchService.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// The Logger reads LoggingLevel once per application domain, so each probe runs in a new
        /// domain: it seeds the level in the scratch registry before the Logger's first use there,
        /// logs one Info and one Debug message and returns what reached the trace, the event log
        /// and the console.
        /// </summary>
        public class Probe : MarshalByRefObject
        {
            public string[] Run(int level, bool consoleLogger)
            {
                using (var key = Scratch.LocalMachine.CreateSubKey(@"SOFTWARE\Open Source\MeshCommander"))
                {
                    key.SetValue("LoggingLevel", level);
                }
                var eventLog = Scratch.NewFolder("eventlog");
                // Sends Mono's event log to the probe's own folder as files, which are read back
                // once both messages are logged.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
                var trace = new StringWriter();
                Trace.Listeners.Add(new TextWriterTraceListener(trace));
                var console = new StringWriter();
                // Console output is redirected before the Logger is configured or used, so
                // anything it writes to the console in this domain is captured.
                Console.SetOut(console);
                if (consoleLogger)
                {
                    Logger.ConfigureConsoleLogger();
                }
                Logger.WriteInfo("info message");
                Logger.WriteDebug("debug message");
                // The files are simply concatenated in whatever order GetFiles returns, which is
                // enough because the tests only check what the text contains.
                var entries = Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText);
                return new[] {trace.ToString(), string.Concat(entries), console.ToString()};
            }
        }

        static string[] RunProbe(int level, bool consoleLogger = false)
        {
            // Reusing the current setup information lets the new domain load this test assembly
            // and the Logger.
            var domain = AppDomain.CreateDomain("probe", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var probe = (Probe) domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
                return probe.Run(level, consoleLogger);
            }
            finally
            {
                // Unloading in finally discards the domain's Logger state and listeners even if
                // Run throws.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void MessageAtTheRegistryLevelReachesTheTraceWithItsSourceAndOneBelowDoesNot()
        {
            // At level 3 the Info message passes and the Debug message is filtered out.
            var trace = RunProbe(3)[0];
            Assert.Contains("[INFO ] (", trace);
            Assert.Contains("info message (Source: Run, LoggerTests.cs:", trace);
            Assert.DoesNotContain("debug message", trace);
        }

        [Fact]
        public void EventLogTakesAtMostInfoAndTheConsoleLoggerTakesEverything()
        {
            var debug = RunProbe(4);
            Assert.Contains("debug message", debug[0]);
            Assert.Contains("info message", debug[1]);
            Assert.DoesNotContain("debug message", debug[1]);

            // The console logger receives Debug at level 3, while the trace at the same level
            // still omits it.
            var console = RunProbe(3, true);
            Assert.DoesNotContain("debug message", console[0]);
            Assert.Contains("debug message (Source: Run, LoggerTests.cs:", console[2]);
        }
    }
}
