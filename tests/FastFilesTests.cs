/*
 * Xunit tests of SyveNex.FastFiles that build small trees of 4-byte files, age some by 30 days
 * with Run.MakeOld, and compare the arrays from Measure (files, bytes) and Delete (three numbers,
 * the first two files and bytes). They cover the pattern filter, case-insensitive exclusions, the
 * minimum age in days, recursion, a missing root, read-only files and the static Cancel flag.
 */
using System.IO;
using SyveNex;
using Xunit;

namespace Lanvaria.Tests
{
    public class FastFilesTests
    {
        static string Make(string dir, string name, bool old)
        {
            string f = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, "1234");
            if (old) Run.MakeOld(f);
            return f;
        }

        [Fact]
        public void Measure_AppliesFilterExclusionAgeAndRecursion()
        {
            string dir = Run.NewDir();
            Make(dir, "a.log", true);
            Make(dir, "b.log", true);
            Make(dir, "c.txt", true);
            Make(dir, "nieuw.log", false);
            Make(dir, Path.Combine("sub", "d.log"), true);

            // Only b.log and sub/d.log count: a.log is excluded despite the upper-case A.LOG,
            // c.txt fails the filter and nieuw.log is too new, so 2 files of 4 bytes give 8.
            Assert.Equal(new long[] { 2, 8 }, FastFiles.Measure(dir, "*.log", true, 7, new[] { "A.LOG" }));
            // Age 0 lets the new nieuw.log in as well: 3 files, 12 bytes.
            Assert.Equal(new long[] { 3, 12 }, FastFiles.Measure(dir, "*.log", true, 0, new[] { "A.LOG" }));
            // Without recursion and exclusion only a.log and b.log match.
            Assert.Equal(new long[] { 2, 8 }, FastFiles.Measure(dir, "*.log", false, 7, null));
            // A null filter adds c.txt, giving four old files of 4 bytes each.
            Assert.Equal(new long[] { 4, 16 }, FastFiles.Measure(dir, null, true, 7, null));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MissingRoot_FindsAndDeletesNothing()
        {
            string dir = Path.Combine(Run.NewDir(), "bestaat-niet");
            Assert.Equal(new long[] { 0, 0 }, FastFiles.Measure(dir, "*", true, 0, null));
            Assert.Equal(new long[] { 0, 0, 0 }, FastFiles.Delete(dir, "*", true, 0, null));
        }

        [Fact]
        public void Delete_RemovesReadOnlyFile()
        {
            string dir = Run.NewDir();
            string f = Make(dir, "alleen-lezen.tmp", true);
            File.SetAttributes(f, FileAttributes.ReadOnly);

            Assert.Equal(new long[] { 1, 4, 0 }, FastFiles.Delete(dir, "*", false, 7, null));
            Assert.False(File.Exists(f));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Cancel_StopsMeasureAndDeleteAndKeepsFolders()
        {
            string dir = Run.NewDir();
            string f = Make(dir, Path.Combine("sub", "oud.tmp"), true);
            Directory.CreateDirectory(Path.Combine(dir, "leeg"));
            // Cancel is static and is reset in the finally block, so a failing assert cannot leave
            // it set for the other tests.
            FastFiles.Cancel = true;
            try
            {
                Assert.Equal(new long[] { 0, 0 }, FastFiles.Measure(dir, "*", true, 0, null));
                Assert.Equal(new long[] { 0, 0, 0 }, FastFiles.Delete(dir, "*", true, 0, null));
            }
            finally { FastFiles.Cancel = false; }
            Assert.True(File.Exists(f));
            Assert.True(Directory.Exists(Path.Combine(dir, "leeg")));
            Directory.Delete(dir, true);
        }
    }
}
