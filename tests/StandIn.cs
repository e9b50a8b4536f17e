using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// ECRLIB keeps its link in static fields: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dotNET_ECRLIB.Tests
{
    // A stand-in that a test starts and ends: the terminal stand-in on 127.0.0.1:2000, or socat's pty COM7 wired to it.
    sealed class StandIn : IDisposable
    {
        public const string Tid = "TID0000012345678";
        public const string SerialPort = "COM7";
        readonly Process process;

        StandIn(string file, string arguments, Func<string, bool> ready)
        {
            ManualResetEventSlim started = new ManualResetEventSlim();
            process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && ready(e.Data))
                {
                    started.Set();
                }
            };
            process.BeginOutputReadLine();
            // socat prints no line, so ready("") also polls its readiness directly, for at most 20
            // s.
            Assert.True(SpinWait.SpinUntil(() => started.IsSet || ready(""), 20000), file + " did not start");
        }

        // a terminal as it comes: ECR type 5, direct entry on
        public static StandIn Terminal()
        {
            return new StandIn("dotnet", Path.Combine(AppContext.BaseDirectory, "Terminal.dll") + " " + Tid, line => line.Contains("LISTENING"));
        }

        public static StandIn Socat()
        {
            // A link left from an earlier run would count as ready before this socat has made it.
            File.Delete(SerialPort);
            return new StandIn("socat", "pty,link=" + SerialPort + ",raw,echo=0 tcp:127.0.0.1:2000", line => File.Exists(SerialPort));
        }

        public void Dispose()
        {
            // Kill(true) also ends the child processes, so nothing keeps port 2000 for the next
            // test.
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
