// Does the DNC host's part for trying CALDELIX_DLL on COM1: it makes the BTRxfer calls that a host
// makes and prints the return code of each.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using CALDELIX_DLL;

namespace Example
{
    internal class Program
    {
        /// <summary>
        /// The process exit code is CloseSP's result, or 1 when the port fails to open, in which
        /// case CloseSP is never called.
        /// </summary>
        private static int Main(string[] args)
        {
            if (Print("OpenCALDELIXCom", BTRxfer.OpenCALDELIXCom()) != 0)
            {
                return 1;
            }
            // With no arguments the mode is empty and falls to the usage text; the send, restart
            // and exec modes read args[1], and restart also args[2], without checking that they
            // exist.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "send":
                    // SendProgFile swaps .pun for .noc, so the path given names the .pun file
                    // whose .noc sibling is sent.
                    Print("SendProgFile", BTRxfer.SendProgFile(Marshal.StringToHGlobalAuto(args[1])));
                    PrintEcho();
                    break;
                case "restart":
                    Print("SendProgramSegment", BTRxfer.SendProgramSegment(Marshal.StringToHGlobalAuto(args[1]), int.Parse(args[2])));
                    PrintEcho();
                    break;
                case "exec":
                    // Return codes in this mode are printed but not checked, so each call runs
                    // whatever the one before it returned.
                    Print("OpenCALDELIXComExec", BTRxfer.OpenCALDELIXComExec());
                    Print("SendEXEC", BTRxfer.SendEXEC(args[1]));
                    Print("CloseSPExec", BTRxfer.CloseSPExec());
                    // Starting at -1 makes the first reading always print; after that only changes
                    // are printed, for at most 50 polls of 100 ms each.
                    int percent = -1;
                    for (int wait = 0; wait < 50 && percent < 100; wait++)
                    {
                        if (percent != BTRxfer.GetExecPerc())
                        {
                            percent = BTRxfer.GetExecPerc();
                            Console.WriteLine("GetExecPerc: " + percent);
                        }
                        Thread.Sleep(100);
                    }
                    WaitForEcho();
                    break;
                case "string":
                    // StringToHGlobalUni matches SendStringPtr, which reads the buffer as UTF-16.
                    Print("SendStringPtr", BTRxfer.SendStringPtr(Marshal.StringToHGlobalUni(args[1])));
                    WaitForEcho();
                    Console.WriteLine("GetLineNum: " + BTRxfer.GetLineNum());
                    break;
                default:
                    Console.WriteLine("Usage: send FILE.pun | restart FILE.pun LINE | exec FILE | string TEXT");
                    break;
            }
            return Print("CloseSP", BTRxfer.CloseSP());
        }

        /// <summary>
        /// The result is passed through so a call can be printed and tested in one expression.
        /// </summary>
        private static int Print(string call, int result)
        {
            Console.WriteLine(call + ": " + result);
            return result;
        }

        private static void PrintEcho()
        {
            WaitForEcho();
            Console.WriteLine("GetLineNum: " + BTRxfer.GetLineNum());
            foreach (string line in BTRxfer.ReturnedStrings)
            {
                // Echoed lines keep their CR or LF, which is trimmed here for display.
                Console.WriteLine("  " + line.TrimEnd('\r', '\n'));
            }
        }

        // Returns once GetLineNum has stood still for a second, so that no echo comes in after
        // CloseSP: a DataReceived event on a port already closed ends the process.
        private static void WaitForEcho()
        {
            int line;
            do
            {
                line = BTRxfer.GetLineNum();
                Thread.Sleep(1000);
            }
            while (line != BTRxfer.GetLineNum());
        }
    }
}
