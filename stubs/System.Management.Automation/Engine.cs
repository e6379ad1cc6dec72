// Stand-in voor Windows PowerShell's engine (System.Management.Automation 3.0), die niet onder
// Mono draait. Alleen wat Launcher.RunPowerShell via reflection aanroept; Invoke geeft het
// commando door aan de PowerShell-tool (pwsh op PATH) als kindproces met dezelfde omgeving,
// werkmap en console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Management.Automation.Runspaces;

namespace Microsoft.PowerShell
{
    public enum ExecutionPolicy { RemoteSigned }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { UseCurrentThread }

    public class InitialSessionState
    {
        public Microsoft.PowerShell.ExecutionPolicy ExecutionPolicy { get; set; }

        public static InitialSessionState CreateDefault2() { return new InitialSessionState(); }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// The state is ignored here, so an ExecutionPolicy set on it has no effect; the real
        /// factory builds the runspace from that state.
        /// </summary>
        public static Runspace CreateRunspace(InitialSessionState state) { return new Runspace(); }
    }

    public class Runspace
    {
        public PSThreadOptions ThreadOptions { get; set; }
        public ApartmentState ApartmentState { get; set; }
        public SessionStateProxy SessionStateProxy { get; private set; }

        internal Runspace() { SessionStateProxy = new SessionStateProxy(); }

        public void Open() { }
    }

    public class SessionStateProxy
    {
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only LASTEXITCODE, stored by Invoke, is ever found here and any other name gives null,
        /// whereas the real proxy reads the session's variables.
        /// </summary>
        public object GetVariable(string name)
        {
            object v;
            return Variables.TryGetValue(name, out v) ? v : null;
        }
    }
}

namespace System.Management.Automation
{
    public class PowerShell : IDisposable
    {
        readonly StringBuilder script = new StringBuilder();

        public Runspace Runspace { get; set; }

        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddScript(string text)
        {
            script.AppendLine(text);
            return this;
        }

        // Laadt eerst de launcher-assembly (LANVARIA_EXE) zodat het script de SyveNex-klassen vindt.
        // De exitcode van pwsh wordt $LASTEXITCODE; een afbrekende fout komt terug als uitzondering.
        public void Invoke()
        {
            string errorFile = Path.GetTempFileName();
            try
            {
                string wrapped =
                    "$null = [Reflection.Assembly]::LoadFrom($env:LANVARIA_EXE)\n" +
                    "try {\n" + script + "\n} catch {\n" +
                    "  [IO.File]::WriteAllText('" + errorFile.Replace("'", "''") + "', $_.Exception.Message)\n" +
                    "  exit 1\n}\nexit $LASTEXITCODE\n";
                var psi = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -EncodedCommand " +
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped)));
                psi.UseShellExecute = false;
                int exitCode;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                }
                string error = File.ReadAllText(errorFile);
                if (error.Length > 0) throw new Exception(error);
                if (Runspace != null) Runspace.SessionStateProxy.Variables["LASTEXITCODE"] = exitCode;
            }
            finally
            {
                File.Delete(errorFile);
            }
        }

        public void Dispose() { }
    }
}
