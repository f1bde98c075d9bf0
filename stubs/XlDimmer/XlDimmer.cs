// Stand-in for the XL panel's EL dimmer on a serial port (there is no hardware here): a
// pseudo-terminal whose far end answers the dimmer's commands, linked under a name such as COM9
// in the working directory, which .NET's SerialPort on Linux opens as a path.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace XlDimmer
{
    /// <summary>
    /// Answers "AX1\r" (search) with "AX1", and "AVA" plus four digits plus CR (set) or "AVA\r"
    /// (ask) with "AVA" plus its level in four digits, each answer ending in LF.
    /// </summary>
    public sealed class SimulatedDimmer : IDisposable
    {
        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);

        [DllImport("libc.so.6")]
        private static extern IntPtr ttyname(int fd);

        [DllImport("libc.so.6")]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc.so.6")]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc.so.6")]
        private static extern int close(int fd);

        private readonly int master;
        private readonly int slave;

        private readonly string portName;

        /// <summary>The level last set, 0..1000.</summary>
        public int Level { get; private set; }

        public SimulatedDimmer(string portName)
        {
            if (openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new IOException("openpty failed: " + Marshal.GetLastWin32Error());
            this.portName = portName;
            File.Delete(portName);
            File.CreateSymbolicLink(portName, Marshal.PtrToStringAnsi(ttyname(slave)));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            var buffer = new byte[64];
            var line = new StringBuilder();
            nint count;
            while ((count = read(master, buffer, buffer.Length)) > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != '\r')
                    {
                        line.Append((char)buffer[i]);
                        continue;
                    }
                    string answer = Answer(line.ToString());
                    line.Clear();
                    if (answer != null)
                    {
                        var bytes = Encoding.ASCII.GetBytes(answer + "\n");
                        write(master, bytes, bytes.Length);
                    }
                }
            }
        }

        private string Answer(string cmd)
        {
            if (cmd == "AX1")
                return "AX1";
            if (!cmd.StartsWith("AVA"))
                return null;
            if (cmd.Length == 7 && int.TryParse(cmd.Substring(3), NumberStyles.None, null, out int level) && level <= 1000)
                Level = level;
            else if (cmd.Length != 3)
                return null;
            return "AVA" + Level.ToString("0000");
        }

        public void Dispose()
        {
            File.Delete(portName);
            close(slave);
            close(master);
        }
    }//class
}//namespace
