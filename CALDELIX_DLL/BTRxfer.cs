/*
 * Drives program transfers over a serial line. The main port, opened by OpenCALDELIXCom, sends
 * whole program files, resumed segments and single strings. Its DataReceivedHandler assembles the
 * lines the machine echoes back, counts them in _CurrentLine and adds them to ReturnedStrings. A
 * second port on the same COM name uses 8-bit, no-parity framing to send an exec file, with
 * progress kept in _ExecPercent for GetExecPerc. All state is static and shared between the public
 * entry points and the serial event thread, so a port must be opened before its send methods are
 * called and closed with CloseSP or CloseSPExec. Public methods return 0 on success and a small
 * nonzero code on failure, with exception messages kept in _Error and written to a rotating log
 * file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace CALDELIX_DLL
{
    /// <summary>
    /// All members are static, so the process holds one main port and one exec port at a time, and
    /// every caller shares the same counters.
    /// </summary>
    public class BTRxfer
    {
        #region private variable definitions
        /// <summary>
        /// Receives each non-blank echoed line from DataReceivedHandler; additions happen on the
        /// serial port's event thread, so CollectionChanged handlers run on that thread too.
        /// </summary>
        public static ObservableCollection<string> ReturnedStrings =
            new ObservableCollection<string>();

        /// <summary>
        /// One Process object is reused by both send methods for the wait window; when the
        /// executable is present it is started before a transfer and killed before the method
        /// returns.
        /// </summary>
        static Process waitWindow = new Process();
        /// <summary>
        /// Set by SendEXEC after a nonempty write, so that DataReceivedHandler counts incoming
        /// characters as exec progress instead of as program lines; cleared once the count reaches
        /// the size.
        /// </summary>
        static private bool _ExecSent = false;
        /// <summary>
        /// True only while SendEXEC is writing; DataReceivedHandler returns at once while it is set
        /// and leaves the received data unread.
        /// </summary>
        static private bool _ProgSend = false;
        /// <summary>
        /// Buffer for an echoed line still being assembled from partial chunks; it is set back to
        /// null when a line completes or a start/end character arrives.
        /// </summary>
        static private string _LastLine = null;
        /// <summary>
        /// Message of the most recent exception caught by a public method; CloseSP clears it.
        /// </summary>
        static private string _Error = "";
        /// <summary>
        /// Byte length of the last exec file sent, used as the denominator of the progress
        /// percentage.
        /// </summary>
        static private int _ExecSize;
        /// <summary>
        /// Counts bytes written during the exec send, then characters echoed after it, toward
        /// _ExecSize.
        /// </summary>
        static private int _ExecCurrent;
        static private int _ExecPercent = 0;
        /// <summary>
        /// Main port, the only one with DataReceivedHandler attached.
        /// </summary>
        static private SerialPort _SerialPort;
        static private SerialPort _SerialPort_Exec;
        /// <summary>
        /// Number of echoed lines counted by DataReceivedHandler; SendProgFile resets it to 0 and
        /// SendProgramSegment sets it to the requested line.
        /// </summary>
        static private int _CurrentLine = 0;
        /// <summary>
        /// Filled from the registry by GetLineOffset; in this class it is only logged and reset by
        /// CloseSP.
        /// </summary>
        static int _LineNumberOffset = 0;

        /// <summary>
        /// Copy of the program last sent, with spaces removed and blank lines dropped.
        /// </summary>
        static private List<string> _CurrentProgram = null;
        #endregion

        /// <summary>
        /// Tries the registry path under SOFTWARE first and then the one under WOW6432Node. A
        /// missing key makes OpenSubKey return null, so key.GetValue throws and control falls
        /// through to the next attempt; a value that is not a DWORD also throws at the int cast. If
        /// both attempts fail, the previous offset is kept and only the errors are logged.
        /// </summary>
        private static void GetLineOffset()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZallaRex\DNC\Caldelix"))
                {
                    // An existing key without the value yields the default 0.
                    _LineNumberOffset = (int)key.GetValue("CmntLag", 0);
                }
                LogCALDELIX("_LineNumberOffset: " + _LineNumberOffset.ToString());
            }
            catch (Exception exc)
            {
                LogCALDELIX("ERROR (GetLineOffset) = " + exc.Message);
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\ZallaRex\DNC\Caldelix"))
                    {
                        _LineNumberOffset= (int)key.GetValue("CmntLag", 0);
                    }
                    LogCALDELIX("_LineNumberOffset: " + _LineNumberOffset.ToString());
                }
                catch (Exception exc2)
                {
                    LogCALDELIX("ERROR (GetLineOffset) = " + exc2.Message);
                    return;
                }
            }
        }

        #region dll methods

        /// <summary>
        /// Creates a new port object on each call and attaches the handler before Open, so it is in
        /// place for the first received data. Returns 1 if construction or Open throws.
        /// </summary>
        public static int OpenCALDELIXCom()
        {
            try
            {
                _SerialPort = new SerialPort()
                {
                    BaudRate = 9600,
                    Parity = Parity.Even,
                    StopBits = StopBits.Two,
                    DataBits = 7,
		            PortName = "COM1"
                };
                // With 2000 ms timeouts, a blocked Write throws TimeoutException, which the send
                // methods catch and turn into return code 1.
                _SerialPort.ReadTimeout = 2000;
                _SerialPort.WriteTimeout = 2000;
                _SerialPort.DataReceived += DataReceivedHandler;
                _SerialPort.Open();
            }
            catch (Exception exc)
            {
                _Error = exc.Message;
                LogCALDELIX("ERROR (OpenCALDELIXCom) = " + _Error);
                return 1;
            }
            LogCALDELIX("!!! Com Port opened successfully.");



            //Display build version in log

            LogCALDELIX("------ Version " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion + " -----");

            return 0;
        }
        /// <summary>
        /// Uses 8 data bits with no parity for the exec transfer and attaches no DataReceived
        /// handler, so DataReceivedHandler never reads data arriving on this port.
        /// </summary>
        public static int OpenCALDELIXComExec()
        {
            try
            {
                _SerialPort_Exec = new SerialPort()
                {
                    BaudRate = 9600,
                    Parity = Parity.None,
                    StopBits = StopBits.Two,
                    DataBits = 8,
		            PortName = "COM1"
                };
                _SerialPort_Exec.ReadTimeout = 2000;
                _SerialPort_Exec.WriteTimeout = 2000;
                _SerialPort_Exec.Open();
            }
            catch (Exception exc)
            {
                _Error = exc.Message;
                LogCALDELIX("ERROR (OpenCALDELIXComExec) = " + _Error);
                return 1;
            }
            LogCALDELIX("!!! Exec Com Port opened successfully.");
            return 0;
        }

        /// <summary>
        /// Returns 2 when the main port is closed, 3 when the .noc file is missing, 1 on any
        /// exception (including a port never opened, where _SerialPort is null) and 0 after all
        /// bytes are written.
        /// </summary>
        public static int SendProgFile(IntPtr filePathPtr)
        {
            try
            {
                if (!_SerialPort.IsOpen)
                {
                    LogCALDELIX("ERROR (SendProgFile) = Serial Port not open");
                    return 2;
                }
                // The wait window starts only when the executable exists in the working directory,
                // and each exit path below checks for it again before killing it.
                if (File.Exists("LoadingProgramWin.exe"))
                {
                    waitWindow.StartInfo.FileName = "LoadingProgramWin.exe";
                    waitWindow.StartInfo.UseShellExecute = false;
                    waitWindow.StartInfo.RedirectStandardOutput = true;
                    waitWindow.StartInfo.RedirectStandardError = true;
                    waitWindow.Start();
                }
                GetLineOffset();
                LogCALDELIX("Write to CALDELIX: " + Marshal.PtrToStringAuto(filePathPtr));
                string filePath = Marshal.PtrToStringAuto(filePathPtr);
                // Every ".pun" in the path becomes ".noc", so "part.pun" reads "part.noc" and the
                // cleaned copy is later written to "part.txt".
                filePath = filePath.Replace(".pun", ".noc");
                if (!File.Exists(filePath))
                {
                    LogCALDELIX("ERROR (SendProgFile) = File not found: " + filePath);
                    if (File.Exists("LoadingProgramWin.exe"))
                    {
                        waitWindow.Kill();
                    }
                    return 3;
                }
                _CurrentProgram = File.ReadAllLines(filePath).ToList();
                // Removing an entry shifts the next line into index i, so i is stepped back to
                // examine it; for example, ["G0 X1", "", "M30"] becomes ["G0X1", "M30"].
                for (int i = 0; i < _CurrentProgram.Count; i++)
                {
                    _CurrentProgram[i] = _CurrentProgram[i].Replace(" ", "");
                    if (_CurrentProgram[i] == "")
                    {
                        _CurrentProgram.RemoveAt(i);
                        i--;
                    }
                }


                // The echo count starts before the first byte goes out, so the lines the machine
                // echoes while the file is still being sent are counted.
                _CurrentLine = 0;
                // The raw file bytes go out unchanged in 8-byte chunks; the space-stripped list
                // only feeds _CurrentProgram and the .txt copy.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var reader = new BinaryReader(stream))
                {
                    byte[] buf = reader.ReadBytes(8);
                    while (buf.Length != 0)
                    {
                        _SerialPort.Write(buf, 0, buf.Length);
                        buf = reader.ReadBytes(8);
                    }
                }
                File.WriteAllLines(filePath.Replace(".noc",".txt"), _CurrentProgram);
            }
            catch (Exception exc)
            {
                _Error = exc.Message;
                LogCALDELIX("ERROR (SendProgFile) = " + _Error);
                if (File.Exists("LoadingProgramWin.exe"))
                {
                    waitWindow.Kill();
                }
                return 1;
            }
            LogCALDELIX("!!! File sent successfully");
            if (File.Exists("LoadingProgramWin.exe"))
            {
                waitWindow.Kill();
            }
            return 0;
        }
        /// <summary>
        /// Resends a program from a restart point. lineNum is corrected for "%" lines and leading
        /// blanks, then moved back to the nearest earlier line holding M00, M05 or M91, so
        /// transmission starts at that line. Return codes match SendProgFile.
        /// </summary>
        public static int SendProgramSegment(IntPtr filePathPtr, int lineNum)
        {
            if (File.Exists("LoadingProgramWin.exe"))
            {
                waitWindow.StartInfo.FileName = "LoadingProgramWin.exe";
                waitWindow.StartInfo.UseShellExecute = false;
                waitWindow.StartInfo.RedirectStandardOutput = true;
                waitWindow.StartInfo.RedirectStandardError = true;
                waitWindow.Start();
            }

            try
            {
                // _CurrentLine takes the requested number before any correction, so echo counting
                // resumes from it and the clamp on the stop line below compares against it.
                _CurrentLine = lineNum;
                LogCALDELIX("DNC Sent Line Number: " + lineNum.ToString());
                if (!_SerialPort.IsOpen)
                {
                    LogCALDELIX("ERROR (SendProgramSegment) = Serial Port not open");
                    if (File.Exists("LoadingProgramWin.exe"))
                    {
                        waitWindow.Kill();
                    }
                    return 2;
                }
                GetLineOffset();
                LogCALDELIX("Write to CALDELIX: " + Marshal.PtrToStringAuto(filePathPtr));
                string filePath = Marshal.PtrToStringAuto(filePathPtr);
                filePath = filePath.Replace(".pun", ".noc");
                if (!File.Exists(filePath))
                {
                    LogCALDELIX("ERROR (SendProgramSegment) = File not found: " + filePath);
                    if (File.Exists("LoadingProgramWin.exe"))
                    {
                        waitWindow.Kill();
                    }
                    return 3;
                }

                // A negative request is searched from index 0, but _CurrentLine keeps the negative
                // value until DataReceivedHandler clamps it.
                if (lineNum < 0)
                {
                    lineNum = 0;
                }

                List<string> allLines = new List<string>(File.ReadAllLines(filePath));
                int leadingBlanks = 0;
                bool foundProgram = false;
                // Same cleanup as SendProgFile. Blank lines before the first non-blank line are
                // counted as leading blanks, and each "%" line lowers lineNum by one.
                for (int j = 0; j < allLines.Count; j++)
                {
                    allLines[j] = allLines[j].Replace(" ", "");
                    if (allLines[j] == "")
                    {
                        if (foundProgram == false)
                        {
                            leadingBlanks++;
                        }
                        allLines.RemoveAt(j);
                        j--;
                    }
                    else if (allLines[j] == "%")
                    {
                        foundProgram = true;
                        lineNum--;
                    }
                    else
                    {
                        foundProgram = true;
                    }

                }

                // Leading blanks beyond the first shift the index down: with three leading blanks,
                // lineNum drops by 2.
                if (leadingBlanks > 0)
                {
                    lineNum -= (leadingBlanks - 1);
                }

                LogCALDELIX("leadingBlanks: " + leadingBlanks.ToString());

                LogCALDELIX("allLines.Count = " + allLines.Count.ToString());

                // A file holding nothing but blanks leaves the list empty, so this index throws
                // and the method returns 1.
                if(allLines[0] == "%")
                {
                    LogCALDELIX("Program starts with %");
                }

                LogCALDELIX("_LineNumberOffset: " + _LineNumberOffset.ToString());

                _CurrentProgram = allLines;

                // Trace: the cleaned lines ["%", "N1", "N2M00", "N3", "N4"] with lineNum 4 give 3
                // after the "%" step. The search passes "N3" at index 3, stops at "N2M00" at index
                // 2 and sets lineNum to 1, so the removal below drops two lines and sending starts
                // at "N2M00". A start index past the list's end throws and returns 1.
                for (int m00 = lineNum; m00 >= 0; m00--)
                {
                    if ( allLines[m00].Contains("M00") || allLines[m00].Contains("M05") ||  allLines[m00].Contains("M91"))
                    {
                        // Walks back through consecutive stop lines so the segment starts at the
                        // first line of the run.
                        while (m00 > 0 && (allLines[m00 - 1].Contains("M00") || allLines[m00 - 1].Contains("M05") || allLines[m00 - 1].Contains("M91")))
                        {
                            m00--;
                        }
                        lineNum = m00-1;
                        LogCALDELIX("M00LineNum: " + (m00 + 1).ToString());
                        // The stop line may not lie beyond the requested line: if m00 exceeds
                        // _CurrentLine, the start becomes index _CurrentLine instead.
                        if (lineNum+1 > _CurrentLine)
                        {
                            lineNum = _CurrentLine-1;
                            LogCALDELIX("M00LineNum < _CurrentLine : CurrentLine used instead of M00Line.");
                            LogCALDELIX("M00LineNum Changed to: " + (lineNum + 1).ToString());
                        }
                        break;
                    }
                }
                // With lineNum 0 or below nothing is removed, so index 0 is sent as well; at
                // lineNum 1, two lines are dropped.
                if (lineNum > 0)
                {
                    allLines.RemoveRange(0, lineNum+1);
                }

                LogCALDELIX("_CurrentLine: " + _CurrentLine.ToString());

                // Lines are joined with "\n" and no trailing newline, converted to ASCII bytes and
                // sent 8 at a time, as in SendProgFile.
                using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(string.Join("\n", allLines.ToArray()))))
                using (var reader = new BinaryReader(stream))
                {
                    byte[] buf = reader.ReadBytes(8);
                    while (buf.Length != 0)
                    {
                        _SerialPort.Write(buf, 0, buf.Length);
                        buf = reader.ReadBytes(8);
                    }
                }
            }
            catch (Exception exc)
            {
                _Error = exc.Message;
                LogCALDELIX("ERROR (SendProgramSegment) = " + _Error);

                if (File.Exists("LoadingProgramWin.exe"))
                {
                    waitWindow.Kill();
                }
                return 1;
            }
            LogCALDELIX("!!! File segment sent successfully");

            if (File.Exists("LoadingProgramWin.exe"))
            {
                waitWindow.Kill();
            }
            return 0;
        }

        /// <summary>
        /// Writes an exec file over the exec port, so OpenCALDELIXComExec must succeed first;
        /// returns 2 for a missing file, 1 on an exception and 0 once the write finishes.
        /// </summary>
        public static int SendEXEC(string filePath)
        {
            try
            {
                LogCALDELIX("Write to CALDELIX: " + filePath);
                if (!File.Exists(filePath))
                {
                    LogCALDELIX("ERROR (SendEXEC) = File not found: " + filePath);

                    return 2;
                }

                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var reader = new BinaryReader(stream))
                {
                    _ProgSend = true;
                    byte[] buf = reader.ReadBytes(8);
                    _ExecSize = (int)stream.Length;
                    _ExecCurrent = 0;
                    while (buf.Length != 0)
                    {
                            _SerialPort_Exec.Write(buf, 0, buf.Length);
                            buf = reader.ReadBytes(8);
                            _ExecCurrent = _ExecCurrent + 8;
                            // The count advances in steps of 8: for a 20-byte file the percentage
                            // reads 40 after the first chunk and 80 after the second.
                            _ExecPercent = (_ExecCurrent * 100) / (int)stream.Length;
                    }
                    // Progress is reset once the write finishes. Progress after that comes from
                    // the echo counting in DataReceivedHandler, which _ExecSent turns on when
                    // there are bytes to count.
                    _ProgSend = false;
                    _ExecPercent = 0;
                    _ExecCurrent = 0;
                    _ExecSent = _ExecSize > 0;
                }
            }
            catch (Exception exc)
            {
                _ProgSend = false;
                _Error = exc.Message;
                LogCALDELIX("ERROR (SendEXEC) = " + _Error);
                return 1;
            }
            LogCALDELIX("!!! Exec Size : " + _ExecSize.ToString());

            LogCALDELIX("!!! Exec sent successfully");

            return 0;
        }

        /// <summary>
        /// Runs on the main port's event thread and handles each chunk in one way: exec progress
        /// counting while _ExecSent is set, a reset on a start/end character, line completion on a
        /// trailing line break, or otherwise appending to _LastLine.
        /// </summary>
        private static void DataReceivedHandler(
                                            object sender,
                                            SerialDataReceivedEventArgs e)
        {
            if (_ProgSend)
            {
                return;
            }

            string indata = ((SerialPort)sender).ReadExisting();

            try
            {
                if (_ExecSent)
                {
                    // Example: with _ExecSize 200, a 50-character chunk adds 25 points; when the
                    // count reaches 200, the flag clears and the percentage is pinned at 100.
                    _ExecCurrent = _ExecCurrent + indata.Length;
                    // _ExecSent is only set by SendEXEC, and only for a file of one byte or more,
                    // so this division never sees a size of 0.
                    _ExecPercent = (_ExecCurrent * 100) / _ExecSize;
                    if (_ExecPercent >= 100)
                    {
                        if (_ExecCurrent >= _ExecSize)
                        {
                            _ExecSent = false;
                            _ExecPercent = 100;
                            LogCALDELIX("!!! Exec Loaded to Control successfully");

                        }
                        else
                        {
                            _ExecPercent = 99;
                        }
                    }

                    return;
                }

                // A chunk ending in either start/end character discards any partial line, so text
                // buffered before it is not counted.
                if (indata.EndsWith("%") ||
                    indata.EndsWith("ÿ"))
                {
                    LogCALDELIX("_LastLine: START/END Char - " + indata);
                    _LastLine = null;
                    return;
                }

                if (indata.EndsWith("\r") ||
                    indata.EndsWith("\n") ||
                    indata.EndsWith(Environment.NewLine))
                {
                    // Only the chunk's ending is checked, so a chunk carrying several complete
                    // lines is stored in ReturnedStrings and counted as one line.
                    _LastLine = _LastLine + indata;
                    _LastLine = _LastLine.Replace(" ", "");
                    if (_LastLine == "\n" ||
                        _LastLine == "\r\n" ||
                        _LastLine == "" ||
                        _LastLine == "\r")
                    {
                        LogCALDELIX("_LastLine:    WAS BLANK");
                        _LastLine = null;
                        return;
                    }
                    else
                    {
                        ReturnedStrings.Add(_LastLine);
                    }
                    LogCALDELIX("_LastLine:    " + _LastLine.TrimEnd('\r').TrimEnd('\n'));
                    _CurrentLine = _CurrentLine + 1;

                    // Counting from a negative start set by SendProgramSegment: -5 becomes -4 here
                    // and is clamped to 0.
                    if (_CurrentLine < 0)
                    {
                        _CurrentLine = 0;
                    }

                    LogCALDELIX("_CurrentLine: " + _CurrentLine.ToString());
                    _LastLine = null;
                    return;
                }

                // A chunk without a line break is kept until a later chunk completes the line.
                _LastLine = _LastLine + indata;
                try
                {
                    int remainder;
                    // A forced collection runs on partial chunks whenever the line count is a
                    // multiple of 100, including 0.
                    Math.DivRem(_CurrentLine, 100, out remainder);

                    if (remainder == 0)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
                catch (Exception)
                {
                }

            }
            catch (Exception exc)
            {
                _Error = exc.Message;
                LogCALDELIX("ERROR (DataReceivedHandler) = " + _Error);
                // The error is only logged: a throw on the serial port's event thread would end
                // the host process.
                return;
            }
        }

        /// <summary>
        /// Returns the value last written by SendEXEC or by the event thread; no lock is taken.
        /// </summary>
        public static int GetExecPerc()
        {
            return _ExecPercent;
        }

        /// <summary>
        /// Copies the partial line currently buffered into unmanaged memory that the caller owns
        /// and must free with Marshal.FreeHGlobal; when no partial line is buffered, _LastLine is
        /// null and IntPtr.Zero is returned.
        /// </summary>
        public static IntPtr GetStringPtr()
        {
            return Marshal.StringToHGlobalAuto(_LastLine);
        }

        /// <summary>
        /// Echo count kept by DataReceivedHandler, offset by the start set in SendProgFile or
        /// SendProgramSegment.
        /// </summary>
        public static int GetLineNum()
        {
            return _CurrentLine;
        }

        /// <summary>
        /// Reads a UTF-16 string from the pointer, strips every "\r" and ensures one trailing "\n",
        /// so "G01X5\r\n" is sent as "G01X5\n". Returns 2 when the port is closed and 1 on an
        /// exception.
        /// </summary>
        public static int SendStringPtr(IntPtr stringToSend)
        {
            try
            {
                if (!_SerialPort.IsOpen)
                {
                    return 2;
                }
                string s = Marshal.PtrToStringUni(stringToSend).Replace("\r", "");
                if(!s.EndsWith("\n"))
                {
                    s += "\n";
                }
                LogCALDELIX("Write to CALDELIX: " + s);
                // ASCII encoding gives one byte per character, so s.Length equals the byte count;
                // characters outside ASCII go out as '?'.
                _SerialPort.Write(Encoding.ASCII.GetBytes(s), 0, s.Length);
            }
            catch (Exception exc)
            {
                _Error = exc.Message;
                LogCALDELIX("ERROR (SendStringPtr) = " + _Error);
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Checks for null before the port, then sends the text unchanged using the port's
        /// Encoding, with no line ending added.
        /// </summary>
        public static int SendString(string stringToSend)
        {
            if (stringToSend == null)
            {
                _Error = "SendString() Param is null.";
                LogCALDELIX("ERROR = SendString() Param is null.");
                return 1;
            }

            try
            {
                if (!_SerialPort.IsOpen)
                {
                    return 2;
                }
                LogCALDELIX("Write to CALDELIX: " + stringToSend);
                _SerialPort.Write(stringToSend);
            }
            catch (Exception exc)
            {
                _Error = exc.Message;
                LogCALDELIX("ERROR (SendString) = " + _Error);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// When the port is already closed, nothing is written and the state is still reset. A
        /// disposed port cannot be reopened, so OpenCALDELIXCom must run again before further
        /// sends.
        /// </summary>
        public static int CloseSP()
        {

            try
            {
                if (_SerialPort.IsOpen)
                {
                    // "-E" is written before closing so the receiver gets it as the last data. The
                    // port is closed even when the write fails; the state reset below only runs
                    // when nothing throws.
                    try
                    {
                        _SerialPort.Write("-E");
                    }
                    finally
                    {
                        _SerialPort.Close();
                        _SerialPort.Dispose();
                    }
                }
            }
            catch (Exception exc)
            {
                _Error = exc.Message;
                LogCALDELIX("ERROR (CloseSP) = " + _Error);
                return 1;
            }
            LogCALDELIX("!!! Com Port Closed Successfully");
            _LastLine = null;
            _Error = "";
            _ExecPercent = 0;
            _CurrentLine = 0;
            _LineNumberOffset = 0;
            _CurrentProgram = null;
            return 0;
        }
        /// <summary>
        /// Resets no counters, so exec progress values stay as they were.
        /// </summary>
        public static int CloseSPExec()
        {

            try
            {
                if (_SerialPort_Exec.IsOpen)
                {
                    _SerialPort_Exec.Close();
                    _SerialPort_Exec.Dispose();
                }
            }
            catch (Exception exc)
            {
                _Error = exc.Message;
                LogCALDELIX("ERROR (CloseSPExec) = " + _Error);
                return 1;
            }
            LogCALDELIX("!!! Exec Com Port Closed Successfully");
            return 0;
        }
        #endregion

        /// <summary>
        /// Appends a timestamped entry to a fixed log file; WriteLine plus Environment.NewLine
        /// leaves a blank line after each entry. Any failure, such as a missing directory, is
        /// swallowed, so logging never throws into a caller, including the serial event thread.
        /// </summary>
        private static void LogCALDELIX(string str)
        {
            try
            {

                string filePath = @"C:\Program Files (x86)\Dnc\Logs";
                str = DateTime.Now.ToString("MM-dd-yyyy_HH-mm-ss") + " : " + str;

                using (StreamWriter stream = File.AppendText(filePath + @"\CALDELIX_Log.log"))
                {
                    stream.WriteLine(str + Environment.NewLine);
                }

                FileInfo logFileInfo = new FileInfo(filePath + @"\CALDELIX_Log.log");
                // The size is checked after the write, so the file grows just past 50000 bytes
                // before it is rotated.
                if (logFileInfo.Length > 50000)
                {
                    RotateLogfiles(filePath + @"\CALDELIX_Log.log");
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Any IO error ends the rotation silently.
        /// </summary>
        private static void RotateLogfiles(string logFile)
        {
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(logFile);
                string fileEXT = Path.GetExtension(logFile);
                string fileDIR = Path.GetDirectoryName(logFile);
                string sourceFile, destFile;
                // Shifts CALDELIX_Log9 to CALDELIX_Log10 down to CALDELIX_Log1 to CALDELIX_Log2, going from highest to
                // lowest so no file is overwritten. Only index 10 is deleted first, which keeps at
                // most ten old logs.
                for (int fileIndex = 9; fileIndex >= 1; fileIndex--)
                {
                    sourceFile = string.Format(@"{0}\{1}{2}{3}", fileDIR, fileName, fileIndex.ToString(), fileEXT);
                    destFile = string.Format(@"{0}\{1}{2}{3}", fileDIR, fileName, (fileIndex + 1).ToString(), fileEXT);
                    if (File.Exists(sourceFile))
                    {
                        if (fileIndex == 9)
                        {
                            if (File.Exists(destFile))
                            {
                                File.Delete(destFile);
                            }
                        }
                        File.Move(sourceFile, destFile);
                    }
                }

                // The current log becomes "CALDELIX_Log1.log", and an empty file replaces it, so
                // the next LogCALDELIX call appends to a fresh file.
                File.Move(logFile, string.Format(@"{0}\{1}1{2}", fileDIR, fileName, fileEXT));
                File.Create(logFile).Close();
            }
            catch (Exception)
            {
                return;
            }
        }
    }
}
