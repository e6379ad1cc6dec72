/*
 * Gathers files under a root directory that match a wildcard filter, skipping excluded file names
 * and files that are too new, and then either totals them or deletes them. Collect does the walk
 * and returns the list. Measure and Delete consume that list and return their counts as long
 * arrays. When it recurses and was not cancelled, Delete then calls RemoveEmptyDirs to remove
 * emptied subdirectories, deepest first. The shared static Cancel flag is checked between
 * directories and between deletions, and nothing in this class clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyveNex
{
    // FastFiles walks the directory tree iteratively on small work items instead
    // of recursing.  This keeps every managed stack smaller (important for threads
    // whose stack we cannot control) and allows a long running operation to be
    // cancelled from another thread.
    public static class FastFiles
    {
        public static volatile bool Cancel;

        /// <summary>
        /// Takes from the end of the list, so directories are handled last-in first-out (depth
        /// first); it throws on an empty list, so callers check Count first.
        /// </summary>
        private static string Pop(List<string> list)
        {
            string d = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return d;
        }

        private static List<FileInfo> Collect(string root, string filter, bool recurse, int minAgeDays, string[] exclude)
        {
            var files = new List<FileInfo>();
            // Exclusions match bare file names without case; a null array means nothing is
            // excluded.
            var excl = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in exclude ?? new string[0]) excl[e] = true;
            // Example: minAgeDays 7 puts the cutoff one week before now; zero or less turns the
            // age test off.
            DateTime cutoff = DateTime.Now.AddDays(-minAgeDays);

            var stack = new List<string>();
            stack.Add(root);
            while (stack.Count > 0)
            {
                if (Cancel) break;
                var di = new DirectoryInfo(Pop(stack));
                FileInfo[] list;
                // A directory that cannot be listed adds no files, but its subdirectories are
                // still tried below.
                try { list = di.GetFiles(string.IsNullOrEmpty(filter) ? "*" : filter); }
                catch { list = new FileInfo[0]; }
                foreach (var f in list)
                {
                    if (excl.ContainsKey(f.Name)) continue;
                    if (minAgeDays > 0)
                    {
                        try
                        {
                            // The later of the two timestamps decides, so a recently copied file
                            // with an old write time still counts as young.
                            DateTime t = f.CreationTime > f.LastWriteTime ? f.CreationTime : f.LastWriteTime;
                            if (t > cutoff) continue;
                        }
                        catch { continue; }
                    }
                    files.Add(f);
                }
                if (recurse)
                {
                    DirectoryInfo[] dirs;
                    try { dirs = di.GetDirectories(); } catch { dirs = new DirectoryInfo[0]; }
                    foreach (var d in dirs)
                    {
                        // Junctions and symbolic links to folders are not followed, so the walk
                        // cannot loop or leave the root.
                        if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        stack.Add(d.FullName);
                    }
                }
            }
            return files;
        }

        public static long[] Measure(string root, string filter, bool recurse, int minAgeDays, string[] exclude)
        {
            long count = 0, bytes = 0;
            foreach (var f in Collect(root, filter, recurse, minAgeDays, exclude))
            {
                // A file that can no longer be read is left out of both totals.
                try { bytes += f.Length; count++; } catch { }
            }
            // Layout is [file count, total bytes].
            return new long[] { count, bytes };
        }

        public static long[] Delete(string root, string filter, bool recurse, int minAgeDays, string[] exclude)
        {
            long count = 0, bytes = 0, errs = 0;
            foreach (var f in Collect(root, filter, recurse, minAgeDays, exclude))
            {
                if (Cancel) break;
                try
                {
                    // Size is read before deletion, since it cannot be read afterwards.
                    long sz = f.Length;
                    // Read-only files cannot be deleted; setting Normal also clears every other
                    // attribute.
                    if ((f.Attributes & FileAttributes.ReadOnly) != 0) f.Attributes = FileAttributes.Normal;
                    f.Delete();
                    count++;
                    bytes += sz;
                }
                catch { errs++; }
            }
            if (recurse && !Cancel) RemoveEmptyDirs(root, minAgeDays);
            // Layout is [deleted count, freed bytes, failures].
            return new long[] { count, bytes, errs };
        }

        public static void RemoveEmptyDirs(string root, int minAgeDays)
        {
            DateTime cutoff = DateTime.Now.AddDays(-minAgeDays);
            var dirs = new List<DirectoryInfo>();
            var st = new List<string>();
            st.Add(root);
            while (st.Count > 0)
            {
                DirectoryInfo[] list;
                try { list = new DirectoryInfo(Pop(st)).GetDirectories(); } catch { continue; }
                foreach (var d in list)
                {
                    if ((d.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    dirs.Add(d);
                    st.Add(d.FullName);
                }
            }
            // Longer paths come first, so a child such as C:\a\b is tried before its parent C:\a.
            dirs.Sort(delegate(DirectoryInfo x, DirectoryInfo y) { return y.FullName.Length.CompareTo(x.FullName.Length); });
            foreach (var d in dirs)
            {
                try
                {
                    if (minAgeDays > 0 && d.CreationTime > cutoff) continue;
                    // Deleting without recursion fails on a non-empty directory, and that failure
                    // is swallowed, so only empty directories are removed.
                    d.Delete();
                }
                catch { }
            }
        }
    }
}
