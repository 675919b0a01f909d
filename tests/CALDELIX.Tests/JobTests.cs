/*
 * Runs the static BTRxfer API against one Device, which is started in the static constructor,
 * echoes each line back on COM1 and records every byte the PC writes. Most tests open the port and
 * note the length of Device.Received as a start mark. They then call a send method and poll with
 * WaitFor until the bytes written since the mark, BTRxfer's line counter or its returned strings
 * match, and close the port again. The Device, its buffer and BTRxfer's static state are shared by
 * all tests. ValneVik is run as a child process in a directory chosen per case.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CaldelixDevice;
using CALDELIX_DLL;
using Xunit;

// BTRxfer is all static and there is one COM1: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALDELIX.Tests
{
    public class JobTests
    {
        private const string LogFile = @"C:\Program Files (x86)\Dnc\Logs\CALDELIX_Log.log";
        /// <summary>
        /// Received only grows over the whole run, so each test compares the text after its own
        /// start mark, never the whole buffer.
        /// </summary>
        private static readonly Device _Device;

        static JobTests()
        {
            // DataReceived runs on the thread pool, which the waiting tests and the test host
            // hold: a late handler would read several echoed lines as one.
            ThreadPool.SetMinThreads(8, 8);
            // Start links COM1 in the current directory, and the open finds the port there: from a
            // fresh temporary directory OpenCALDELIXCom returns 1 instead.
            _Device = Device.Start();
        }

        private static void Open()
        {
            Assert.Equal(0, BTRxfer.OpenCALDELIXCom());
        }

        // The echo stops before CloseSP, and the stand-in is done with its "-E" before the next open.
        private static void Close()
        {
            // 400 ms is more than the Device's 200 ms wait for a partial line plus its 50 ms pause
            // after each line.
            Thread.Sleep(400);
            Assert.Equal(0, BTRxfer.CloseSP());
            Thread.Sleep(400);
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Ten seconds in 20 ms steps; the failed assert ends the test instead of letting
                // it hang.
                Assert.True(watch.ElapsedMilliseconds < 10000, "Timed out");
                Thread.Sleep(20);
            }
        }

        private static string Sent(int start)
        {
            // Received maps one byte to one char, so a length taken earlier is a byte offset here.
            return _Device.Received.Substring(start);
        }

        [Fact]
        public void SendProgFileSendsTheNocFileAndWritesItsCleanedCopy()
        {
            string program = "%\nO1000\nN10 G21 G90\n\nN20 M30\n%";
            // The test writes the .noc file but passes a .pun name, and expects the cleaned copy
            // under .txt.
            File.WriteAllText("whole.noc", program);
            Open();
            int start = _Device.Received.Length;
            Assert.Equal(0, BTRxfer.SendProgFile(Marshal.StringToHGlobalAuto("whole.pun")));
            // The bytes sent must equal the file text exactly, spaces and the blank line included;
            // the final "%" has no newline, so the Device echoes it only after its 200 ms wait.
            WaitFor(() => Sent(start) == program && BTRxfer.GetLineNum() == 4);
            Assert.Equal(new[] { "%", "O1000", "N10G21G90", "N20M30", "%" }, File.ReadAllLines("whole.txt"));
            Close();
        }

        [Fact]
        public void SendProgramSegmentRestartsAtTheFirstOfTheStopBlocks()
        {
            // Two leading blanks and two "%" lines take 3 off line 8, which gives N50; the restart
            // goes back to the run of stop blocks N20 and N30.
            File.WriteAllText("segment.noc", "\n\n%\nN10 G00\nN20 M00\nN30 M05\nN40 G01\nN50 G01\nN60 M30\n%\n");
            Open();
            int start = _Device.Received.Length;
            Assert.Equal(0, BTRxfer.SendProgramSegment(Marshal.StringToHGlobalAuto("segment.pun"), 8));
            // The expected text has its spaces stripped and no newline after the last "%"; 13 is 8
            // plus the five newline-ended lines N20 to N60.
            WaitFor(() => Sent(start) == "N20M00\nN30M05\nN40G01\nN50G01\nN60M30\n%" && BTRxfer.GetLineNum() == 13);
            Close();
        }

        [Fact]
        public void SendExecLoadsToHundredPercentFromTheEcho()
        {
            File.WriteAllText("exec.bin", "O2000\nN10 G00 X1\nN20 M30\n");
            Open();
            Assert.Equal(0, BTRxfer.OpenCALDELIXComExec());
            Assert.Equal(0, BTRxfer.SendEXEC("exec.bin"));
            Assert.Equal(0, BTRxfer.CloseSPExec());
            // The percentage is polled after CloseSPExec, so it is read from echoes that come back
            // on COM1.
            WaitFor(() => BTRxfer.GetExecPerc() == 100);
            // After an empty exec file, and after one that fails on the closed exec port, the
            // echo counts as lines again.
            File.WriteAllText("empty.bin", "");
            Assert.Equal(0, BTRxfer.SendEXEC("empty.bin"));
            Assert.Equal(0, BTRxfer.SendString("N10\n"));
            WaitFor(() => BTRxfer.GetLineNum() == 1);
            Assert.Equal(1, BTRxfer.SendEXEC("exec.bin"));
            Assert.Equal(0, BTRxfer.SendString("N20\n"));
            WaitFor(() => BTRxfer.GetLineNum() == 2);
            Close();
        }

        [Fact]
        public void SendStringAndSendStringPtrWriteCommandLines()
        {
            Open();
            int start = _Device.Received.Length;
            Assert.Equal(0, BTRxfer.SendString("M00 \n"));
            // SendStringPtr takes a UTF-16 pointer; the expected text shows "\r\n" and a lone "\r"
            // both sent as "\n", giving three lines.
            Assert.Equal(0, BTRxfer.SendStringPtr(Marshal.StringToHGlobalUni("G00\r\nX1\r")));
            WaitFor(() => Sent(start) == "M00 \nG00\nX1\n" && BTRxfer.GetLineNum() == 3);
            Close();
        }

        [Fact]
        public void EchoedChunksBuildTheLastLineUntilItEnds()
        {
            Open();
            // With no newline the Device holds "N10" for 200 ms before echoing it, so GetStringPtr
            // first shows the unfinished last line.
            Assert.Equal(0, BTRxfer.SendString("N10"));
            WaitFor(() => Marshal.PtrToStringAuto(BTRxfer.GetStringPtr()) == "N10");
            Assert.Equal(0, BTRxfer.SendString("G01 X2\n"));
            WaitFor(() => BTRxfer.GetLineNum() == 1);
            // The second echo completes that line, and the returned string has its spaces removed.
            Assert.Equal("N10G01X2\n", BTRxfer.ReturnedStrings.Last());
            // A host whose collection handler throws gets the error logged, and the process goes on.
            NotifyCollectionChangedEventHandler failingHost = (sender, e) => throw new InvalidOperationException("host");
            BTRxfer.ReturnedStrings.CollectionChanged += failingHost;
            Assert.Equal(0, BTRxfer.SendString("N20\n"));
            WaitFor(() => BTRxfer.ReturnedStrings.Last() == "N20\n");
            // ReturnedStrings is static, so the throwing handler is removed before later tests
            // run.
            BTRxfer.ReturnedStrings.CollectionChanged -= failingHost;
            Close();
        }

        [Fact]
        public void CloseSPWritesEndAndResetsTheLineNumber()
        {
            Open();
            Assert.Equal(0, BTRxfer.SendString("N10\n"));
            WaitFor(() => BTRxfer.GetLineNum() == 1);
            Close();
            // "-E" follows the last line with no newline of its own.
            Assert.EndsWith("N10\n-E", _Device.Received);
            Assert.Equal(0, BTRxfer.GetLineNum());
        }

        [Fact]
        public void LogKeepsEachStepAndRotatesPastFiftyThousandBytes()
        {
            string rotated = @"\C:\Program Files (x86)\Dnc\Logs\CALDELIX_Log1.log";
            File.Delete(LogFile);
            File.Delete(rotated);
            Open();
            Assert.Contains("!!! Com Port opened successfully.", File.ReadAllText(LogFile));
            // 50,000 extra bytes push the log past the rotation size, so the close message is
            // expected in the rotated file and the main log empty.
            File.AppendAllText(LogFile, new string('x', 50000));
            Close();
            Assert.Contains("!!! Com Port Closed Successfully", File.ReadAllText(rotated));
            Assert.Equal("", File.ReadAllText(LogFile));
        }

        [Fact]
        public void ErrorPathsReturnTheirCodes()
        {
            File.WriteAllText("short.noc", "%\nN10 G00\n%\n");
            Open();
            // The codes expected here: 3 for a missing program file, 1 for a segment line past the
            // end or a null string, 2 for a missing exec file.
            Assert.Equal(3, BTRxfer.SendProgFile(Marshal.StringToHGlobalAuto("missing.pun")));
            Assert.Equal(3, BTRxfer.SendProgramSegment(Marshal.StringToHGlobalAuto("missing.pun"), 1));
            Assert.Equal(1, BTRxfer.SendProgramSegment(Marshal.StringToHGlobalAuto("short.pun"), 10));
            Assert.Equal(1, BTRxfer.SendString(null));
            Assert.Equal(2, BTRxfer.SendEXEC("missing.bin"));
            Close();
            // After Close every send returns 2, whatever its file or text.
            Assert.Equal(2, BTRxfer.SendProgFile(Marshal.StringToHGlobalAuto("short.pun")));
            Assert.Equal(2, BTRxfer.SendProgramSegment(Marshal.StringToHGlobalAuto("short.pun"), 1));
            Assert.Equal(2, BTRxfer.SendString("N10\n"));
            Assert.Equal(2, BTRxfer.SendStringPtr(Marshal.StringToHGlobalUni("N10")));
            string here = Directory.GetCurrentDirectory();
            // The temporary directory has no COM1 link; the finally puts the directory back so
            // later tests still find the port.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            try
            {
                Assert.Equal(1, BTRxfer.OpenCALDELIXCom());
            }
            finally
            {
                Directory.SetCurrentDirectory(here);
            }
        }

        [Fact]
        public void ValneVikChecksTheConnection()
        {
            Assert.Contains("Connection Successful!", RunValneVik(Directory.GetCurrentDirectory()));
            // The same has-or-lacks-COM1 choice of working directory picks the failing case.
            Assert.Contains("Connection Failed:", RunValneVik(Directory.CreateTempSubdirectory().FullName));
        }

        // ValneVik ends in Console.ReadKey, which throws on redirected input: its output tells.
        private static string RunValneVik(string directory)
        {
            // ValneVik.dll comes from the test output directory, while the working directory
            // decides whether COM1 exists for it.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ValneVik.dll"))
            {
                WorkingDirectory = directory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe cannot
                // block the child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
