using FlatFieldAPI;
using FTD2XX_NET;

using System;

namespace Jalrobex.Minotro
{
    /// <summary>
    /// DMX-driven panel with no cover and no serial replies. Cover and motion members are no-ops,
    /// and Ping always returns true.
    /// </summary>
    public class FlatManXL2 : IFlatFielder
    {
        DmxController cntrl;

        bool connected = false;
        bool lampOn = false;
        bool disposedValue = false;

        public FlatManXL2(MinotroDevice dev)
        {
            MinotroData = dev;
            MinotroData.AAProdIDNum = ((int)ProductArray.Flat_Man_XL2).ToString();

        }
        #region Interface
        /// <summary>
        /// The product type of the device
        /// </summary>
        public ProductArray DeviceType => ProductArray.Flat_Man_XL2;

        public string FirmwareVersion => "1.0.0";

        /// <summary>
        /// Connect to the device or check the connection status
        /// </summary>
        public bool Connected
        {
            get => connected;
            set
            {
                if (value)
                {
                    Connect();
                }
                else
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Opening starts a write thread; the panel is then driven to 0 because the lamp flag is
        /// false.
        /// </summary>
        private void Connect()
        {
            cntrl = new DmxController(MinotroData.ProdSerialNumber);
            if (cntrl.status != FTDI.FT_STATUS.FT_OK)
                throw new InvalidOperationException($"Could not open device {cntrl.status.ToString()}");

            connected = true;
            SetBrightness(0);
        }

        /// <summary>
        /// Calls Close on the controller, so it throws if Connect never ran.
        /// </summary>
        private void Disconnect()
        {
            connected = false;
            lampOn = false;
            cntrl.Close();
        }

        /// <summary>
        /// Does the device support flip tech?
        /// </summary>
        public bool CanFlip => false;

        /// <summary>
        /// Can the device's lamp be turned off and on
        /// </summary>
        public bool HasLamp => true;

        /// <summary>
        /// The state of the dust cover
        /// </summary>
        public CoverStates CoverState => CoverStates.Closed;

        /// <summary>
        /// Is the lamp on or off?
        /// </summary>
        public bool LampOn => lampOn;

        public int Brightness { get; private set; }

        public string LibVersion => "1.0.0";

        public IDevice MinotroData { get; private set; }

        public bool Moving => false;

        /// <summary>
        /// Command to close the dust cover
        /// </summary>
        public void CloseCover()
        {
        }

        /// <summary>
        /// Command to stop the dust cover or flipper
        /// </summary>
        public void Halt()
        {
        }

        /// <summary>
        /// Turn the lamp off
        /// </summary>
        public void LightOff()
        {
            lampOn = false;
            SetBrightnessToDevice(0);
        }

        /// <summary>
        /// Turn the lamp on
        /// </summary>
        public void LightOn()
        {
            lampOn = true;
            SetBrightness(Brightness);
        }

        /// <summary>
        /// Command to open the dust cover
        /// </summary>
        public void OpenCover()
        {
        }

        /// <summary>
        /// Check to see if the device is still there
        /// </summary>
        /// <returns>Success or failure depending on if it's there.</returns>
        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Used for flat fielders with flippers to continue moving
        /// </summary>
        public void Resume()
        {
        }

        /// <summary>
        /// Set the brightness of the panel
        /// </summary>
        /// <param name="level">The brightness level</param>
        public void SetBrightness(int level)
        {
            SetBrightnessToDevice(level);
            Brightness = level;
        }

        private void SetBrightnessToDevice(int level)
        {
            //This is a dimming type flat field, check for connection
            if (!connected)
            {
                throw new InvalidOperationException("Must be connected to set brightness!");
            }
            if (cntrl.status != FTDI.FT_STATUS.FT_OK)
                throw new InvalidOperationException($"Could not open device {cntrl.status.ToString()}");

            // With the lamp off, channel 1 is forced to 0 while the stored level is kept.
            if (lampOn)
            {
                cntrl.SetPanelBrightness(1, (byte)level);
            }
            else
            {
                cntrl.SetPanelBrightness(1, 0);
            }
            cntrl.WriteDataOut();
        }
        #endregion

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                try
                {
                    cntrl.Close();
                }
                catch
                {
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

    }
    /// <summary>
    /// The FTDI handle is static, so every controller shares one port.
    /// </summary>
    class DmxController
    {
        static FTDI ft_device = new FTDI();
        public FTDI.FT_STATUS status;

        private const byte BITS_8 = 8;
        private const byte STOP_BITS_2 = 2;
        private const byte PARITY_NONE = 0;
        private const ushort FLOW_NONE = 0;
        private const byte PURGE_RX = 1;
        private const byte PURGE_TX = 2;

        /// <summary>
        /// 513 bytes: a start byte at index 0 followed by 512 DMX channels.
        /// </summary>
        private readonly byte[] buffer = new byte[513];      

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sn">FTDI serial number</param>
        internal DmxController(string sn)
        {
            status = ft_device.OpenBySerialNumber(sn);

            // Sends one frame on a background thread right away; later frames go out only when
            // WriteDataOut is called.
            var x = new System.Threading.Thread(WriteDataOut);
            x.Start();
        }

        public void SetPanelBrightness(int channel, byte value)
        {
            if (buffer != null)
            {
                buffer[channel] = value;
            }
        }

        /// <summary>
        /// Reinitialises the link before every frame. The break pulse marks the start of the frame.
        /// The lock on the shared handle sends one frame at a time, so the constructor's frame and
        /// the first brightness write do not interleave.
        /// </summary>
        public void WriteDataOut()
        {
            lock (ft_device)
            {
                InitDMXConnection();

                if (status==FTDI.FT_STATUS.FT_OK)
                {
                    status = ft_device.SetBreak(true);
                    status = ft_device.SetBreak(false);

                    //Write to the FTDI and see if we wrote the right amount
                    var wr = Write(buffer, buffer.Length);
                    // The sleep keeps frames at least 25 ms apart; a short write waits 26 ms.
                    if (wr != buffer.Length)
                    {
                        System.Threading.Thread.Sleep(26); //poll frequency is 40hz
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(25); //poll frequency is 40hz
                    }
                }
            }
        }

        private int Write(byte[] data, int length)
        {
            try
            {
                uint written = 0;
                // Any failure returns 0 bytes written.
                status = ft_device.Write(data, length, ref written);
                return (int)written;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return 0;
        }

        private void InitDMXConnection()
        {
            status = ft_device.ResetDevice();
            // 250000 baud, 8 data bits, 2 stop bits, no parity.
            status = ft_device.SetBaudRate(250000);
            status = ft_device.SetDataCharacteristics(BITS_8, STOP_BITS_2, PARITY_NONE);
            status = ft_device.SetFlowControl(FLOW_NONE, 0, 0);
            status = ft_device.SetRTS(false);
            status = ft_device.Purge(PURGE_TX);
            status = ft_device.Purge(PURGE_RX);
        }

        internal void Close()
        {
            ft_device.Close();
        }
    }//class
}//namespace
