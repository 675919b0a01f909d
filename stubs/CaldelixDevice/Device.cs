// Stand-in for the CALDELIX controller on COM1, not the real device. It opens a pseudo-terminal,
// links its slave as COM1 in the working directory and echoes back what the PC writes, a line at
// a time, as the controller reads back the blocks it takes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CaldelixDevice
{
    public class Device
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, TCIFLUSH = 0, B38400 = 15;
        private const uint IN_CLOSE_WRITE = 8;
        // Pause after each echoed line, so the PC reads each line as a chunk of its own, and the
        // wait before bytes with no newline are echoed.
        private const int LinePause = 50, PartialWait = 200;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short REvents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buf, nint len);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, nuint count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcflush(int fd, int queue);
        [DllImport("libc", SetLastError = true)] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int cfsetspeed(byte[] termios, uint speed);
        [DllImport("libc", SetLastError = true)] private static extern int inotify_init();
        [DllImport("libc", SetLastError = true)] private static extern int inotify_add_watch(int fd, string path, uint mask);

        private readonly int _Master;
        private readonly int _Slave;
        private readonly string _SlavePath;
        private readonly MemoryStream _Received = new MemoryStream();
        private readonly object _ClientLock = new object();

        private Device(int master, string slavePath)
        {
            _Master = master;
            _SlavePath = slavePath;
            // The stand-in keeps the slave open itself, so the pair outlives each client's close.
            _Slave = open(slavePath, O_RDWR | O_NOCTTY);
        }

        public static void Main()
        {
            Start();
            Thread.Sleep(Timeout.Infinite);
        }

        // Returns once COM1 links to the pseudo-terminal and the echo runs.
        public static Device Start()
        {
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            byte[] name = new byte[128];
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0 || ptsname_r(master, name, name.Length) != 0)
            {
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
            }
            string slavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            Device device = new Device(master, slavePath);
            // Raw from the start, so that no line discipline echoes the echo back to the stand-in.
            byte[] termios = new byte[64];
            tcgetattr(device._Slave, termios);
            cfmakeraw(termios);
            tcsetattr(device._Slave, TCSANOW, termios);
            int inotify = inotify_init();
            inotify_add_watch(inotify, slavePath, IN_CLOSE_WRITE);
            File.Delete("COM1");
            File.CreateSymbolicLink("COM1", slavePath);
            new Thread(() => device.WatchClients(inotify)) { IsBackground = true }.Start();
            new Thread(device.Echo) { IsBackground = true }.Start();
            Console.WriteLine("CALDELIX stand-in: COM1 -> " + slavePath);
            return device;
        }

        // Every byte the PC has written so far, one char a byte.
        public string Received
        {
            get
            {
                lock (_Received)
                {
                    return Encoding.Latin1.GetString(_Received.ToArray());
                }
            }
        }

        private void Echo()
        {
            byte[] buf = new byte[4096];
            List<byte> pending = new List<byte>();
            PollFd pollFd = new PollFd { Fd = _Master, Events = 1 };
            while (true)
            {
                if (poll(ref pollFd, 1, pending.Count > 0 ? PartialWait : -1) == 0)
                {
                    EchoBack(pending, pending.Count);
                    continue;
                }
                int n = (int)read(_Master, buf, buf.Length);
                if (n <= 0)
                {
                    continue;
                }
                lock (_Received)
                {
                    _Received.Write(buf, 0, n);
                }
                pending.AddRange(new ArraySegment<byte>(buf, 0, n));
                int newLine;
                while ((newLine = pending.IndexOf((byte)'\n')) >= 0)
                {
                    EchoBack(pending, newLine + 1);
                }
            }
        }

        // An echo that reaches COM1 while no client has it open is lost, as on a serial line; a pty
        // would keep it for the next client. The lock keeps a close from coming between the check
        // and the write unseen.
        private void EchoBack(List<byte> pending, int count)
        {
            byte[] line = pending.GetRange(0, count).ToArray();
            pending.RemoveRange(0, count);
            Console.WriteLine("CALDELIX got: " + Encoding.Latin1.GetString(line).TrimEnd('\n', '\r'));
            lock (_ClientLock)
            {
                if (ClientOpen())
                {
                    write(_Master, line, line.Length);
                }
            }
            Thread.Sleep(LinePause);
        }

        // Whether a process holds the slave open beside the stand-in's own descriptor.
        private bool ClientOpen()
        {
            int holders = 0;
            foreach (string process in Directory.EnumerateDirectories("/proc"))
            {
                // Numbered folders only: "self" and "thread-self" name the stand-in again.
                if (!int.TryParse(Path.GetFileName(process), out _))
                {
                    continue;
                }
                try
                {
                    foreach (string fd in Directory.EnumerateFileSystemEntries(process + "/fd"))
                    {
                        if (new FileInfo(fd).LinkTarget == _SlavePath)
                        {
                            holders++;
                        }
                    }
                }
                catch (Exception)
                {
                    // A process that has ended, or one of another user.
                }
            }
            return holders > 1;
        }

        // What the last client left unread is dropped at its close. A pty keeps 8 data bits and
        // no parity, and tcsetattr fails when none of the asked changes take, so a 7E2 open works
        // only while the speed still differs from 9600: each close puts the speed back to 38400.
        private void WatchClients(int inotify)
        {
            byte[] events = new byte[256];
            byte[] termios = new byte[64];
            while (read(inotify, events, events.Length) > 0)
            {
                lock (_ClientLock)
                {
                    if (!ClientOpen())
                    {
                        tcflush(_Slave, TCIFLUSH);
                    }
                }
                tcgetattr(_Slave, termios);
                cfsetspeed(termios, B38400);
                tcsetattr(_Slave, TCSANOW, termios);
            }
        }
    }
}
