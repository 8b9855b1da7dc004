using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Xunit;

// The tests share one process's registry and environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PNFWatchService.Tests
{
    /// <summary>
    /// A scratch folder for each application domain of a test run; its registry folder becomes
    /// MONO_REGISTRY_PATH before the domain's first registry use, so no test writes the machine's
    /// registry.
    /// </summary>
    public static class Scratch
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pnf-tests-" + Guid.NewGuid());

        static Scratch()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
        }

        public static RegistryKey LocalMachine => Registry.LocalMachine;

        public static string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Dir, name + "-" + Guid.NewGuid())).FullName;
        }

        public static string Stubs([CallerFilePath] string sourceFilePath = "")
        {
            return Path.Combine(Path.GetDirectoryName(sourceFilePath), "..", "stubs");
        }
    }
}
