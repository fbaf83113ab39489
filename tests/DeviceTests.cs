using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using Stubs;
using Xunit;

namespace DragonLinkFirmwareUpdate.Tests
{
    /// <summary>Finding hardware and uploading, with the device stand-in (stubs/Device.cs) on a pseudo-terminal.</summary>
    public class DeviceTests
    {
        [Theory]
        [InlineData(50, "MicroRx connected \n", "MicroRx ready for firmware")]
        [InlineData(65, "V3 TX connected \n", "V3 TX ready for firmware")]
        [InlineData(82, " OSD connected \n", "OSD ready for firmware")]
        [InlineData(83, " OSD connected \n", "OSD ready for firmware")]
        [InlineData(72, " V3 Slim basic connected \n", "V3 Slim TX ready for firmware")]
        [InlineData(73, " V3 Slim adv. connected \n", "V3 Slim TX ready for firmware")]
        [InlineData(93, " V3 12 ch RX connected \n", "Adv. RX ready for fimrware update")]
        [InlineData(55, " V3 MicroRx connected \n", "RX ready for fimrware update")]
        [InlineData(56, " V3 MicroRx connected \n", "RX ready for fimrware update")]
        public void ScanNamesTheDeviceFromItsId(int id, string line, string label)
        {
            using (var device = new StandIn(id))
            using (var form = Forms.NewForm())
            {
                Scan(form, device.Link);
                Assert.EndsWith(line, Forms.Get<RichTextBox>(form, "SerialOutBox").Text);
                Assert.Equal(label, Forms.Get<Label>(form, "lblRestarted").Text);
                Assert.True(Forms.Get<SerialPort>(form, "serialPort1").IsOpen);
            }
        }

        [Fact]
        public void ScanOfAnUnknownIdEndsInNothingFound()
        {
            // No row above uses 99, so the scan is given an id it does not name and must leave the
            // port closed.
            using (var device = new StandIn(99))
            using (var form = Forms.NewForm())
            {
                Scan(form, device.Link);
                Assert.EndsWith("\nNothing found", Forms.Get<RichTextBox>(form, "SerialOutBox").Text);
                Assert.False(Forms.Get<SerialPort>(form, "serialPort1").IsOpen);
            }
        }

        [Fact]
        public void DeviceInItsApplicationIsRestartedThenFound()
        {
            using (var device = new StandIn(50, "app"))
            using (var form = Forms.NewForm())
            {
                Scan(form, device.Link);
                Assert.Contains("Hardware restarted for firmware-update", Forms.Get<RichTextBox>(form, "SerialOutBox").Text);
                Scan(form, device.Link);
                Assert.Equal("MicroRx ready for firmware", Forms.Get<Label>(form, "lblRestarted").Text);
            }
        }

        [Theory]
        [InlineData(1024)]
        [InlineData(1000)] // its last block is not full
        public void UploadSendsTheFileToTheDeviceAndClosesThePort(int size)
        {
            using (var device = new StandIn(50))
            using (var form = Forms.NewForm())
            {
                form.Show();
                Scan(form, device.Link);
                var file = StartAndFirmwareTests.Firmware(".MicroRx", size);
                StartAndFirmwareTests.Select(form, file);

                Forms.Raise(form, "uploadFirmwareBtn_Click");

                Assert.EndsWith("Transfer accepted\n\nSuccessfull update\nReceiver restarted\n\n", Forms.Get<RichTextBox>(form, "SerialOutBox").Text);
                Assert.Equal($"Transfered: {size} / {size}", Forms.Get<Label>(form, "lblRestarted").Text);
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(device.Received));
                Assert.False(Forms.Get<SerialPort>(form, "serialPort1").IsOpen);
            }
        }

