/*
 * Drives a flat-field panel over an FTDI serial link using a short text protocol, and passes each
 * reply to the base-class parser. sendCmd frames a command as '>', the command padded to four
 * characters and a carriage return, so P goes out as ">P000\r". waitForRxData then polls the
 * receive queue until eight bytes are present or a 120 ms timer sets a flag, and passes what it
 * read to ParseReceivedString. SendAndGetResponse holds a lock across both steps. One constructor
 * takes a device record that is opened later through Connected; the other wraps an already-open
 * handle and starts out connected.
 */
using System;
using System.Timers;
using FlatFieldAPI;
using FTD2XX_NET;

namespace Jalrobex.Minotro
{
    public class LanlezoClassic : FlatFieldParser
    {
        private const char carRet = '\r';

        /// <summary>
        /// All I/O goes through this handle. When the record constructor was used, FtDevice creates
        /// the handle on first use.
        /// </summary>
        private FTDI ftDevice ;

        /// <summary>
        /// Nothing is opened here; the device is opened when Connected is set to true.
        /// </summary>
        public LanlezoClassic (IDevice dev)
        {
            rxdDataTimer.Enabled = false;
            rxdDataTimer.Elapsed += new ElapsedEventHandler ( rxdDataTimer_Tick ) ;
            MinotroData = dev;

            //Fetch package version information
            try
            {
                // Both version properties receive the same file version. If the file is not found,
                // both keep "Not Found".
                System.Diagnostics.FileVersionInfo verInfo =
                    System.Diagnostics.FileVersionInfo.GetVersionInfo("FTD2XX_NET.dll");
                FTD2XX_NETVersion = verInfo.FileVersion;
                FTD2XXDLLVersion = verInfo.FileVersion;

            }
            catch (System.IO.FileNotFoundException)
            {
                
            }
        }

        /// <summary>
        /// Takes a handle the caller has already opened, as discovery does. connected therefore
        /// starts true and MinotroData stays null.
        /// </summary>
        public LanlezoClassic(FTDI FtDevice)
        {
            rxdDataTimer.Enabled = false;
            rxdDataTimer.Elapsed += new ElapsedEventHandler (rxdDataTimer_Tick);
            ftDevice = FtDevice;
            connected = true;

            //Fetch package version information
            try
            {
                System.Diagnostics.FileVersionInfo verInfo =
                    System.Diagnostics.FileVersionInfo.GetVersionInfo("FTD2XX_NET.dll");
                FTD2XX_NETVersion = verInfo.FileVersion;
                FTD2XXDLLVersion = verInfo.FileVersion;

            }
            catch (System.IO.FileNotFoundException)
            {

            }
                   }

        public FTDI FtDevice
        {
            get
            {
                if (ftDevice==null)
                {
                    ftDevice = new FTDI();
                }
                return ftDevice;
            }
        }

        public override IDevice MinotroData { get; set; }

