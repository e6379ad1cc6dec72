/*
 * Tests the -SpeedTest mode of Lanvaria.exe against the speed server from the stubs folder, which
 * one fixture starts under Mono on a free port and shares across the class, plus a run against a
 * port where nothing listens and an in-process cancel of SyveNex.SpeedTest during its download
 * phase.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using SyveNex;
using Xunit;

namespace Lanvaria.Tests
{
    // Start de stand-in-snelheidstestserver (out/stubs/SpeedServer.exe) op een vrije poort.
    public sealed class SpeedServerFixture : IDisposable
    {
        public readonly string Base;
        readonly Process server;

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is released and returned; the
        /// test with nothing listening relies on it staying unused.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public SpeedServerFixture()
        {
            int port = FreePort();
            // The server is looked for in the stubs folder beside the folder that holds the built
            // exe.
            string exe = Path.Combine(Path.GetDirectoryName(Run.Exe), "..", "stubs", "SpeedServer.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + port);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            server = Process.Start(psi);
            // The server prints its first line only after its listener has started, so reading it
            // waits until requests can be served.
            server.StandardOutput.ReadLine(); // luistert
            Base = "http://127.0.0.1:" + port + "/speedtest";
        }

        public void Dispose() { server.Kill(); server.Dispose(); }
    }

    public class SpeedTestTests : IClassFixture<SpeedServerFixture>
    {
        readonly SpeedServerFixture fixture;

        public SpeedTestTests(SpeedServerFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Accepts a decimal comma too, so 12,5 becomes 12.5.
        /// </summary>
        static double Number(string s) { return double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture); }

        [Fact]
        public void SpeedTest_AgainstServer_ReportsPingDownloadAndUpload()
        {
            string home = Run.NewDir(), exe = Run.CopyExe(Path.Combine(home, "app"));

            Run r = Run.Start(exe, home, "-SpeedTest", fixture.Base);

            Assert.True(r.ExitCode == 0, r.Err);
            Match m = Regex.Match(r.Out, @"Ping (\d+) ms, download ([\d.,]+) Mbit/s, upload ([\d.,]+) Mbit/s");
            Assert.True(m.Success, r.Out);
            Assert.True(Number(m.Groups[2].Value) > 0);
            Assert.True(Number(m.Groups[3].Value) > 0);
            Directory.Delete(home, true);
        }

        [Fact]
        public void SpeedTest_NothingListening_ReportsErrorAndExitsOne()
        {
            string home = Run.NewDir(), exe = Run.CopyExe(Path.Combine(home, "app"));

            Run r = Run.Start(exe, home, "-SpeedTest", "http://127.0.0.1:" + SpeedServerFixture.FreePort() + "/speedtest");

            Assert.Equal(1, r.ExitCode);
            Assert.Contains("Snelheidstest mislukt:", r.Err);
            Directory.Delete(home, true);
        }

        [Fact]
        public void Cancel_DuringDownload_EndsIdle()
        {
            SpeedTest.Start(fixture.Base, fixture.Base + "/upload.php");
            Stopwatch sw = Stopwatch.StartNew();
            while (SpeedTest.Phase == "ping" && sw.Elapsed.TotalSeconds < 30) Thread.Sleep(50);
            // One stopwatch bounds both wait loops to 30 seconds in total; by now Phase must have
            // moved from ping to down.
            Assert.Equal("down", SpeedTest.Phase);

            SpeedTest.Cancel = true;
            while (SpeedTest.Phase == "down" && sw.Elapsed.TotalSeconds < 30) Thread.Sleep(50);
            // Setting Cancel during the download must bring Phase back to idle.
            Assert.Equal("idle", SpeedTest.Phase);
        }
    }
}
