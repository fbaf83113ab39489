using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using System.Windows.Forms;

namespace DragonLinkFirmwareUpdate
{
    public partial class Form1 : Form
    {
        private string[] ports;
        /// <summary>
        /// Replaced by the loaded file's bytes. Its Length is both the size announced to the device
        /// and the number of bytes uploaded.
        /// </summary>
        private byte[] firmwareStore = new byte[256000];
        private int newFirmwareToUpdate = 0;
        private int updateState = 0; //New variable to store different loops
        private int autoSearchForCom = 0;
        private byte[] serialArray = new byte[100];
        private int comPortFound = 0;
        private int firmwareFileLoaded = 0;
        private int timeCountCheck = 0;
        private int portToCheck = 0;
        private int portNumbers = 0;
        private int reconnect = 1;
        private int uploadNewFirmwareFlag = 0;
        private int firmwareSelected = 0;
        private int hardwareTypeDetected = 0; //0 Not connected, 1 MicroRx, 2 V3Tx, 3 OSD

        //New USB use
        private const byte USB_TRANSFER_SHAKE = 0x90; //used by TX first
        private const byte USB_TRANSFER_ACK  = 0x91;
        private const byte USB_TRANSFER_NACK = 0x92;
        /// <summary>
        /// Frames sent to the device begin with one of these commands, followed by its bitwise
        /// complement (e.g. 0x10 then 0xEF).
        /// </summary>
        private const byte USB_TRANSFER_FIRMWARE = 0x10;
        private const byte USB_TRANSFER_SIZE = 0x11;
        private const byte USB_TRANSFER_NEXT = 0x12;
        private const byte USB_TRANSFER_CMD_CRC_ERR = 0x14;
        private const byte USB_TRANSFER_UNKNOWN = 0xAE;
        private const byte USB_TRANSFER_REBOOT = 0x82;
        private const byte USB_FLASH_ERR = 0x7E;
        private const byte USB_CRC_OK = 0x21;
        private const byte USB_CRC_ERR = 0x22;


        

        /// <summary>
        /// Shared send and receive buffer. Outgoing frames are built here and replies are read back
        /// into it, so a reply overwrites the frame just sent.
        /// </summary>
        private byte[] byteArray = new byte[30];

        

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Zeroes the buffer before each read so that bytes from an earlier, longer frame cannot be
        /// taken as part of a shorter reply.
        /// </summary>
        private void bufferClear()
        {
          for (int i = 0; i < 30; i++){
              byteArray[i] = 0x00;
            }
        }

        /// <summary>
        /// Takes only bytes already buffered and never waits for more. The first 30 land in
        /// byteArray from index 0; the rest are drained so the next read starts with a new reply.
        /// </summary>
        private void readSerialString()
        {
            int index = 0;
            while (serialPort1.BytesToRead > 0)
            {
               
                if(index < 30)
                   {
                    byteArray[index++] = (byte) serialPort1.ReadByte();
                   }
                else{ //if buffer it full (30 bytes) no need to store that data, just toss it away
                    serialPort1.ReadByte();
                }
            }
        }

        /// <summary>
        /// Waits until a reply of <paramref name="length"/> bytes is buffered, as a reply can arrive
        /// in pieces. Once serialPort1.ReadTimeout has passed, the bytes buffered by then are the
        /// reply; with none, the hardware is not answering and a TimeoutException ends the upload.
        /// </summary>
        private void waitForReply(int length)
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (serialPort1.BytesToRead < length)
            {
                if (waited.ElapsedMilliseconds > serialPort1.ReadTimeout)
                {
                    if (serialPort1.BytesToRead > 0) { return; }
                    throw new TimeoutException();
                }
            }
        }

        /// <summary>
        /// A frame is valid when byte 1 is the bitwise complement of byte 0, e.g. 0x90 pairs with
        /// 0x6F. Only these two bytes are checked; the payload is not covered.
        /// </summary>
        private bool VerifyCrc()
        {
          if (byteArray[1] == (byte) (byteArray[0] ^ 0xFF))
            { return true; }
          else { return false; }
        }