        public override string LibVersion
        {
            get
            {
                return string.Format("Version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
        }

        private string rxdString = string.Empty;

        private bool connected = false;

        /// <summary>
        /// Set by the timer's Elapsed handler, which System.Timers raises on a thread-pool thread.
        /// waitForRxData polls it.
        /// </summary>
        private bool rxdDataTimerTimeoutFlag { get; set; } = false;

        private readonly System.Timers.Timer rxdDataTimer = new(120.0);

        private readonly object lockobj = new object();

        public string FTD2XX_NETVersion { get; set; } = "Not Found";

        public string FTD2XXDLLVersion { get; set; } = "Not Found";

        public uint FtdiDeviceCount { get; internal set; }

        public FTDI.FT_DEVICE_INFO_NODE[]? FtdiDeviceList { get; internal set; } = null;

        public FTDI.FT232R_EEPROM_STRUCTURE? FtEeprom { get; internal set; } = null;

        public FTDI.FT_STATUS readFtdiEEProm(FTDI dev)
        {
            FtEeprom = new FTDI.FT232R_EEPROM_STRUCTURE();
            return dev.ReadFT232REEPROM(FtEeprom);
        }

        /// <summary>
        /// Writes back whatever FtEeprom holds, which stays null until readFtdiEEProm has run on
        /// this object.
        /// </summary>
        public FTDI.FT_STATUS writeFtdiEEProm(FTDI dev)
        {
            return dev.WriteFT232REEPROM(FtEeprom);
        }

        public void Connect()
        {
            FTDI.FT_STATUS ftStatus;

            ftStatus = FtDevice.OpenBySerialNumber(MinotroData.ProdSerialNumber);
            // Probes right after opening so that the base caches receive the device type. The open
            // status is checked only after the probe.
            Ping();

            if ( ftStatus != FTDI.FT_STATUS.FT_OK )
            {
                throw new InvalidOperationException($"Could not open device {ftStatus.ToString()}");
            }
        }

        public void Disconnect()
        {
            try
            {
                FtDevice.Close();
            }
            catch { }
        }

        public override bool Connected
        {
            get
            {
                return connected;
            }
            // connected changes only after Connect or Disconnect returns, so if Connect throws,
            // connected keeps its old value.
            set
            {
                if ( value )
                {
                    Connect();
                    connected = true;
                }
                else
                {
                    Disconnect();
                    connected = false;
                }
            }
        }

        /// <summary>
        /// The lock keeps one send and its reply together, so two threads cannot interleave on the
        /// shared port. If the write fails, the result is false.
        /// </summary>
        protected override bool SendAndGetResponse(string cmd)
        {
            var retVal = false;

            lock (lockobj)
            {
                if (sendCmd(cmd))
                {
                    retVal = waitForRxData();
                }
            }

            return retVal;
        }

        private bool waitForRxData()
        {
            uint bytePresent = 0;
            const int expectedBytes = 8; //Six characters plus a <CR> plus a '*'
            string buff = string.Empty;
            uint numBytesToRead = 0;

            // Enabling the timer starts a fresh 120 ms window for this wait.
            rxdDataTimer.Enabled = true;
            rxdDataTimerTimeoutFlag = false;

            // Wait for the data until the data timeout or we get it
            FTDI.FT_STATUS ftStatus;

            do
            {
                ftStatus = FtDevice.GetRxBytesAvailable(ref bytePresent);

                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return false; //This is a fatal error
                }
                // Polls once per millisecond. A driver error ends the wait at once with false.
                System.Threading.Thread.Sleep(1);

            } while ((bytePresent < expectedBytes) && !rxdDataTimerTimeoutFlag);

            rxdDataTimer.Enabled = false;

            // A timeout throws TimeoutException instead of returning false, so getters in the base
            // class surface it as an exception.
            if (rxdDataTimerTimeoutFlag)
                throw new TimeoutException("Timed out waiting for data");

            // Reads every byte present, which can be more than eight. The parser uses only the
            // first seven characters.
            ftStatus = FtDevice.Read(out buff, bytePresent, ref numBytesToRead);
            if (ftStatus!= FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            else
            {
                // Kept in rxdString so that isFFHere can check the raw prefix after the call.
                rxdString = buff;

                return ParseReceivedString(rxdString);
            }
        }

        private bool sendCmd(string cmd)
        {
            // Only one-letter commands are padded: "P" becomes "P000", while "B042" is sent
            // unchanged.
            if (cmd.Length == 1) //Only one character so pad it out to four in total length
                cmd += "000";

            var wrBuf = ">" + cmd + carRet;
            var numBytes = wrBuf.Length;
            uint numBytesWritten = 0;

            // Stops any pending timeout and clears the previous reply, so a failed write cannot
            // leave an old "*P" for isFFHere to find.
            rxdDataTimer.Enabled = false;   //Disable the rxData Timer
            rxdString = string.Empty;

            var ok = false;
            try
            {
                //Send the command
                if (FtDevice.Write(wrBuf, numBytes, ref numBytesWritten) == FTDI.FT_STATUS.FT_OK)
                    ok = true; //Everything happened OK
            }
            catch
            {
                throw;
            }

            return ok;
        }

        public bool isFFHere()
        {
            var retVal = false;

            try
            {
                SendAndGetResponse("P");
            }
            catch (Exception)
            {
                throw;
            }

            // Tests the raw reply prefix rather than the parser's result. Any reply beginning "*P"
            // counts as present.
            if ((rxdString != string.Empty) && (rxdString.Substring(0, 2) == "*P"))
            {
                retVal = true;
            }
            return retVal;
        }

        private void rxdDataTimer_Tick(object sender, EventArgs e)
        {
            rxdDataTimerTimeoutFlag = true;
        }

        /// <summary>
        /// Closes the handle and ignores any error from the close.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                FtDevice.Close();
            }
            catch
            {
            }
        }//Dispose
    }
}
