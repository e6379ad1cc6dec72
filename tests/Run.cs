/*
 * Helpers for the end-to-end tests: fresh temp folders, copies of the built exe, a Mono launch
 * with captured output and a time limit, and ageing files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Lanvaria.Tests
{
    // Start Lanvaria.exe onder Mono zoals een gebruiker dat doet, elk met een eigen map,
    // XDG_DATA_HOME en TMPDIR. MONO_PATH, LD_LIBRARY_PATH en PATH komen van build.sh.
    internal sealed class Run
    {
        public int ExitCode;
        public string Out, Err;

        /// <summary>
        /// The assembly that holds SyveNex.FastFiles is the built exe, so tests copy and launch
        /// that file.
        /// </summary>
        public static string Exe { get { return typeof(SyveNex.FastFiles).Assembly.Location; } }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanvaria-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Kopie van de gebouwde exe in een eigen map, eventueel met een eigen CleanTool.ps1.
        public static string CopyExe(string dir, string script = null)
        {
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "Lanvaria.exe");
            File.Copy(Exe, exe);
            if (script != null) File.WriteAllText(Path.Combine(dir, "CleanTool.ps1"), script);
            return exe;
        }

        public static Run Start(string exe, string home, params string[] args)
        {
            // Each argument is wrapped in double quotes with backslashes and quotes escaped, so a
            // value such as een map reaches the exe as one argument.
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args)
                .Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            Directory.CreateDirectory(Path.Combine(home, "tmp"));
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "xdg");
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
            using (Process p = Process.Start(psi))
            {
                // Both streams are read asynchronously before waiting, so a full stdout or stderr
                // pipe cannot stall the child while the test waits for it.
                Task<string> o = p.StandardOutput.ReadToEndAsync(), e = p.StandardError.ReadToEndAsync();
                // After 120000 ms, two minutes, the process is killed and the test fails with a
                // timeout.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("Lanvaria liep te lang"); }
                return new Run { ExitCode = p.ExitCode, Out = o.Result, Err = e.Result };
            }
        }

        public static void MakeOld(string file)
        {
            // Thirty days back puts the file past the seven-day limit the tests rely on.
            File.SetLastWriteTime(file, DateTime.Now.AddDays(-30));
        }
    }
}
