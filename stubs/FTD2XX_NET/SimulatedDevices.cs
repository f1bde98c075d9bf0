// Stand-ins for the devices behind the FTDI chips (there is no USB hardware here): a plain FT232R
// adapter, a serial flat-field panel and a DMX-driven panel, plugged into FTDI.Devices.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace FTD2XX_NET
{
    /// <summary>
    /// A plain FT232R adapter: it takes what is written and answers nothing.
    /// </summary>
    public class SimulatedDevice
    {
        public uint ID = 0x04036001;
        public string SerialNumber;
        public string Description;
        public string ComPort;
        public uint BaudRate = 9600;
        public byte DataBits = 8;
        public byte StopBits = 0;
        internal readonly Queue<byte> RxQueue = new Queue<byte>();

        public SimulatedDevice(string serialNumber, string comPort, string description = "FT232R USB UART")
        {
            SerialNumber = serialNumber;
            ComPort = comPort;
            Description = description;
        }

        internal virtual void Receive(byte[] data)
        {
        }

        protected void Reply(string text)
        {
            foreach (byte b in Encoding.ASCII.GetBytes(text))
                RxQueue.Enqueue(b);
        }
    }//class

    /// <summary>
    /// A serial flat-field panel at 9600 8N1. Each command is "&gt;", a letter, three characters and
    /// CR; the reply is "*", the letter, the two-digit product code, three characters and CR.
    /// </summary>
    public class SimulatedPanel : SimulatedDevice
    {
        public int ProductCode;
        public string Firmware = "512";
        /// <summary>0 neither (moving or stopped between), 1 closed, 2 open, 3 timeout.</summary>
        public int Cover = 1;
        public bool Lamp;
        public int Brightness;
        public TimeSpan TravelTime = TimeSpan.FromMilliseconds(300);

        private string pending = string.Empty;
        private int target;
        private TimeSpan travelLeft;
        private readonly Stopwatch moving = new Stopwatch();

        public SimulatedPanel(string serialNumber, string comPort, int productCode = 99, string description = "Flat Fielder")
            : base(serialNumber, comPort, description)
        {
            ProductCode = productCode;
        }

        private bool Moving => moving.IsRunning;

        internal override void Receive(byte[] data)
        {
            if (BaudRate != 9600 || DataBits != 8 || StopBits != 0)
                return; // Garbled at any other line setting
            pending += Encoding.ASCII.GetString(data);
            int end;
            while ((end = pending.IndexOf('\r')) >= 0)
            {
                Answer(pending.Substring(0, end));
                pending = pending.Substring(end + 1);
            }
        }

        private void Answer(string cmd)
        {
            if (cmd.Length != 5 || cmd[0] != '>')
                return;
            string arg = cmd.Substring(2);
            string tail = "000";

            if (Moving && moving.Elapsed >= travelLeft)
            {
                moving.Reset();
                Cover = target;
            }

            switch (cmd[1])
            {
                case 'P':
                    break;
                case 'O':
                case 'C':
                    target = cmd[1] == 'O' ? 2 : 1;
                    Cover = 0;
                    travelLeft = TravelTime;
                    moving.Restart();
                    break;
                case 'H':
                    if (Moving)
                        travelLeft -= moving.Elapsed;
                    moving.Reset();
                    break;
                case 'R':
                    if (!Moving && target != 0 && Cover != target)
                        moving.Restart();
                    break;
                case 'L':
                case 'D':
                    Lamp = cmd[1] == 'L';
                    break;
                case 'B':
                    if (!int.TryParse(arg, NumberStyles.None, null, out int level))
                        return;
                    Brightness = level;
                    tail = arg;
                    break;
                case 'J':
                    tail = Brightness.ToString("000");
                    break;
                case 'S':
                    tail = (Moving ? "1" : "0") + (Lamp ? "1" : "0") + Cover;
                    break;
                case 'V':
                    tail = Firmware;
                    break;
                default:
                    return;
            }
            Reply("*" + cmd[1] + ProductCode.ToString("00") + tail + "\r");
        }
    }//class

    /// <summary>
    /// A DMX-driven panel ("Flat Fielder 2"): it keeps the last frame of a start byte and 512
    /// channels sent at 250000 baud, 8 data bits and 2 stop bits. Its level is channel 1.
    /// </summary>
    public class SimulatedDmxPanel : SimulatedDevice
    {
        private byte[] frame;

        public SimulatedDmxPanel(string serialNumber, string comPort)
            : base(serialNumber, comPort, "Flat Fielder 2")
        {
        }

        public int Level => frame == null ? -1 : frame[1];

        internal override void Receive(byte[] data)
        {
            if (data.Length == 513 && data[0] == 0 && BaudRate == 250000 && DataBits == 8 && StopBits == 2)
                frame = data;
        }
    }//class
}//namespace
