// Stand-in for the servo motor test rig, which these machines lack. It opens a pseudo-terminal
// pair; PortName, the slave end, is opened by SerialPortCom like any serial port. Each command
// frame read on the master end (03, address, count, data, func, checksum, 03) is printed in hex.
// Where its checksum holds it is answered: 03, address, reply length, func, the reply text,
// checksum, 03. A frame whose checksum does not hold gets no answer.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace stubs
{
    public class SerialDevice : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        private readonly int master;
        private readonly int slave;
        private readonly byte[] reply;

        public string PortName { get; }

        public SerialDevice(string reply)
        {
            this.reply = Encoding.UTF8.GetBytes(reply);
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new InvalidOperationException("No pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(master));
            // The slave end stays open here, so that the library's closing the port does not hang it up.
            slave = open(PortName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            Console.WriteLine(new SerialDevice(args[0]).PortName);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            // With no slave left open, reading the master fails and Serve ends.
            close(slave);
        }

        private void Serve()
        {
            byte[] frame = new byte[261];
            while (ReadFully(frame, 0, 3) && ReadFully(frame, 3, frame[2] + 3))
            {
                int length = frame[2] + 6;
                Console.WriteLine(string.Join(" ", frame.Take(length).Select(b => b.ToString("X2"))));
                if (Xor(frame, 1, length - 3) == frame[length - 2])
                {
                    byte[] answer = new byte[] { 3, frame[1], (byte)reply.Length, frame[length - 3] }.Concat(reply).ToArray();
                    answer = answer.Append(Xor(answer, 1, answer.Length - 1)).Append((byte)3).ToArray();
                    write(master, answer, answer.Length);
                }
            }
            close(master);
        }

        private bool ReadFully(byte[] buffer, int offset, int count)
        {
            for (int done = 0; done < count; )
            {
                nint got = read(master, ref buffer[offset + done], count - done);
                if (got <= 0)
                {
                    return false;
                }
                done += (int)got;
            }
            return true;
        }

        private static byte Xor(byte[] bytes, int offset, int count)
        {
            return bytes.Skip(offset).Take(count).Aggregate((byte)0, (sum, b) => (byte)(sum ^ b));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc")]
        private static extern nint read(int fd, ref byte buffer, nint count);

        [DllImport("libc")]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int action, byte[] termios);
    }
}
