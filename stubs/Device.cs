// Stand-in for the radio hardware, which this machine lacks: plays the device on a pseudo-terminal
// linked where a serial port would be, answers the updater's protocol and keeps the firmware it gets.
// Not the device's own code. Run with mono: Device.exe LINK ID FILE [app]; it ends when its standard
// input closes, and then removes LINK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>A pseudo-terminal whose slave side is linked at a path, as a serial port is.</summary>
    public sealed class Pty : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        readonly int master, slave;
        readonly string link;
        readonly byte[] buffer = new byte[256];
        int start, end;

        public Pty(string link)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            string name = Marshal.PtrToStringAnsi(ptsname(master));
            // Held open, so that the program can close the port and open it again.
            slave = open(name, O_RDWR | O_NOCTTY);
            if (symlink(name, link) != 0)
                throw new IOException("cannot link " + link + ": errno " + Marshal.GetLastWin32Error());
            this.link = link;
        }

        /// <summary>The next <paramref name="count"/> bytes the program writes, waiting for them.</summary>
        public byte[] Read(int count)
        {
            var bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                while (start == end)
                {
                    int got = (int)read(master, buffer, (IntPtr)buffer.Length);
                    if (got <= 0) throw new EndOfStreamException("pseudo-terminal closed");
                    start = 0;
                    end = got;
                }
                bytes[i] = buffer[start++];
            }
            return bytes;
        }

        public void Write(params byte[] bytes) => write(master, bytes, (IntPtr)bytes.Length);

        public void Dispose()
        {
            File.Delete(link);
            close(slave);
            close(master);
        }
    }

    public static class Device
    {
        const byte Shake = 0x90, Ack = 0x91, Size = 0x10, SizeError = 0x14;
        const byte Block = 0x12, BlockOk = 0x21, BlockError = 0x22, Reboot = 0x82;
        static readonly byte[] Commands = { Shake, Size, Block, Reboot };

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Device.exe LINK ID FILE [app]");
                return 2;
            }
            byte id = byte.Parse(args[1]);
            bool application = args.Length > 3 && args[3] == "app";
            using (var pty = new Pty(args[0]))
            {
                Console.WriteLine("device " + id + " at " + args[0] + (application ? ", application running" : ", in its bootloader"));
                new Thread(() => Serve(pty, id, application, args[2])) { IsBackground = true }.Start();
                Console.In.ReadToEnd();
            }
            return 0;
        }

        /// <summary>
        /// A frame is a command byte, its complement, then the payload. In application mode only the
        /// line "$BOOT" counts: it answers "BOOT" and restarts into the bootloader.
        /// </summary>
        static void Serve(Pty pty, byte id, bool application, string file)
        {
            var line = new StringBuilder();
            var firmware = new List<byte>();
            int size = 0, previous = -1;
            Action<byte> reply = command => pty.Write(command, (byte)~command);
            while (true)
            {
                byte b;
                try { b = pty.Read(1)[0]; }
                catch (EndOfStreamException) { return; }
                if (application)
                {
                    if (b != '\n') { line.Append((char)b); continue; }
                    if (line.ToString().TrimEnd('\r').EndsWith("$BOOT"))
                    {
                        pty.Write(Encoding.ASCII.GetBytes("BOOT"));
                        application = false;
                    }
                    line.Clear();
                    continue;
                }
                byte command = (byte)previous;
                if (previous < 0 || b != (byte)~command || !Commands.Contains(command))
                {
                    previous = b;
                    continue;
                }
                previous = -1;
                switch (command)
                {
                    case Shake:
                        pty.Write(Shake, 0x6F, id);
                        break;
                    case Size:
                        byte[] s = pty.Read(5);
                        if ((s[0] ^ s[1] ^ s[2] ^ s[3]) != s[4]) { reply(SizeError); break; }
                        size = BitConverter.ToInt32(s, 0);
                        firmware.Clear();
                        reply(Ack);
                        break;
                    case Block:
                        byte[] d = pty.Read(17);
                        byte check = 0xFF;
                        for (int i = 0; i < 16; i++) check ^= d[i];
                        if (check != d[16]) { reply(BlockError); break; }
                        firmware.AddRange(d.Take(16));
                        reply(BlockOk);
                        break;
                    case Reboot:
                        File.WriteAllBytes(file, firmware.Take(size).ToArray());
                        reply(Ack);
                        break;
                }
            }
        }
    }
}
