// Stand-in for the product's process helpers (namespace utilities): starts programs hidden, without a shell
// unless asked.
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace utilities
{
    public static class ProcessHelper
    {
        public static Process StartProcess(string file, string arguments)
        {
            return StartProcess(file, arguments, null, false, null, null);
        }

        /// <summary>
        /// Starts the program; exited is raised through sync when it ends. Null when it cannot start.
        /// </summary>
        public static Process StartProcess(string file, string arguments, string workDir, bool raiseExited, EventHandler exited, ISynchronizeInvoke sync)
        {
            var process = new Process();
            process.StartInfo = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = workDir ?? string.Empty
            };
            process.EnableRaisingEvents = raiseExited;
            process.SynchronizingObject = sync;
            if (exited != null)
            {
                process.Exited += exited;
            }

            try
            {
                process.Start();
                return process;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error($"StartProcess {file} failed: {ex.Message}");
                process.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Runs the program and gives its exit code (-1 when it cannot start or outlives timeoutMs; 0 = no
        /// limit), passing each output line to onOutput when redirecting.
        /// </summary>
        public static int LaunchApp(string file, string arguments, int timeoutMs, string verb, string workDir, ProcessWindowStyle windowStyle,
            bool wait, bool useShellExecute, bool redirectOutput, DataReceivedEventHandler onOutput)
        {
            var startInfo = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = useShellExecute,
                CreateNoWindow = true,
                WindowStyle = windowStyle,
                WorkingDirectory = workDir,
                Verb = verb ?? string.Empty,
                RedirectStandardOutput = redirectOutput
            };

            try
            {
                using (var process = new Process { StartInfo = startInfo })
                {
                    if (redirectOutput && onOutput != null)
                    {
                        process.OutputDataReceived += onOutput;
                    }

                    process.Start();
                    if (redirectOutput)
                    {
                        process.BeginOutputReadLine();
                    }

                    if (!wait)
                    {
                        return 0;
                    }

                    if (timeoutMs > 0 && !process.WaitForExit(timeoutMs))
                    {
                        return -1;
                    }

                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error($"LaunchApp {file} failed: {ex.Message}");
                return -1;
            }
        }
    }
}
