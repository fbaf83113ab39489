/*
 * Checks that Main opens Form1, that choosing a file in the firmware dialog names it by its
 * extension and reports its size, and that uploading with no device found shows a message and
 * changes nothing. Select and Firmware also serve the device tests.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DragonLinkFirmwareUpdate.Tests
{
    public class StartAndFirmwareTests
    {
        [Fact]
        public void MainOpensForm1WithItsTitle()
        {
            string title = null;
            // With no owner, whichever window is shown first is read. Closing it lets the call to
            // Main return.
            var closer = Forms.Answer(null, shown => { title = shown is Form1 ? shown.Text : "not Form1"; shown.Close(); });
            Forms.Call(typeof(Form1).Assembly.GetType("DragonLinkFirmwareUpdate.Program"), "Main");
            closer.Dispose();
            using (var form = Forms.NewForm())
                Assert.Equal(form.Text, title);
        }

        [Fact]
        public void SelectedFirmwareIsNamedByItsExtensionAndLoaded()
        {
            using (var form = Forms.NewForm())
            {
                form.Show();
                var output = Forms.Get<RichTextBox>(form, "SerialOutBox");
                var kind = Forms.Get<Label>(form, "lblFirmwareVersion");

                Select(form, Firmware(".V3Tx", 48));
                Assert.Equal("V3Tx firmware selected", kind.Text);
                Assert.EndsWith("Size: 48 bytes\n\n", output.Text);

                // A second selection replaces the first: the label follows the new extension and
                // the output ends with the new size.
                Select(form, Firmware(".MicroRx", 1024));
                Assert.Equal("MicroRx firmware selected", kind.Text);
                Assert.EndsWith("Size: 1024 bytes\n\n", output.Text);
            }
        }

        [Fact]
        public void UploadWithNoDeviceSaysSoAndSendsNothing()
        {
            using (var form = Forms.NewForm())
            {
                form.Show();
                Select(form, Firmware(".MicroRx", 32));
                var output = Forms.Get<RichTextBox>(form, "SerialOutBox");
                var before = output.Text;
                string message = null;
                // No scan ran, so the upload has no device; the output must stay as it was and the
                // port closed.
                Forms.AnswerMessage(form, text => message = text);

                Forms.Raise(form, "uploadFirmwareBtn_Click");

                Assert.StartsWith("Please make sure hardware is connected", message);
                Assert.Equal(before, output.Text);
                Assert.False(Forms.Get<System.IO.Ports.SerialPort>(form, "serialPort1").IsOpen);
            }
        }

        /// <summary>Answers the firmware dialog with <paramref name="file"/>, as a user types it and presses Open.</summary>
        internal static void Select(Form1 form, string file)
        {
            // The dialog is modal, so the timer must be set before the handler is raised. The
            // editable combo box is the dialog's file name box.
            Forms.Answer(form, dialog =>
            {
                Forms.Find<ComboBox>(dialog, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                Forms.Find<Button>(dialog, b => b.Text == "Open").PerformClick();
            });
            Forms.Raise(form, "btnFindFirmware_Click");
        }

        internal static string Firmware(string extension, int size)
        {
            var file = Path.Combine(Path.GetTempPath(), "firmware-" + size + extension);
            var bytes = new byte[size];
            // Seeding with the size makes equal sizes give equal bytes. For example,
            // Firmware(".MicroRx", 32) rewrites firmware-32.MicroRx with the same content each
            // run.
            new System.Random(size).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }
    }
}