        /// <summary>
        /// Starts a port scan at the first listed port and sends it the handshake; timer1_Tick
        /// reads replies and moves on to later ports. With no ports the indexing throws inside the
        /// try, and the timer then reaches the "Nothing found" branch because portToCheck is not
        /// below portNumbers.
        /// </summary>
        private void autoConnect()
        {
            ports = SerialPort.GetPortNames();
            portNumbers = 0;
            portToCheck = 0;

            foreach (string port in ports)
            {
                portNumbers++;
            }

            try
            {
                serialPort1.BaudRate = 115200;
                // Post-increment leaves portToCheck pointing at the next port for the timer.
                serialPort1.PortName = ports[portToCheck++]; //First port in order
                serialPort1.Open();

                byteArray[0] = USB_TRANSFER_SHAKE;
                byteArray[1] = 0x6F;
                serialPort1.Write(byteArray,0,2);

                // The handshake frame goes first, then a text line. Both are sent to every port
                // probed.
                serialPort1.WriteLine("$BOOT");
              }
              catch
              {
              }
                timeCountCheck = 0;
                // Hands the scan over to timer1_Tick, which reads replies only while this is 1.
                autoSearchForCom = 1;
              
        }

        /// <summary>
        /// Runs every 20 ms (timer1.Interval). It reads handshake replies while scanning, moves to
        /// the next port after a wait, and restarts the scan when the port is closed and reconnect
        /// is still 1.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
           

          if (autoSearchForCom == 1)
          {
            if (serialPort1.IsOpen)
            {
              
              bufferClear();
              readSerialString();
              //Check CRC
              if (VerifyCrc())
              {
                // Byte 2 of a valid handshake reply carries the hardware ID, and each branch maps
                // one ID to a device label. Clearing autoSearchForCom stops this handler from
                // reading the port, which leaves replies for the upload.
                if ((byteArray[0] == USB_TRANSFER_SHAKE) && (byteArray[2] == 50))
                {
                    
                      comPortFound = 1;
                      autoSearchForCom = 0;
                      SerialOutBox.Text = "MicroRx connected \n";
                      lblRestarted.Text = "MicroRx ready for firmware";
                      hardwareTypeDetected = 1;


                }
                else if ((byteArray[0] == USB_TRANSFER_SHAKE) && (byteArray[2] == 65))
                {

                    comPortFound = 1;
                    autoSearchForCom = 0;
                    SerialOutBox.Text = "V3 TX connected \n";
                    lblRestarted.Text = "V3 TX ready for firmware";
                    hardwareTypeDetected = 2;
                }
                else if ((byteArray[0] == USB_TRANSFER_SHAKE) && ((byteArray[2] == 82) || (byteArray[2] == 83)))
                {

                    comPortFound = 1;
                    autoSearchForCom = 0;
                    SerialOutBox.Text = "DragonLink OSD connected \n";
                    lblRestarted.Text = "OSD ready for firmware";
                    hardwareTypeDetected = 3;
                }
                else if ((byteArray[0] == USB_TRANSFER_SHAKE) && ((byteArray[2] == 72)))
                {

                    comPortFound = 1;
                    autoSearchForCom = 0;
                    SerialOutBox.Text = "DragonLink V3 Slim basic connected \n";
                    lblRestarted.Text = "V3 Slim TX ready for firmware";
                    hardwareTypeDetected = 3;
                }
                else if ((byteArray[0] == USB_TRANSFER_SHAKE) && ((byteArray[2] == 73)))
                {
                    comPortFound = 1;
                    autoSearchForCom = 0;
                    SerialOutBox.Text = "DragonLink V3 Slim adv. connected \n";
                    lblRestarted.Text = "V3 Slim TX ready for firmware";
                    hardwareTypeDetected = 3;
                }
                else if ((byteArray[0] == USB_TRANSFER_SHAKE) && ((byteArray[2] == 93)))
                {
                    comPortFound = 1;
                    autoSearchForCom = 0;
                    SerialOutBox.Text = "DragonLink V3 12 ch RX connected \n";
                    lblRestarted.Text = "Adv. RX ready for fimrware update";
                    hardwareTypeDetected = 3;
                }
                else if ((byteArray[0] == USB_TRANSFER_SHAKE) && ((byteArray[2] == 55)))
                {
                    comPortFound = 1;
                    autoSearchForCom = 0;
                    SerialOutBox.Text = "DragonLink V3 MicroRx connected \n";
                    lblRestarted.Text = "RX ready for fimrware update";
                    hardwareTypeDetected = 3;
                }
                else if ((byteArray[0] == USB_TRANSFER_SHAKE) && ((byteArray[2] == 56)))
                {
                    comPortFound = 1;
                    autoSearchForCom = 0;
                    SerialOutBox.Text = "DragonLink V3 MicroRx connected \n";
                    lblRestarted.Text = "RX ready for fimrware update";
                    hardwareTypeDetected = 3;
                }
              }
              else       //CRC not OK
              {
                // A reply that fails the complement check is compared with a fixed four-byte
                // pattern that marks a device restarted for update. The scan is not stopped here.
                if ((byteArray[0] == 66) && (byteArray[1] == 79) && (byteArray[2] == 79) && (byteArray[3] == 84))
                {
                    SerialOutBox.Text += "Hardware restarted for firmware-update";
                    lblRestarted.Text = "Hardware found, restarted to accept new firmware. Reconnecting...";
                }
              }
            }
          }

