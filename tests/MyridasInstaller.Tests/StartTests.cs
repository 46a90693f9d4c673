using System;
using System.Diagnostics;
using System.IO;
using OBDAVIO.MyridasInstaller.V10;
using Xunit;

namespace OBDAVIO.MyridasInstaller.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The start touches Installer first; with Mono's local event log, whose logs have no size
        /// or overflow policy, its static constructor must still clear the log and write to it.
        /// It runs in a new application domain so that the constructor runs again.
        /// </summary>
        [Fact]
        public void TouchingInstallerClearsAndWritesTheLocalEventLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), "evlog-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            try
            {
                EventLog.CreateEventSource("MyridasInstaller", "MyridasInstaller");
                EventLog.WriteEntry("MyridasInstaller", "left from an earlier run");

                AppDomain domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    domain.DoCallBack(TouchInstaller);
                }
                finally
                {
                    AppDomain.Unload(domain);
                }

                string logs = string.Join("\n", Array.ConvertAll(Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories), File.ReadAllText));
                Assert.Contains("Installation Starting", logs);
                Assert.Contains("Written after the start", logs);
                Assert.DoesNotContain("left from an earlier run", logs);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        private static void TouchInstaller()
        {
            Installer.WriteEventLogNoError("Written after the start");
        }
    }
}
