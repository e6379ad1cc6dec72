/*
 * Starts a desktop app by running a bundled PowerShell script inside the current process, with a
 * splash screen, self-elevation, self-update modes and a separate network speed measurement. Main
 * first handles the internal update argument modes, relaunches itself elevated through UAC unless
 * told not to, removes leftover update and temp copies, and makes sure the script exists,
 * extracting embedded resources when it does not. The splash then runs on its own STA thread while
 * RunPowerShell executes the script on the main thread. The splash closes when the shared flag
 * Startup.Ready is set or after 45 seconds. SpeedTest runs its phases on background threads and
 * publishes results through static fields that a caller polls.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Security.Principal;
using System.Globalization;
using System.Runtime.InteropServices;

internal static class Launcher
{
    /// <summary>
    /// Used for the error dialogs in Main and ApplyUpdate, which can appear before any form exists.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// Copies the manifest resource 'name' to 'target'. It returns without writing anything when
    /// the resource is absent, and it reads the whole resource into memory before comparing.
    /// </summary>
    static void Extract(string name, string target)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (s == null) return;
            byte[] data = new byte[s.Length];
            int read = 0;
            // Read may return fewer bytes than requested, so the loop continues until the buffer
            // is full or the stream reports no more data.
            while (read < data.Length)
            {
                int n = s.Read(data, read, data.Length - read);
                if (n <= 0) break;
                read += n;
            }
            // The length test comes first, so the full byte comparison only runs when the sizes
            // already agree.
            if (File.Exists(target) && new FileInfo(target).Length == data.Length)
            {
                // Een identiek bestand niet opnieuw schrijven: dat voorkomt een 'sharing violation' als het open staat.
                byte[] existing = File.ReadAllBytes(target);
                bool same = existing.Length == data.Length;
                for (int i = 0; same && i < data.Length; i++)
                    if (existing[i] != data[i]) same = false;
                if (same) return;
            }
            // Creates the file or overwrites it when its length or contents differ.
            File.WriteAllBytes(target, data);
        }
    }

    /// <summary>
    /// Returns a non-empty argument unchanged when it has no space, tab or double quote; otherwise
    /// it wraps it in double quotes and escapes inner quotes with a backslash, so a b"c becomes "a
    /// b\"c".
    /// </summary>
    static string Quote(string a)
    {
        if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
        return "\"" + a.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// On a UAC-filtered token the Administrators role check is false until the process runs
    /// elevated.
    /// </summary>
    static bool IsAdmin()
    {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Interne update-modus: vervang deze .exe nadat het proces is gestopt.
        if (args.Length >= 3 && args[0] == "--apply-update")
            return ApplyUpdate(args[1], args[2]);

        // Na een update: wacht tot het oude proces weg is voordat Lanvaria opnieuw opstart.
        if (args.Length >= 2 && args[0] == "--after-update")
        {
            int oldPid;
            // The form is "--after-update pid rest...". A non-numeric pid skips the wait, but the
            // two leading arguments are still removed.
            if (int.TryParse(args[1], out oldPid))
            {
                // GetProcessById throws when the process has already exited; the empty catch lets
                // startup go on in that case.
                try { Process.GetProcessById(oldPid).WaitForExit(15000); }
                catch { }
            }
            // For example, {"--after-update","123","-X"} becomes {"-X"}, which is then processed
            // as a normal launch.
            var rest = new string[args.Length - 2];
            Array.Copy(args, 2, rest, 0, rest.Length);
            args = rest;
        }

        // Niet opnieuw verhoogd starten? (voor interne hulp-aanroepen)
        bool noElevate = false;
        // This check runs after the after-update stripping, so "--no-elevate" may follow those two
        // arguments.
        if (args.Length > 0 && args[0] == "--no-elevate")
        {
            noElevate = true;
            var rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            args = rest;
        }

        // Zonder Administrator-rechten: herstart verhoogd via UAC. Weigert de gebruiker
        // of mislukt het, dan gaat Lanvaria gewoon verder in dit proces.
        if (!noElevate && !IsElevated())
        {
            try
            {
                // JoinArgs rebuilds a Windows command line, so the elevated copy receives the same
                // argument array.
                var psi = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, JoinArgs(args));
                psi.UseShellExecute = true;
                // The "runas" verb shows the UAC prompt and only works with UseShellExecute set to
                // true.
                psi.Verb = "runas";
                psi.WorkingDirectory = Environment.CurrentDirectory;
                Process.Start(psi);
                // This process ends right after starting the elevated copy and does not wait for
                // it.
                return 0;
            }
            catch (Win32Exception) { }
            catch { }
        }

        // Met resterende argumenten (interne aanroep) geen splash-scherm en geen foutmelding.
        bool quiet = args.Length > 0;
        // Any exception below is reported once in the catch, which also releases the splash.
        try
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            var argLine = new StringBuilder();
            // Each argument is PowerShell-quoted and prefixed with a space so 'extra' can be
            // appended directly after the script path. For example, {"-Mode","a b"} gives " -Mode
            // 'a b'".
            foreach (string a in args) argLine.Append(' ').Append(PsQuote(a));
            string extra = argLine.ToString();

            // Ruim vorige update-versie (.old) op.
            try { if (File.Exists(exe + ".old")) File.Delete(exe + ".old"); } catch { }
            // Ruim achtergebleven .old- en .update-bestanden naast de exe op.
            try
            {
                string dir = Path.GetDirectoryName(exe), name = Path.GetFileName(exe);
                // The pattern matches name.*.old, e.g. Lanvaria.exe.1.old, and is separate from the
                // plain .old handled above.
                foreach (string f in Directory.GetFiles(dir, name + ".*.old"))
                    try { File.Delete(f); } catch { }
                // Matches the exe name without its extension followed by ".*.update", beside the
                // running exe.
                foreach (string f in Directory.GetFiles(dir, Path.GetFileNameWithoutExtension(exe) + ".*.update"))
                    try { File.Delete(f); } catch { }
            }
            catch { }
            // Ruim alle vorige uitgepakte Lanvaria-exe's op uit %TEMP% (elke versie een eigen naam).
            try
            {
                // The comparison keeps the running exe when it was itself started from the temp
                // folder under this pattern.
                foreach (string f in Directory.GetFiles(Path.GetTempPath(), "Lanvaria_*.exe"))
                    if (!String.Equals(f, exe, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(f); } catch { }
            }
            catch { }

            string exeDir = Path.GetDirectoryName(exe);
            // A script beside the exe takes precedence over the extracted copy.
            string localScript = Path.Combine(exeDir, "CleanTool.ps1");
            // Als de .ps1 ontbreekt (alleen de .exe is weggekopieerd), pak hem uit
            // naar %LocalAppData%\CleanTool\App.
            if (!File.Exists(localScript))
            {
                string appDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CleanTool", "App");
                Directory.CreateDirectory(appDir);
                localScript = Path.Combine(appDir, "CleanTool.ps1");
                // Extract writes nothing when the resource is absent, so a missing script only
                // shows up as an error when PowerShell runs it.
                Extract("CleanTool.ps1", localScript);
                Extract("CleanTool.ico", Path.Combine(appDir, "CleanTool.ico"));
            }

            // Geef de .exe-locatie door aan het script.
            Environment.SetEnvironmentVariable("LANVARIA_EXE", exe);

            // Werk naar de map van het script zodat bijbehorende bestanden gevonden worden.
            Environment.CurrentDirectory = Path.GetDirectoryName(localScript);

            // Splash-scherm: sluit zodra Lanvaria klaar is, of uiterlijk na 45 seconden.
            if (!quiet)
            {
                // WinForms needs an STA thread. IsBackground keeps the splash from holding the
                // process open.
                var splashThread = new Thread(delegate ()
                {
                    // Splash errors are swallowed so they cannot stop the launch.
                    try { Splash.Run(); } catch { }
                });
                splashThread.SetApartmentState(ApartmentState.STA);
                splashThread.IsBackground = true;
                splashThread.Start();
            }

            // Voer het script uit in dit proces via een PowerShell-runspace (geen los PowerShell.exe).
            int rc = RunPowerShell(localScript, extra);
            // Set before exiting so the splash also closes in this path.
            SyveNex.Startup.Ready = true;
            // Environment.Exit ends the process even if the script left foreground threads
            // running.
            Environment.Exit(rc);
            return rc;
        }
        catch (Exception ex)
        {
            SyveNex.Startup.Ready = true; // ook het splashscherm laten sluiten
            Exception inner = ex;
            // Reflection calls wrap the real error in TargetInvocationException; unwrapping shows
            // the script's or loader's own message.
            while (inner is TargetInvocationException && inner.InnerException != null)
                inner = inner.InnerException;
            // Internal calls with leftover arguments exit with code 1 without showing a dialog.
            if (!quiet)
                MessageBoxW(IntPtr.Zero, "Lanvaria kon niet starten:\n\n" + inner.Message, "Lanvaria", 16u);
            Environment.Exit(1);
            return 1;
        }
    }

    // Vervangt target door dit exe-pad en start target opnieuw.
    static int ApplyUpdate(string target, string pidText)
    {
        string source = Assembly.GetExecutingAssembly().Location;
        try
        {
            int oldPid;
            if (Int32.TryParse(pidText, out oldPid))
            {
                try { Process.GetProcessById(oldPid).WaitForExit(15000); }
                catch { }
            }

            // Stop oude Lanvaria-processen die nog de target exe vasthouden
            int selfPid = Process.GetCurrentProcess().Id;
            // GetProcessesByName expects the name without ".exe".
            string exeName = Path.GetFileNameWithoutExtension(target);
            foreach (Process proc in Process.GetProcessesByName(exeName))
            {
                try
                {
                    if (proc.Id == selfPid) continue;
                    string procPath = null;
                    // MainModule can throw, for example when access is denied, and procPath then
                    // stays null.
                    try { procPath = proc.MainModule.FileName; } catch { }
                    // A process whose path cannot be read is treated as a match and killed, as is
                    // one whose full path equals the target.
                    if (procPath != null &&
                        !String.Equals(Path.GetFullPath(procPath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                        continue;
                    proc.Kill();
                    proc.WaitForExit(5000);
                }
                catch { }
            }

            Exception last = null;
            // 40 attempts with 500 ms between them give the old file about 20 seconds to be
            // released.
            for (int i = 0; i < 40; i++)
            {
                try
                {
                    File.Copy(source, target, true);
                    last = null;
                    break;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Thread.Sleep(500);
                }
            }
            // Rethrows the last copy error so the message box in the catch shows it.
            if (last != null) throw last;

            var psi = new ProcessStartInfo(target);
            psi.UseShellExecute = true;
            psi.WorkingDirectory = Path.GetDirectoryName(target);
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            // The message includes the source path so the user can find the new version by hand.
            MessageBoxW(IntPtr.Zero,
                "Lanvaria kon niet bijgewerkt worden:\n\n" + ex.Message + "\n\nDe nieuwe versie staat in:\n" + source,
                "Lanvaria", 16u);
            return 1;
        }
    }

    /// <summary>
    /// Same role check as IsAdmin, but a failing check counts as elevated, so Main does not try to
    /// relaunch.
    /// </summary>
    static bool IsElevated()
    {
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return true; }
    }

    /// <summary>
    /// Joins arguments with the Windows argv rules. Backslashes before a quote are doubled plus
    /// one, trailing backslashes inside quotes are doubled, and other backslashes stay literal. For
    /// example, C:\a b\ becomes "C:\a b\\", say "hi" becomes "say \"hi\"", and an empty string
    /// becomes "".
    /// </summary>
    static string JoinArgs(string[] a)
    {
        var sb = new StringBuilder();
        foreach (string s in a)
        {
            if (sb.Length > 0) sb.Append(' ');
            if (s.Length == 0 || s.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0)
            {
                sb.Append('"');
                // bs counts pending backslashes; how they are written depends on whether a quote,
                // another character or the closing quote follows.
                int bs = 0;
                foreach (char c in s)
                {
                    if (c == '\\') bs++;
                    else if (c == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); bs = 0; }
                    else { if (bs > 0) { sb.Append('\\', bs); bs = 0; } sb.Append(c); }
                }
                sb.Append('\\', bs * 2);
                sb.Append('"');
            }
            else
                sb.Append(s);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only dash-prefixed arguments without special characters stay bare, so "-Force" is unchanged
    /// while "abc" becomes 'abc' and "it's" becomes 'it''s'. Single quotes make PowerShell take the
    /// text literally, without $ or backtick expansion.
    /// </summary>
    static string PsQuote(string s)
    {
        // Losse '-param'-vlaggen zonder speciale tekens onaangetast doorgeven;
        // al het andere tussen enkele aanhalingstekens.
        if (s.StartsWith("-") && s.IndexOfAny(new char[] { ' ', '\'', '"', ';', '&', '|', '$', '`', '(', ')', '{', '}' }) < 0) return s;
        return "'" + s.Replace("'", "''") + "'";
    }

    // Voer het script BINNEN dit proces uit, in een PowerShell-runspace
    // via reflection (System.Management.Automation 3.0). Lukt dat niet, dan
    // gooit dit een uitzondering naar de aanroeper.
    static int RunPowerShell(string script, string extra)
    {
            // If this assembly cannot be loaded, Load throws, and Main reports the message.
            Assembly asm = Assembly.Load("System.Management.Automation, Version=3.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            Type ssType = asm.GetType("System.Management.Automation.Runspaces.InitialSessionState", true);
            // Falls back to CreateDefault when CreateDefault2 is not found.
            MethodInfo create = ssType.GetMethod("CreateDefault2", Type.EmptyTypes)
                             ?? ssType.GetMethod("CreateDefault", Type.EmptyTypes);
            object ss = create.Invoke(null, null);
            // Sta lokale scripts toe (RemoteSigned) binnen deze runspace.
            try
            {
                Type epType = asm.GetType("Microsoft.PowerShell.ExecutionPolicy", true);
                // Enum.Parse turns the name into a value of the reflected enum type. On any
                // failure the runspace keeps its default policy.
                ssType.GetProperty("ExecutionPolicy").SetValue(ss, Enum.Parse(epType, "RemoteSigned"), null);
            }
            catch { }

            Type factory = asm.GetType("System.Management.Automation.Runspaces.RunspaceFactory", true);
            MethodInfo mCreate = factory.GetMethod("CreateRunspace", new Type[] { ssType });
            object rs = mCreate.Invoke(null, new object[] { ss });
            Type rsType = rs.GetType();
            try
            {
                Type optType = asm.GetType("System.Management.Automation.Runspaces.PSThreadOptions", true);
                // UseCurrentThread makes the script run on the calling thread, which is Main's STA
                // thread because of [STAThread].
                rsType.GetProperty("ThreadOptions").SetValue(rs, Enum.Parse(optType, "UseCurrentThread"), null);
            }
            catch { }
            try { rsType.GetProperty("ApartmentState").SetValue(rs, ApartmentState.STA, null); } catch { }
            // Must be opened before it is assigned to the PowerShell object and invoked.
            rsType.GetMethod("Open", Type.EmptyTypes).Invoke(rs, null);

            Type psType = asm.GetType("System.Management.Automation.PowerShell", true);
            object ps = psType.GetMethod("Create", Type.EmptyTypes).Invoke(null, null);
            psType.GetProperty("Runspace").SetValue(ps, rs, null);
            // For example, script C:\x\it's.ps1 with extra " -Mode 'a'" gives & 'C:\x\it''s.ps1'
            // -Mode 'a'.
            string command = "& '" + script.Replace("'", "''") + "'" + extra;
            psType.GetMethod("AddScript", new Type[] { typeof(string) }).Invoke(ps, new object[] { command });
            MethodInfo invoke = null;
            // Looks for the parameterless, non-generic Invoke overload by hand, because
            // GetMethod("Invoke") would be ambiguous between the overloads.
            foreach (MethodInfo mi in psType.GetMethods())
                if (mi.Name == "Invoke" && !mi.IsGenericMethodDefinition && mi.GetParameters().Length == 0) { invoke = mi; break; }
            // The output collection is discarded. Terminating script errors arrive as
            // TargetInvocationException and are unwrapped in Main.
            invoke.Invoke(ps, null);

            // rc stays 0 when LASTEXITCODE is unset or cannot be read.
            int rc = 0;
            try
            {
                object proxy = rsType.GetProperty("SessionStateProxy").GetValue(rs, null);
                object lastExitCode = proxy.GetType().GetMethod("GetVariable", new Type[] { typeof(string) }).Invoke(proxy, new object[] { "LASTEXITCODE" });
                if (lastExitCode != null) rc = Convert.ToInt32(lastExitCode);
            }
            catch { }
            try { ((IDisposable)ps).Dispose(); } catch { }
            return rc;
    }
}

// Klein splash-scherm bij het starten: titel met rode punt, slogan, geanimeerde
// puntjes en een voortgangsstreep. Sluit zodra Startup.Ready gezet is.
internal class Splash : Form
{
    /// <summary>
    /// Called from OnHandleCreated; failures are ignored, and the window then keeps its default
    /// corners.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

    /// <summary>
    /// A WinForms timer ticks on the splash thread, so Check can call Invalidate and Close
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Starts at construction and drives both the animations and the 45-second limit.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Color bg, fg, sub, accent, track;
    private readonly string text, slogan;
    private readonly string theme;
    private int phase;
    /// <summary>
    /// DPI factor that every layout value is multiplied by, so the design stays in 96-dpi pixels.
    /// </summary>
    private float scale = 1f;

    private Splash()
    {
        theme = Pref("Theme");
        if (theme == "Light") theme = "Obtalor"; // oude naam van het lichte thema
        if (theme != "Dark" && theme != "Obtalor" && theme != "Funky")
        {
            theme = "Obtalor"; // licht is nu de standaard
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
                    if (k != null && Convert.ToInt32(k.GetValue("AppsUseLightTheme", 1)) == 0) theme = "Dark";
            }
            catch { }
        }

        if (theme == "Funky")
        {
            bg      = C("#25252B"); fg  = C("#FFFFFF"); sub   = C("#A8A8B3");
            accent  = C("#2DD4BF"); track = C("#34343C");
        }
        else if (theme == "Dark")
        {
            bg      = C("#2B2B2B"); fg  = C("#FFFFFF"); sub   = C("#ABABAB");
            accent  = C("#3AAFB9"); track = C("#3B3B3B");
        }
        else
        {
            bg      = C("#FFFFFF"); fg  = C("#123234"); sub   = C("#557173");
            accent  = C("#1F8690"); track = C("#DFECED");
        }

        string lang = Pref("Lang");
        // Unset or unknown values follow the UI culture, and only Dutch maps to "nl".
        if (lang != "nl" && lang != "en")
            lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl" ? "nl" : "en";
        text = lang == "en" ? "Starting..." : "Bezig met starten...";
        slogan = lang == "en" ? "From sluggish to fresh in one click." : "Van traag naar fris in één klik.";

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        BackColor = bg;
        AutoScaleMode = AutoScaleMode.None;   // altijd op pixelschaal ontwerpen...
        // For example, at 144 DPI the scale is 1.5 and the client size becomes 450 by 186.
        try { using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f; } catch { } // ...en dan schalen naar DPI
        ClientSize = new Size((int)(300 * scale), (int)(124 * scale));
        DoubleBuffered = true;
        Text = "Lanvaria";
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
        timer.Interval = 30;
        timer.Tick += delegate { Check(); };
    }

    // Leest een app-instelling; null als onbekend of niet leesbaar.
    private static string Pref(string name)
    {
        try
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\CleanTool"))
                return k == null ? null : Convert.ToString(k.GetValue(name));
        }
        catch { return null; }
    }

    private static Color C(string hex) { return ColorTranslator.FromHtml(hex); }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try { int round = 2; DwmSetWindowAttribute(Handle, 33, ref round, 4); } catch { } // afgeronde hoeken waar beschikbaar (Win11)
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        timer.Start();
    }

    /// <summary>
    /// phase wraps at 1000, which is divisible by 4, so the every-fourth-tick check keeps its
    /// rhythm across the wrap.
    /// </summary>
    private void Check()
    {
        phase = (phase + 1) % 1000;
        Invalidate();
        if (phase % 4 != 0) return; // controleer elke ~120 ms
        // Close ends Application.Run in Splash.Run and lets the splash thread finish.
        if (SyveNex.Startup.Ready) { Close(); return; }
        // Veiligheidsnet: zit het splash-scherm na 45 s nog? Dan weg ermee zodat
        // een vastgelopen launch geen scherm achterlaat.
        if (clock.Elapsed.TotalSeconds > 45) Close();
    }

    /// <summary>
    /// Repainted on every timer tick. All sizes are design pixels times s.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        float s = scale;

        using (Font tf = new Font("Segoe UI Semibold", 20f))
        using (Font sf = new Font("Segoe UI", 9.5f))
        using (SolidBrush tb = new SolidBrush(fg))
        using (SolidBrush sb = new SolidBrush(sub))
        using (SolidBrush dotb = new SolidBrush(Color.FromArgb(232, 17, 35)))
        using (SolidBrush trackb = new SolidBrush(track))   // onopvallende trackkleur
        using (SolidBrush fillb = new SolidBrush(accent))
        {
        StringFormat fmt = StringFormat.GenericTypographic;

        // ── Titel met rode punt
        float x = 24 * s, ty = 16 * s;
        g.DrawString("Lanvaria", tf, tb, x, ty, fmt);
        SizeF ws = g.MeasureString("Lanvaria", tf, 1000, fmt);
        float titleHeight = tf.GetHeight(g);
        // Scales the font line height by ascent over line spacing to find the baseline offset from
        // the text top.
        float baseline = titleHeight * tf.FontFamily.GetCellAscent(tf.Style) / tf.FontFamily.GetLineSpacing(tf.Style);
        float dia = 7 * s;
        // The dot sits just right of the measured title, with its bottom edge on the baseline.
        g.FillEllipse(dotb, x + ws.Width + 1.5f * s, ty + baseline - dia, dia, dia);

        // ── Slogan onder de titel
        using (Font hf = new Font("Segoe UI", 9f, FontStyle.Italic))
        using (SolidBrush hb = new SolidBrush(accent))
            g.DrawString(slogan, hf, hb, x + 1 * s, ty + titleHeight - 1 * s, fmt);

        // Trailing dots are removed because the animated dots replace them, so "Starting..." is
        // drawn as "Starting".
        string bare = text.TrimEnd('.');
        float sx = x + 1 * s;
        float stext = ClientSize.Height - 30 * s;
        g.DrawString(bare, sf, sb, sx, stext, fmt);
        float tw = g.MeasureString(bare, sf, 1000, fmt).Width;
        float sfh = sf.GetHeight(g);
        // Baseline of the status text; the animated dots rest on it.
        float smid = stext + sfh * sf.FontFamily.GetCellAscent(sf.Style) / sf.FontFamily.GetLineSpacing(sf.Style);

        // drie puntjes achter de tekst, om beurten oplichtend en omhoog springend
        int dn = 3;
        float ps = 3.2f * s, pgap = 4 * s;
        double t = clock.ElapsedMilliseconds;
        for (int i = 0; i < dn; i++)
        {
            // Each dot has a 1200 ms cycle shifted by 160 ms per dot. C# remainders keep the sign,
            // so at t=100 dot 1 gets (100-160)%1200 = -60, which gives p = -0.05 and is corrected
            // to 0.95.
            double p = ((t - i * 160) % 1200) / 1200.0;
            if (p < 0) p += 1;
            // Only the first 30% of the cycle animates. At p=0.15, w = sin(0.5π) = 1, which gives
            // full lift and full accent colour.
            float w = p < 0.3 ? (float)Math.Sin(p / 0.3 * Math.PI) : 0f;
            float lift = w * 4 * s;
            // The light theme blends from its grey subtitle colour; the dark themes start from a
            // near-white grey.
            Color baseDot = theme == "Obtalor" ? sub : Color.FromArgb(235, 235, 235);
            Color dotc = Color.FromArgb(
                (int)(baseDot.R + (accent.R - baseDot.R) * w),
                (int)(baseDot.G + (accent.G - baseDot.G) * w),
                (int)(baseDot.B + (accent.B - baseDot.B) * w));
            using (SolidBrush db = new SolidBrush(dotc))
                g.FillEllipse(db, sx + tw + 6 * s + i * (ps + pgap), smid - ps - lift, ps, ps);
        }

        // ── naadloze, onopvallende track + accentgekleurde voortgangsvulling
        float tk = 3 * s;
        float ty2 = ClientSize.Height - tk;
        g.FillRectangle(trackb, 0, ty2, ClientSize.Width, tk);
        // A bar 30% of the width sweeps from -fw to the full width every 1400 ms. At width 300
        // (fw=90) and 700 ms, prog = 0.5 × 390 - 90 = 105.
        float fw = ClientSize.Width * 0.30f;
        float prog = (clock.ElapsedMilliseconds % 1400) / 1400f * (ClientSize.Width + fw) - fw;
        g.FillRectangle(fillb, prog, ty2, fw, tk);
        }
    }

    /// <summary>
    /// Blocks until the form closes and is called on the dedicated splash thread.
    /// </summary>
    public static void Run()
    {
        Application.EnableVisualStyles();
        Application.Run(new Splash());
    }
}

namespace SyveNex
{
    /// <summary>
    /// Runs a ping, download and upload measurement on background threads. Phase moves through
    /// ping, down, pause and up, and ends in done, error or idle (after Cancel). Progress runs 0–10
    /// for ping, 10–55 for download and 55–100 for upload.
    /// </summary>
    public static class SpeedTest
    {
        public static volatile string Phase = "idle";
        public static double Progress;
        public static volatile bool Cancel;
        public static volatile string Error = string.Empty;
        /// <summary>
        /// A value of -1 means not measured yet. Live holds the running rate in Mbit/s during
        /// download and upload.
        /// </summary>
        public static double Ping = -1, Down = -1, Up = -1, Live = -1;
        /// <summary>
        /// Byte counter shared by all stream threads of the current Measure call, updated only
        /// through Interlocked.
        /// </summary>
        static long bytes;
        static Thread worker;
        const double PingSec = 1.5, DownSec = 8, UpSec = 8;

        /// <summary>
        /// Resets every published field before the worker starts, so pollers never see results from
        /// the previous run together with the new phase.
        /// </summary>
        public static void Start(string baseUrl, string uploadUrl)
        {
            // Een afgebroken vorige run eerst laten eindigen; anders leeft hij weer op zodra
            // Cancel terug op false gaat.
            if (Cancel && worker != null) worker.Join();
            Phase = "ping"; Error = string.Empty; Live = Up = Down = Ping = -1; Progress = 0; Cancel = false;
            Thread th = new Thread(delegate () { Run(baseUrl, uploadUrl); });
            th.IsBackground = true;
            th.Start();
            worker = th;
        }

        static string Bust(string url)
        {
            return url + (url.IndexOf('?') < 0 ? "?" : "&") + "x=" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// With AllowWriteStreamBuffering off, upload bytes go out as they are written, which
        /// requires ContentLength to be set before GetRequestStream, as Measure does.
        /// </summary>
        static HttpWebRequest Req(string url, string method)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Bust(url));
            r.Method = method;
            r.UserAgent = "Lanvaria";
            r.Timeout = 15000;
            r.ReadWriteTimeout = 15000;
            r.KeepAlive = true;
            r.AllowWriteStreamBuffering = false;
            return r;
        }

        /// <summary>
        /// Any exception, including a failed ping request, ends the run in the "error" phase with
        /// the innermost message.
        /// </summary>
        static void Run(string baseUrl, string uploadUrl)
        {
            try
            {
                // Raises the per-host connection limit so the parallel streams are not queued.
                // Disabling Expect100Continue avoids an extra round trip before each POST body.
                ServicePointManager.DefaultConnectionLimit = 64;
                ServicePointManager.Expect100Continue = false;
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                Stopwatch t = Stopwatch.StartNew();

                // Ping: kleine bron, eerste meting weggegooid, mediaan van de rest
                List<double> samples = new List<double>();
                // The first of the 8 requests includes connection setup, so only the later ones
                // count.
                for (int i = 0; i < 8 && !Cancel; i++)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    using (WebResponse resp = Req(baseUrl + "/latency.txt", "GET").GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    {
                        byte[] tmp = new byte[256];
                        while (s.Read(tmp, 0, tmp.Length) > 0) { }
                    }
                    sw.Stop();
                    if (i > 0) samples.Add(sw.Elapsed.TotalMilliseconds);
                    // Ping progress is time based and capped at 10; after 0.75 s it is 0.75 / 1.5
                    // × 10 = 5.
                    Progress = Math.Min(10, t.Elapsed.TotalSeconds / PingSec * 10);
                }
                samples.Sort();
                // With 7 samples, index 3 is the median. A cancelled run may have fewer samples,
                // or none, which gives -1.
                Ping = samples.Count > 0 ? Math.Round(samples[samples.Count / 2]) : -1;
                if (Cancel) { Phase = "idle"; return; }

                // Download
                Phase = "down";
                Down = Measure(DownSec, 6, 10, 45, delegate () { return Req(baseUrl + "/random4000x4000.jpg", "GET"); }, null);
                if (Cancel) { Phase = "idle"; return; }

                // Korte pauze tussen download en upload
                Phase = "pause"; Live = -1;
                // The 1.5-second pause sleeps in 100 ms steps so Cancel is noticed quickly.
                for (int i = 0; i < 15 && !Cancel; i++) Thread.Sleep(100);
                if (Cancel) { Phase = "idle"; return; }

                // Upload: 4 streams, blokken van 256 kB
                Phase = "up";
                // The shared 256 KiB zero buffer is written repeatedly as the body of each POST.
                Up = Measure(UpSec, 4, 55, 45, delegate () { return Req(uploadUrl, "POST"); }, new byte[262144]);
                Progress = 100;
                Phase = "done";
            }
            catch (Exception ex)
            {
                Exception e = ex;
                while (e.InnerException != null) e = e.InnerException;
                Error = e.Message;
                Phase = "error";
            }
        }

        // Meet met N parallelle streams gedurende 'seconds'. Live-getal = gemiddelde tot nu in Mbit/s.
        static double Measure(double seconds, int streams, double pFrom, double pSpan,
            Func<HttpWebRequest> make, byte[] upChunk)
        {
            // Resets the counter because it is shared across calls.
            Interlocked.Exchange(ref bytes, 0);
            Stopwatch sw = Stopwatch.StartNew();
            List<string> errors = new List<string>();
            List<Thread> threads = new List<Thread>();
            for (int i = 0; i < streams; i++)
            {
                Thread th = new Thread(delegate ()
                {
                    byte[] buf = new byte[65536];
                    while (sw.Elapsed.TotalSeconds < seconds && !Cancel)
                    {
                        try
                        {
                            HttpWebRequest r = make();
                            if (upChunk != null)
                            {
                                // Eén POST van 4 MB per verzoek; de server negeert de inhoud
                                const long postBytes = 4L * 1024 * 1024;
                                r.ContentType = "application/x-www-form-urlencoded";
                                r.ContentLength = postBytes;
                                using (Stream s = r.GetRequestStream())
                                {
                                    long left = postBytes;
                                    byte[] head = Encoding.ASCII.GetBytes("content1=");
                                    s.Write(head, 0, head.Length);
                                    left -= head.Length;
                                    while (left > 0)
                                    {
                                        // Aborts the request mid-body when time runs out, so the
                                        // thread does not finish a long upload after the deadline.
                                        if (sw.Elapsed.TotalSeconds >= seconds || Cancel) { r.Abort(); break; }
                                        int n = (int)Math.Min(upChunk.Length, left);
                                        s.Write(upChunk, 0, n);
                                        left -= n;
                                        Interlocked.Add(ref bytes, n);
                                    }
                                }
                                // Reading the response completes the request so the next POST can
                                // reuse the connection. It is skipped after the deadline.
                                if (sw.Elapsed.TotalSeconds < seconds && !Cancel)
                                    using (r.GetResponse()) { } // antwoord ophalen: volgende POST op vaste verbinding
                            }
                            else
                            {
                                using (WebResponse resp = r.GetResponse())
                                using (Stream s = resp.GetResponseStream())
                                {
                                    int n;
                                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        Interlocked.Add(ref bytes, n);
                                        // Bytes are counted before the deadline check, so the last
                                        // read still counts.
                                        if (sw.Elapsed.TotalSeconds >= seconds || Cancel) { r.Abort(); break; }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors after the deadline or Cancel are ignored, because aborted
                            // requests are expected to throw then.
                            if (sw.Elapsed.TotalSeconds < seconds && !Cancel)
                                lock (errors) errors.Add(ex.Message);
                            // The limit counts errors from all streams together.
                            if (errors.Count > 20) return;
                            Thread.Sleep(100);
                        }
                    }
                });
                th.IsBackground = true;
                threads.Add(th);
                th.Start();
            }
            while (sw.Elapsed.TotalSeconds < seconds && !Cancel)
            {
                Thread.Sleep(150);
                double e = sw.Elapsed.TotalSeconds;
                // Example: 30,000,000 bytes after 3 s gives 30e6 × 8 / 3 / 1e6 = 80.0 Mbit/s.
                Live = Math.Round(Interlocked.Read(ref bytes) * 8 / e / 1000000, 1);
                Progress = pFrom + pSpan * Math.Min(1.0, e / seconds);
            }
            foreach (Thread th in threads) th.Join(3000);
            // Elapsed time is capped at the planned duration and held at least 0.5 s, so a run
            // cancelled after 0.2 s divides by 0.5.
            double e2 = Math.Max(0.5, Math.Min(sw.Elapsed.TotalSeconds, seconds));
            long total = Interlocked.Read(ref bytes);
            // Fails only when nothing at all was transferred; otherwise it returns a rate despite
            // errors.
            if (total == 0 && errors.Count > 0) throw new Exception(errors[0]);
            return Math.Round(total * 8 / e2 / 1000000, 1);
        }
    }

    /// <summary>
    /// Holds the readiness flag that Main sets when the script ends and the splash timer polls.
    /// SignalReady sets the same flag.
    /// </summary>
    public static class Startup
    {
        /// <summary>
        /// volatile because the flag is written on one thread and read on the splash thread.
        /// </summary>
        public static volatile bool Ready;

        public static void SignalReady()
        {
            Ready = true;
        }
    }
}