            //While searching, count up amounts of loops and try the next port,
            //when connection lost try to reconnect
            //This counter makes sure there is time between loops
            if ((autoSearchForCom == 1) && (comPortFound == 0) && (timeCountCheck++ >= 10))
            { 
                    // timeCountCheck++ above only runs while scanning with nothing found, because
                    // && stops at the first false term. The branch fires on the 11th such tick,
                    // about 220 ms per port.
                    timeCountCheck = 0;
                    // Once every listed port has been tried, the scan stops and the port is
                    // closed.
                    if (portToCheck < portNumbers) //Make sure not all ports are scanned
                    { 
                        //Try to conenct to next port
                        serialPort1.Close();
                        try
                        {
                            serialPort1.BaudRate = 115200;
                            serialPort1.PortName = ports[portToCheck++]; //Select next port in order
                            serialPort1.Open();
                            serialPort1.WriteTimeout = 250;
                            byteArray[0] = USB_TRANSFER_SHAKE;
                            byteArray[1] = 0x6F;
                            serialPort1.Write(byteArray, 0, 2);
                            serialPort1.WriteLine("$BOOT");

                        }
                        catch
                        { }
                        timeCountCheck = 0;
                        
                    }else //No hardware found
                    {
                        try
                        {
                          serialPort1.Close();
                          autoSearchForCom = 0; //stop trying thius loop, do it manualy
                          SerialOutBox.Text += "\nNothing found";
                        }
                        catch
                        { }  
                    }
            }else if ((!serialPort1.IsOpen) && (reconnect == 1)) //If connection is broken retry
            {
                // Runs whenever the scan branch above did not fire and the port is closed. With
                // reconnect at 1, a new scan starts once the count reaches 35, about 700 ms of 20
                // ms ticks.
                timeCountCheck++;
                if(timeCountCheck >= 35)
                {
                   SerialOutBox.Text = "Searching for DragonLink hardware... \n\n";
                   this.autoConnect();
                   timeCountCheck = 0;
                }

            }


        }

        private void ConBtn_Click(object sender, EventArgs e)
        {
            //Moved to auto connect
        }

        /// <summary>
        /// Runs the whole upload synchronously: handshake, size announcement, 16-byte blocks, then
        /// reboot. Each step sends a frame and blocks until its reply is buffered (waitForReply). In
        /// the first three steps any other valid reply resends the same frame, and a reply that
        /// fails VerifyCrc ends the upload.
        /// </summary>
        private void uploadFirmware()
        {
            int index = 0;
            bool ack = false;


            newFirmwareToUpdate = 1;
           

            //1. Flush whatever the hardware has sent so far
            while (serialPort1.BytesToRead > 0)
            {
               serialPort1.ReadByte();
            }

            // Repeats the handshake until byte 2 of a valid reply is a known hardware ID. A wrong
            // ID or an error reply sends it again.
            while (ack == false)//Acknowledge until connected 100% to wanted hardware
            {
                //Send shake to prove you are at the right address
                
                byteArray[0] = USB_TRANSFER_SHAKE;
                byteArray[1] = 0x6F; // SOME USED VALUE
                serialPort1.Write(byteArray, 0, 2);
                
                this.bufferClear();
                this.waitForReply(3); // 0x90, 0x6F and the hardware ID

                //Read data from hardware
                this.readSerialString();
                //Check CRC
                if (this.VerifyCrc())
                { //Continue if OK
                        switch (byteArray[0])
                        {
                            case USB_TRANSFER_SHAKE:
                                if (byteArray[2] == 50)
                                {
                                    SerialOutBox.Text += "MicroRx responding - correct ID\n";
                                    ack = true;
                                }
                                else if (byteArray[2] == 65)
                                {
                                    SerialOutBox.Text += "V3 TX responding - correct ID\n";
                                    ack = true;
                                }
                                else if ((byteArray[2] == 82) || (byteArray[2] == 83))    //83 reserved for OSD
                                {
                                    SerialOutBox.Text += "DragonLink OSD responding - correct ID\n";
                                    ack = true;
                                }
                                else if ((byteArray[2] == 72))
                                {
                                    SerialOutBox.Text += "DragonLink V3 Slim Basic - correct ID\n";
                                    ack = true;
                                }
                                else if ((byteArray[2] == 73))
                                {
                                    SerialOutBox.Text += "DragonLink V3 Slim Advanced - correct ID\n";
                                    ack = true;
                                }
                                else if ((byteArray[2] == 93))
                                {
                                    SerialOutBox.Text += "DragonLink V3 12 ch RX - correct ID\n";
                                    ack = true;
                                }
                                else if ((byteArray[2] == 55))
                                {
                                    SerialOutBox.Text += "DragonLink MicroRx - correct ID\n";
                                    ack = true;
                                }
                                else if ((byteArray[2] == 56))
                                {
                                    SerialOutBox.Text += "DragonLink MicroRx - correct ID\n";
                                    ack = true;
                                }
                                else
                                {
                                    SerialOutBox.Text += "Wrong hardware ID\n";
                                    
                                }
                                
                                break;

                            case USB_CRC_ERR:
                                SerialOutBox.Text += "Crc error...\n";
                                
                                break;

                            case  USB_TRANSFER_CMD_CRC_ERR:
                                SerialOutBox.Text += "transfer error...\n";
                                
                                break;

                            default:
                                SerialOutBox.Text += "unknown error...\n";
                                
                                break;
                        }
                }               
                else
                {
                    SerialOutBox.Text += "An error in CRC was detected, please restart the update\n";
                    MessageBox.Show("An error in CRC was detected,\nplease restart the update");
                    return;
                }
            }

            ack = false;
            UInt32 firmwareSize = (uint)firmwareStore.Length;
            while (ack == false)
            {
                // Size frame: the little-endian 32-bit length goes in bytes 2 to 5, with their XOR
                // in byte 6. For 256000 (0x0003E800) that is 00 E8 03 00 with check byte EB.
                byteArray[0] = USB_TRANSFER_FIRMWARE;   //Firmware
                byteArray[1] = 0xEF; //SOME USED VALUE
                byteArray[2] = (byte)(firmwareSize % 256);
                byteArray[3] = (byte)((firmwareSize >> 8) % 256);
                byteArray[4] = (byte)((firmwareSize >> 16) % 256);
                byteArray[5] = (byte)((firmwareSize >> 24) % 256);
                byteArray[6] = (byte)(byteArray[2] ^ byteArray[3] ^ byteArray[4] ^ byteArray[5]);

                SerialOutBox.Text += "Firmware update request sent\n";
                serialPort1.Write(byteArray, 0, 7);


                this.bufferClear();
                this.waitForReply(2);

                //Read hardware
                this.readSerialString();
                //Check CRC
                if (this.VerifyCrc())
                {
                    switch(byteArray[0])
                    {
                        // Only ACK ends this loop. NACK, CRC errors and anything else resend the
                        // size frame.
                        case USB_TRANSFER_ACK:
                           
                            ack = true;
                            SerialOutBox.Text += "Transfer accepted\n";
                            lblRestarted.Text = "Transfer accepted";
                            break;

                        case USB_TRANSFER_NACK:
                           SerialOutBox.Text += "Receiver refused update\n";
                            break;

                        case USB_CRC_ERR:
                            SerialOutBox.Text += "Crc error, resending\n";
                           
                            break;

                        case USB_TRANSFER_CMD_CRC_ERR:
                            SerialOutBox.Text += "Crc error, resending\n";
                           
                            break;

                        default:
                            SerialOutBox.Text += "Communication error...\n";
                            
                            break;
                    }

                    

                }
                else
                {
                    SerialOutBox.Text += "An error in CRC was detected, please restart the update\n";
                    MessageBox.Show("An error in CRC was detected,\nplease restart the update");
                    return;
                }


            }

            // Block n carries firmwareStore[n] to firmwareStore[n + 15], and n advances only after
            // the device answers USB_CRC_OK. When the size is not a multiple of 16, the last block is
            // filled up with 0xFF after the end of the file.
            for (int n = 0; n < firmwareStore.Length; n = n + 16)
            {
                ack = false;
                while (ack == false)
                {
                    byteArray[0] = USB_TRANSFER_NEXT;   //Transfer
                    byteArray[1] = 0xED; //some used value
                    // The check byte starts at 0xFF and is XORed with each of the 16 data bytes,
                    // so a block of all zeros sends 0xFF.
                    byteArray[18] = 0xFF;
                    for (index = 2; index < 18; index++)
                    {
                        byteArray[index] = (n + (index - 2) < firmwareStore.Length) ? firmwareStore[n + (index - 2)] : (byte)0xFF;
                        byteArray[18] = (byte)(byteArray[18] ^ byteArray[index]); // We expect CRC to be all ones at receiver
                    }
                    serialPort1.Write(byteArray, 0, 19); //send 19 bytes

                    this.bufferClear();
                    this.waitForReply(2);


                    //Read data from RX
                    this.readSerialString();
                    //Check CRC
                    if (this.VerifyCrc())
                    {
                        switch (byteArray[0])
                        { 
                            // Every reply other than USB_CRC_OK leaves ack false and resends the
                            // same block.
                            case USB_CRC_ERR:
                                SerialOutBox.Text += "Crc error, resending...\n";
                               
                                break;

                            case USB_CRC_OK:
                                ack = true;
                                break;

                            case USB_TRANSFER_NACK:
                                SerialOutBox.Text += "Receive error, not ready\n";
                                
                                break;

                            case USB_TRANSFER_CMD_CRC_ERR:
                                SerialOutBox.Text += "Crc error, resending...\n";
                               
                                break;

                            case USB_FLASH_ERR:
                                SerialOutBox.Text += "Error writing firmware\n";
                                
                                break;

                            default:
                                SerialOutBox.Text += "Unexpected response\n";
                               

                                break;
                        }
                    }
                    else
                    {
                        SerialOutBox.Text += "An error in CRC was detected, please restart the update\n";
                        MessageBox.Show("An error in CRC was detected,\nplease restart the update");
                        return;
                    }

                    // The percentage uses n, the start of the current block, while the label shows
                    // n + 16, at most the file's size. For example, n = 128000 of 256000 gives 50.
                    // The check lets the bar value only increase.
                    int percent = Convert.ToInt32((((double)n / firmwareStore.Length) * 100));
                    lblRestarted.Text = "Transfered: " + Convert.ToString(Math.Min(n + 16, firmwareStore.Length)) + " / " + Convert.ToString(firmwareStore.Length);
                    if (progressBar.Value < percent)
                    {
                        progressBar.Value = percent;
                    }
                }
            }
            //Send Reboot
            byteArray[0] = USB_TRANSFER_REBOOT;   //Reboot
            // 0x7D is the complement of USB_TRANSFER_REBOOT. This frame is sent once; its reply is
            // reported but the frame is never resent.
            byteArray[1] = 0x7D;
            serialPort1.Write(byteArray, 0, 2); //2 bytes

            this.bufferClear();
            this.waitForReply(2);
                      
                //Read data from RX
                this.readSerialString();
                //Check CRC
                if (this.VerifyCrc())
                { //Continue if OK

                    switch (byteArray[0])
                    { 
                        case USB_TRANSFER_ACK:
                           SerialOutBox.Text += "\nSuccessfull update\n";
                           SerialOutBox.Text += "Receiver restarted\n\n";
                              break;
                       default:
                            SerialOutBox.Text += "Communication error in last step\n";
                       break;
                    }

                }
                else
                {
                    SerialOutBox.Text += "An error in CRC was detected, please restart the update\n";
                    MessageBox.Show("An error in CRC was detected,\nplease restart the update");
                }
            try { serialPort1.Close();}
            catch { }

            // Closing the port and clearing reconnect stop timer1_Tick from starting a new scan
            // after the update.
            this.reconnect = 0;

         }

        

        /// <summary>
        /// Requires an open port and a loaded file. uploadFirmware then runs on the UI thread until
        /// it returns, or until the hardware stops answering.
        /// </summary>
        private void uploadFirmwareBtn_Click(object sender, EventArgs e)
        {
            if (serialPort1.IsOpen && firmwareFileLoaded == 1)
                {
                 try { this.uploadFirmware(); }
                 catch (Exception ex) when (ex is TimeoutException || ex is System.IO.IOException)
                 {
                    // The hardware stopped answering or was unplugged: closing the port lets timer1
                    // search for it again.
                    try { serialPort1.Close(); }
                    catch { }
                    SerialOutBox.Text += "No answer from the hardware, please restart the update\n";
                    MessageBox.Show("No answer from the hardware,\nplease restart the update");
                 }
                 this.uploadNewFirmwareFlag = 1;
            }else
            {
                MessageBox.Show("Please make sure hardware is connected\nand firmware file selected");
            }





        }

        private void btnFindFirmware_Click(object sender, EventArgs e)
        {
          //Show Open File Dialog  
          openFileDialog1.FileName = "MicroRx firmware";
          openFileDialog1.DefaultExt = ".MicroRx";
          openFileDialog1.Filter = "Firmware file (*.MicroRx, *.V3Tx, *.OSD)|*.MicroRx; *.V3Tx; *.OSD";
          if (openFileDialog1.ShowDialog() == DialogResult.OK)
          {
            // OpenFileDialog1 returns the path where the file is located on the disk  
            // Path is then stored to fName  
            var fName = openFileDialog1.FileName;
            //Remove best parts to detect what hardware firmware is for
            var index = fName.LastIndexOf(".");
            // Keeps the text from the last '.' onward. The comparisons below are case-sensitive,
            // and any other extension, including .OSD, leaves firmwareSelected at 0 and the label
            // at its initial "_".
            string s = fName.Remove(0, (index));
            
            infoLbl.Text = "File selected: " + fName;
            if (s == ".MicroRx"){lblFirmwareVersion.Text = "MicroRx firmware selected"; firmwareSelected = 1;}
            else if (s == ".V3Tx") { lblFirmwareVersion.Text = "V3Tx firmware selected"; firmwareSelected = 2; }
            else { lblFirmwareVersion.Text = "_"; firmwareSelected = 0; } 


            // The file is loaded whatever its extension; the upload checks only
            // firmwareFileLoaded, not firmwareSelected.
            this.firmwareStore = System.IO.File.ReadAllBytes(@fName);
            SerialOutBox.Text += "Firmware file loaded\n";
            SerialOutBox.Text += "Size: " + Convert.ToString(firmwareStore.Length) + " bytes\n\n";
            firmwareFileLoaded = 1;
          }  
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            if (uploadNewFirmwareFlag == 1)
            {
                this.uploadFirmware();
                this.uploadNewFirmwareFlag = 0;
            }

        }

        
    }
}
