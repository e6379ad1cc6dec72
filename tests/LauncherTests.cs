/*
 * End-to-end tests that run a copy of the built Lanvaria.exe under Mono through Run.Start, each in
 * its own home folder, and check exit code, console text and files. They cover a plain start,
 * cleaning with exclusions and age limits, a failing script, --apply-update copying the exe over a
 * target and starting it, and --after-update passing the remaining arguments to the script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Lanvaria.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void Start_RunsExtractedScriptAndRemovesLeftovers()
        {
            string home = Run.NewDir(), exe = Run.CopyExe(Path.Combine(home, "app"));
            // Leftovers of earlier updates next to the exe; a plain start must remove every one of
            // them.
            string[] leftovers = { exe + ".old", exe + ".1.old", Path.Combine(home, "app", "Lanvaria.2.update") };
            foreach (string f in leftovers) File.WriteAllText(f, "oud");
            string old = Path.Combine(home, "tmp", "oud.tmp");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            File.WriteAllText(old, "12345");
            // The only aged file sits in the TMPDIR that Run.Start sets, which fits the expected
            // output starting with 1 bestanden.
            Run.MakeOld(old);

            Run r = Run.Start(exe, home);

            Assert.True(r.ExitCode == 0, r.Err);
            Assert.StartsWith("1 bestanden", r.Out);
            // The script and icon are extracted under XDG_DATA_HOME, which Run.Start points at
            // home/xdg.
            string appDir = Path.Combine(home, "xdg", "CleanTool", "App");
            Assert.True(File.Exists(Path.Combine(appDir, "CleanTool.ps1")));
            Assert.True(File.Exists(Path.Combine(appDir, "CleanTool.ico")));
            foreach (string f in leftovers) Assert.False(File.Exists(f), f);
            Directory.Delete(home, true);
        }

        [Fact]
        public void Clean_DeletesOldFilesKeepsNewAndExcluded_ThenEmptiedFolders()
        {
            string home = Run.NewDir(), exe = Run.CopyExe(Path.Combine(home, "app"));
            // The apostrophe in the folder name checks that such a path survives the launch
            // intact.
            string dir = Path.Combine(home, "it's a dir"), sub = Path.Combine(dir, "sub");
            Directory.CreateDirectory(sub);
            string oldFile = Path.Combine(dir, "oud.tmp"), oldSub = Path.Combine(sub, "oud2.tmp");
            string keep = Path.Combine(dir, "Keep.log"), fresh = Path.Combine(dir, "nieuw.tmp");
            foreach (string f in new[] { oldFile, oldSub, keep, fresh }) File.WriteAllText(f, "data");
            foreach (string f in new[] { oldFile, oldSub, keep }) Run.MakeOld(f);

            // The exclusion keep.LOG must match Keep.log regardless of case, so only oud.tmp and
            // sub/oud2.tmp are deleted, while nieuw.tmp is too new.
            Run r = Run.Start(exe, home, "--no-elevate", "-Path", dir, "-Clean", "-Exclude", "keep.LOG");

            Assert.True(r.ExitCode == 0, r.Err);
            Assert.Contains("2 bestanden verwijderd", r.Out);
            Assert.False(File.Exists(oldFile));
            Assert.False(File.Exists(oldSub));
            Assert.True(File.Exists(keep));
            Assert.True(File.Exists(fresh));
            Assert.True(Directory.Exists(sub)); // net geleegd, dus jonger dan 7 dagen

            // With age 0 the second run also deletes Keep.log and nieuw.tmp and then the emptied
            // sub folder, leaving dir itself empty.
            r = Run.Start(exe, home, "--no-elevate", "-Path", dir, "-Clean", "-MinAgeDays", "0");
            Assert.True(r.ExitCode == 0, r.Err);
            Assert.False(Directory.Exists(sub));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
            Directory.Delete(home, true);
        }

        [Fact]
        public void ScriptError_ShowsErrorBoxAndExitsOne()
        {
            string home = Run.NewDir();
            string exe = Run.CopyExe(Path.Combine(home, "app"), "throw 'Script is kapot'\n");

            Run r = Run.Start(exe, home);

            Assert.Equal(1, r.ExitCode);
            Assert.Contains("Lanvaria kon niet starten:", r.Err);
            Assert.Contains("Script is kapot", r.Err);
            Directory.Delete(home, true);
        }

        /// <summary>
        /// Starts true and waits for it, so the id returned belongs to a process that has already
        /// ended and the launcher has nothing live to wait for.
        /// </summary>
        static string EndedPid()
        {
            using (Process p = Process.Start("true"))
            {
                p.WaitForExit();
                return p.Id.ToString();
            }
        }

        [Fact]
        public void ApplyUpdate_CopiesExeOverTargetAndStartsIt()
        {
            string home = Run.NewDir(), exe = Run.CopyExe(Path.Combine(home, "nieuw"));
            string targetDir = Path.Combine(home, "doel"), target = Path.Combine(targetDir, "Lanvaria.exe");
            Directory.CreateDirectory(targetDir);
            File.WriteAllText(target, "oude versie");
            string marker = Path.Combine(targetDir, "gestart.txt");
            // The target's script signals readiness and writes LANVARIA_EXE to the relative
            // gestart.txt, so the marker appears in targetDir only if the started exe runs there.
            File.WriteAllText(Path.Combine(targetDir, "CleanTool.ps1"),
                "[SyveNex.Startup]::SignalReady()\nSet-Content -Path gestart.txt -Value $env:LANVARIA_EXE\nexit 0\n");

            Run r = Run.Start(exe, home, "--apply-update", target, EndedPid());

            Assert.True(r.ExitCode == 0, r.Err);
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(target));
            // The started target is polled for its marker up to 600 times 100 ms, 60 seconds, as
            // it may still be starting after the update step returns.
            for (int i = 0; i < 600 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.Equal(target, File.ReadAllText(marker).Trim());
            Directory.Delete(home, true);
        }

        [Fact]
        public void ApplyUpdate_TargetFolderMissing_ShowsErrorAfterRetries()
        {
            string home = Run.NewDir(), exe = Run.CopyExe(Path.Combine(home, "nieuw"));

            Run r = Run.Start(exe, home, "--apply-update", Path.Combine(home, "bestaat-niet", "Lanvaria.exe"), EndedPid());

            Assert.Equal(1, r.ExitCode);
            Assert.Contains("Lanvaria kon niet bijgewerkt worden", r.Err);
            Directory.Delete(home, true);
        }

        [Fact]
        public void AfterUpdate_RunsScriptWithRemainingArguments()
        {
            string home = Run.NewDir();
            string exe = Run.CopyExe(Path.Combine(home, "app"), "Set-Content -Path args.txt -Value ($args -join '|')\nexit 0\n");

            // The launcher takes --after-update with its pid and --no-elevate; only -Path and een
            // map reach the script as $args, joined with | into args.txt next to the exe.
            Run r = Run.Start(exe, home, "--after-update", EndedPid(), "--no-elevate", "-Path", "een map");

            Assert.True(r.ExitCode == 0, r.Err);
            Assert.Equal("-Path|een map", File.ReadAllText(Path.Combine(home, "app", "args.txt")).Trim());
            Directory.Delete(home, true);
        }
    }
}
