using System.Collections.Generic;
using System.Diagnostics;
using System.Resources;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Matrox
{
    /// <summary>
    /// The board the updater runs on: its commands run in a local bash.
    /// </summary>
    public class MatroxSv2LocalDevice : MatroxSv2Device
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// When set, Debug messages and every command with its response go to LocalUpdaterDebug.log.
        /// </summary>
        public static bool ExtraLogging = false;

        public MatroxSv2LocalDevice(UpdateDelegate updateDelegate, string sourceFolder, ResourceManager resources)
        {
            if (resources != null)
            {
                MatroxCommon.ResourceManager = resources;
            }

            if (ExtraLogging)
            {
                LoggingConfiguration configuration = new LoggingConfiguration();
                configuration.AddRule(LogLevel.Debug, LogLevel.Fatal, new FileTarget("debug") { FileName = "LocalUpdaterDebug.log" });
                LogManager.Configuration = configuration;
            }

            Firmware = new MatroxSv2Firmware(CommandDelegate, updateDelegate, sourceFolder);
        }

        /// <summary>
        /// Writes each command to the standard input of one bash, then exit; the response is its
        /// standard output, and the result its exit code.
        /// </summary>
        public static int CommandDelegate(IList<string> commands, out List<string> response)
        {
            response = new List<string>();
            List<string> errors = new List<string>();
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo("/bin/bash")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                process.ErrorDataReceived += (sender, error) => { if (error.Data != null) lock (errors) errors.Add(error.Data); };
                process.Start();
                process.BeginErrorReadLine();
                foreach (string command in commands)
                {
                    process.StandardInput.WriteLine(command);
                }
                process.StandardInput.WriteLine("exit");

                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    response.Add(line);
                }
                process.WaitForExit();

                if (ExtraLogging)
                {
                    Log.Debug("Command: " + string.Join(" ; ", commands) + "\n  Response: " + string.Join(" | ", response) + (errors.Count > 0 ? "\n  Errors: " + string.Join(" | ", errors) : string.Empty));
                }
                return process.ExitCode;
            }
        }
    }
}
