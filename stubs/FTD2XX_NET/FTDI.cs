// Stand-in for FTDI's D2XX driver and its managed wrapper FTD2XX_NET.FTDI: no package serves it
// and these machines have no USB device. It holds only the members that src/ calls, and drives
// the simulated devices that tests and the example plug into FTDI.Devices.
using System;
using System.Collections.Generic;
using System.Text;

namespace FTD2XX_NET
{
    public class FTDI
    {
        /// <summary>
        /// The devices on the simulated bus, in the order the driver lists them.
        /// </summary>
        public static readonly List<SimulatedDevice> Devices = new List<SimulatedDevice>();

        private SimulatedDevice device;

        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_OTHER_ERROR
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint ID;
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string Description;
            public string SerialNumber;
        }

        public class FT_EXCEPTION : Exception
        {
        }

        /// <summary>
        /// Runs a device call under the bus lock; with no device open it answers a non-OK status.
        /// </summary>
        private FT_STATUS Use(Action<SimulatedDevice> call)
        {
            lock (Devices)
            {
                if (device == null)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                call(device);
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            lock (Devices)
                count = (uint)Devices.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list)
        {
            lock (Devices)
            {
                for (int i = 0; i < list.Length && i < Devices.Count; i++)
                    list[i] = new FT_DEVICE_INFO_NODE { ID = Devices[i].ID, SerialNumber = Devices[i].SerialNumber, Description = Devices[i].Description };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialNumber)
        {
            lock (Devices)
                device = Devices.Find(d => d.SerialNumber == serialNumber);
            return device == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            var status = Use(d => { });
            device = null;
            return status;
        }

        public FT_STATUS GetCOMPort(out string portName)
        {
            string port = string.Empty;
            var status = Use(d => port = d.ComPort);
            portName = port;
            return status;
        }

        public FT_STATUS Write(string data, int count, ref uint written)
        {
            return Write(Encoding.ASCII.GetBytes(data), count, ref written);
        }

        public FT_STATUS Write(byte[] data, int count, ref uint written)
        {
            var status = Use(d => d.Receive(data[..count]));
            written = status == FT_STATUS.FT_OK ? (uint)count : 0;
            return status;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint count)
        {
            uint available = 0;
            var status = Use(d => available = (uint)d.RxQueue.Count);
            count = available;
            return status;
        }

        /// <summary>
        /// This returns at once with whatever bytes are queued, possibly fewer than count or none.
        /// The D2XX driver instead waits for count bytes or the read timeout.
        /// </summary>
        public FT_STATUS Read(out string data, uint count, ref uint read)
        {
            var text = new StringBuilder();
            var status = Use(d =>
            {
                while (text.Length < count && d.RxQueue.Count > 0)
                    text.Append((char)d.RxQueue.Dequeue());
            });
            data = text.ToString();
            read = (uint)data.Length;
            return status;
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE eeprom)
        {
            return Use(d => { eeprom.Description = d.Description; eeprom.SerialNumber = d.SerialNumber; });
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE eeprom)
        {
            return Use(d => { d.Description = eeprom.Description; d.SerialNumber = eeprom.SerialNumber; });
        }

        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return Use(d => d.BaudRate = baudRate);
        }

        /// <summary>
        /// The parity argument is ignored here, while the real wrapper passes it to the driver
        /// along with the data and stop bits.
        /// </summary>
        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity)
        {
            return Use(d => { d.DataBits = dataBits; d.StopBits = stopBits; });
        }

        /// <summary>
        /// Bit 0 of the mask empties the receive queue; the transmit side holds nothing.
        /// </summary>
        public FT_STATUS Purge(uint mask)
        {
            return Use(d => { if ((mask & 1) != 0) d.RxQueue.Clear(); });
        }

        /// <summary>
        /// These six calls only check that a device is open and then do nothing. The real wrapper
        /// applies each setting to the chip.
        /// </summary>
        public FT_STATUS ResetDevice() => Use(d => { });

        public FT_STATUS SetBreak(bool on) => Use(d => { });

        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff) => Use(d => { });

        public FT_STATUS SetRTS(bool on) => Use(d => { });

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) => Use(d => { });

        public FT_STATUS SetBitMode(byte mask, byte mode) => Use(d => { });
    }//class
}//namespace