        /// <summary>
        /// The peer plays the protocol by hand: 2 bytes are a command and its complement, 7 the
        /// size frame, and 19 a block frame of 16 data bytes and a check byte. The shake reply
        /// arrives in two writes 100 ms apart. The first block is refused with 0x22 and then
        /// accepted with 0x21. The 32-byte file takes two blocks before the final 2-byte frame.
        /// </summary>
        [Fact]
        public void BlockAnsweredWithCrcErrorIsSentAgainAndAReplyInPiecesIsReadWhole()
        {
            var frames = new List<byte[]>();
            var (output, message) = UploadToPeer(peer =>
            {
                frames.Add(peer.Read(2)); peer.Write(0x90); Thread.Sleep(100); peer.Write(0x6F, 50);
                frames.Add(peer.Read(7)); peer.Write(0x91, 0x6E);
                frames.Add(peer.Read(19)); peer.Write(0x22, 0xDD);
                frames.Add(peer.Read(19)); peer.Write(0x21, 0xDE);
                frames.Add(peer.Read(19)); peer.Write(0x21, 0xDE);
                frames.Add(peer.Read(2)); peer.Write(0x91, 0x6E);
            });
            Assert.Null(message);
            // The refused block is sent again unchanged, and only then does the second block
            // follow.
            Assert.Equal(frames[2], frames[3]);
            Assert.NotEqual(frames[3], frames[4]);
            Assert.Contains("Crc error, resending...\n", output);
            Assert.EndsWith("Successfull update\nReceiver restarted\n\n", output);
        }

        [Fact]
        public void SilentDeviceEndsTheUploadWithAMessage()
        {
            // The peer takes the 2-byte first frame and never answers, so with the 1000 ms read
            // timeout the upload gets no reply and must end with a message.
            var (_, message) = UploadToPeer(peer => peer.Read(2));
            Assert.StartsWith("No answer from the hardware", message);
        }

        /// <summary>
        /// Uploads a 32-byte file to a test peer that answers as <paramref name="answer"/> does, waiting a second
        /// for each reply; gives the window's text and the message box's, and checks that the port is closed.
        /// </summary>
        static (string, string) UploadToPeer(Action<Pty> answer)
        {
            // Each call gets a fresh name, because symlink fails when the path already exists.
            var link = Path.Combine(Path.GetTempPath(), "peer-" + Guid.NewGuid().ToString("N"));
            string message = null;
            using (var peer = new Pty(link))
            using (var form = Forms.NewForm())
            {
                var answering = new Thread(() => answer(peer)) { IsBackground = true };
                form.Show();
                StartAndFirmwareTests.Select(form, StartAndFirmwareTests.Firmware(".MicroRx", 32));
                var port = Forms.Get<SerialPort>(form, "serialPort1");
                // The port is opened on the peer directly, with no scan, so the script starts at
                // the upload's first frame.
                port.PortName = link;
                port.ReadTimeout = 1000;
                port.Open();
                answering.Start();

                // The message box is modal, so a timer started before the handler answers it.
                // Disposing the timer stops it if no box appeared.
                using (Forms.AnswerMessage(form, text => message = text))
                    Forms.Raise(form, "uploadFirmwareBtn_Click");

                // A script still blocked in Read makes this fail after 5 seconds, so it checks
                // that the program sent every byte the script expects.
                Assert.True(answering.Join(5000));
                Assert.False(port.IsOpen);
                return (Forms.Get<RichTextBox>(form, "SerialOutBox").Text, message);
            }
        }

        /// <summary>Scans <paramref name="port"/> alone, tick by tick as timer1 runs it, until the scan stops.</summary>
        static void Scan(Form1 form, string port)
        {
            // Giving the one port with its count and index keeps the search to it. The loop stops
            // when autoSearchForCom leaves 1, or after 100 ticks, at least 2 seconds of sleep.
            Forms.Set(form, "ports", new[] { port });
            Forms.Set(form, "portNumbers", 1);
            Forms.Set(form, "portToCheck", 0);
            Forms.Set(form, "timeCountCheck", 10);
            Forms.Set(form, "autoSearchForCom", 1);
            for (int tick = 0; tick < 100 && Forms.Get<int>(form, "autoSearchForCom") == 1; tick++)
            {
                Forms.Raise(form, "timer1_Tick");
                Thread.Sleep(20);
            }
        }

        /// <summary>The device stand-in, run as the start command runs it, with its link in the temporary folder.</summary>
        sealed class StandIn : IDisposable
        {
            readonly Process process;
            public readonly string Link = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
            public string Received => Link + ".bin";

            public StandIn(int id, string mode = "")
            {
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device.exe");
                process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Link} {id} {Received} {mode}")
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                process.StandardOutput.ReadLine();
            }

            public void Dispose()
            {
                process.StandardInput.Close();
                process.WaitForExit(5000);
                File.Delete(Received);
            }
        }
    }
}
