using System;
using System.Diagnostics;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// Runs programs and waits for them.
    /// </summary>
    public static class ShellUtility
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ShellUtility));

        /// <summary>
        /// Runs command with arguments in workingDirectory and waits up to timeoutMs for it to end.
        /// Returns its exit code; a command still running after timeoutMs is killed and throws.
        /// </summary>
        public static int RunShellCommand(string command, string arguments, string workingDirectory, int timeoutMs, bool loadUserProfile)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(command, arguments ?? "")
            {
                WorkingDirectory = workingDirectory ?? "",
                UseShellExecute = false,
                LoadUserProfile = loadUserProfile
            };

            using (Process process = Process.Start(startInfo))
            {
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(string.Format("{0} did not end within {1} ms.", command, timeoutMs));
                }
                _log.Info(string.Format("{0} {1} exited with {2}.", command, arguments, process.ExitCode));
                return process.ExitCode;
            }
        }
    }
}
