/*
 * Runs the stubs/sv2/run script as a child process against a per-instance temporary state folder,
 * and passes it the state, program and package folders through environment variables. The
 * repository root is found once, by walking up from the test binaries' folder until that script
 * appears. Tests seed or inspect the state folder with Write and Read, and can swap in an edited
 * package copy with EditPackage before Run. Dispose deletes the state folder, including any edited
 * package.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace LocalUpdater.Tests
{
    /// <summary>
    /// A fresh stand-in SV2 board (stubs/sv2) in its own state folder, on which the built
    /// LocalUpdater is run as its users run it.
    /// </summary>
    public sealed class Sv2Board : IDisposable
    {
        public static readonly string RepositoryFolder = FindRepositoryFolder();
        public static readonly string PackageFolder = Path.Combine(RepositoryFolder, "stubs", "sv2", "package");

        /// <summary>
        /// Unique per instance but not created here; Write, EditPackage or the script create it.
        /// </summary>
        public string State { get; } = Path.Combine(Path.GetTempPath(), "sv2-" + Guid.NewGuid().ToString("N"));
        public string Package { get; set; } = PackageFolder;
        public string Output { get; private set; }

        public int Run(params string[] options)
        {
            // Options are joined with single spaces and no quoting, so an option containing a
            // space reaches the script as two arguments.
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(RepositoryFolder, "stubs", "sv2", "run"), string.Join(" ", options))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["SV2_STATE"] = State;
            startInfo.EnvironmentVariables["SV2_PROGRAM"] = AppDomain.CurrentDomain.BaseDirectory;
            startInfo.EnvironmentVariables["SV2_PACKAGE"] = Package;
            using (Process process = Process.Start(startInfo))
            {
                // Stderr is drained asynchronously while stdout is read, so neither pipe can fill
                // and stall the child; stderr text is appended after stdout, not interleaved.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                Output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs on a copy of stubs/sv2/package whose Contents.xml is edited, with one more file.
        /// </summary>
        public void EditPackage(Func<string, string> editContents, string fileName = null, string fileText = null)
        {
            // The copy lives under State so Dispose removes it; a second call on the same board
            // throws, because File.Copy does not overwrite.
            Package = Path.Combine(State, "package");
            Directory.CreateDirectory(Package);
            foreach (string file in Directory.GetFiles(PackageFolder))
            {
                File.Copy(file, Path.Combine(Package, Path.GetFileName(file)));
            }
            // Overwrites the copied Contents.xml with the edited text of the original.
            File.WriteAllText(Path.Combine(Package, "Contents.xml"), editContents(File.ReadAllText(Path.Combine(PackageFolder, "Contents.xml"))));
            if (fileName != null)
            {
                File.WriteAllText(Path.Combine(Package, fileName), fileText);
            }
        }

        /// <summary>
        /// A file of the board's state folder, such as "events", "leds" or "rw/firmware/lock";
        /// empty when it does not exist.
        /// </summary>
        public string Read(string name)
        {
            string path = Path.Combine(State, name);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public void Write(string name, string text)
        {
            // Creates parent folders, for example State/rw/firmware for "rw/firmware/lock".
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(State, name)));
            File.WriteAllText(Path.Combine(State, name), text);
        }

        public void Dispose()
        {
            if (Directory.Exists(State))
            {
                Directory.Delete(State, true);
            }
        }

        private static string FindRepositoryFolder()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "sv2", "run")))
            {
                // Trimming the trailing '/' makes GetDirectoryName drop a whole folder, so "/a/b/"
                // becomes "/a".
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }
    }
}
