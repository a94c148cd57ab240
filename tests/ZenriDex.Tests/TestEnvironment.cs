using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ZenriDex.Tests
{
    /// <summary>
    /// Runs once before any test. The test host would read its own testhost.dll.config, so the
    /// desktop's ConfigurationManager is pointed at this project's App.config, which puts the
    /// licensing server on a closed 127.0.0.1 port. On Linux and macOS the per-user folders
    /// (XDG) move to a fresh temp folder, so no test reads or writes the real Calrator
    /// preferences or licence cache.
    /// </summary>
    internal static class TestEnvironment
    {
        internal const string LicensingServer = "https://127.0.0.1:1";

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Init()
        {
            AppContext.SetData("APP_CONFIG_FILE", Path.Combine(AppContext.BaseDirectory, "ZenriDex.Tests.dll.config"));

            var root = Path.Combine(Path.GetTempPath(), "ZenriDex.Tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { Directory.Delete(root, true); } catch { }
            };
        }
    }
}
