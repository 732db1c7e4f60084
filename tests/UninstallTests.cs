using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SellaVia.FrameworkGen.Utilities.Security.Tests
{
    /// <summary>
    /// Runs Uninstall.exe under mono as the README does, against the msiexec.exe stand-in that
    /// stubs/setup installs as /msiexec.exe.
    /// </summary>
    public class UninstallTests
    {
        /// <summary>
        /// Runs Uninstall.exe in a fresh folder and returns the folder; MONO_IOMAP decides whether
        /// the program finds msiexec.exe at all.
        /// </summary>
        private static string RunUninstall(bool ioMap)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);

            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe") + "\"");
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = folder;
            startInfo.EnvironmentVariables.Remove("MONO_IOMAP");
            if (ioMap)
            {
                startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            }

            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            return folder;
        }

        /// <summary>
        /// The program does not wait for msiexec.exe, so its log is awaited for a few seconds.
        /// </summary>
        private static string WaitForLog(string folder)
        {
            string log = Path.Combine(folder, "msiexec.log");
            for (int tries = 0; tries < 50; tries++)
            {
                if (File.Exists(log) && new FileInfo(log).Length > 0)
                {
                    return File.ReadAllText(log);
                }
                Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void StartsMsiexecToRemoveTheProductOnlyWhereItIsFound()
        {
            Assert.Equal("/x {195BEB53-D899-4EB0-9BF6-E767163BCA54} /passive\n", WaitForLog(RunUninstall(true)));
            Assert.Null(WaitForLog(RunUninstall(false)));
        }
    }
}
