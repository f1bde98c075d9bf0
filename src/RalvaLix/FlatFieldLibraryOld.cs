/*
 * Drives flat-field cover and light units through FTDI USB-serial devices, plus an "XL" dimmer
 * reached through a SerialPort. Discovery runs getNumFTDevices, popFTDevList, then
 * popAADevListUsing, which pings each candidate and keeps the ones that answer; ConnectOnPort then
 * opens the chosen one. An FTDI command passes through getResponse, sendCmd, waitForRxData and
 * parseRxdString, and the parser stores reply values in fields that the property getters return
 * after sending their query. XL commands pass through getXLResponse, sendXLCmd, the DataReceived
 * handler filling strbuf, and waitForRxdXLData. Both paths share busyFlag, which admits one
 * exchange at a time, and the 50 ms rxdDataTimer whose tick ends either wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Security.Permissions;
using System.Diagnostics;
using System.Timers;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO.Ports;
using System.Reflection;
using FTD2XX_NET;

namespace RalvaLix
{
    public class FlatFieldLibraryOld
    {
        /// <summary>
        /// Every command string ends with carRet; the DataReceived handler treats an XL reply as
        /// complete only when lf sits at index 7.
        /// </summary>
        const char carRet = '\r';
        const char lf = '\n';

        /// <summary>
        /// USB descriptions matched during discovery: AA_PROD_DESCR always qualifies a device,
        /// FT_PROD_DESCR only when popAADevListUsing is called with ping set.
        /// </summary>
        private const string AA_PROD_DESCR = "Flat Fielder";
        private const string FT_PROD_DESCR = "FT232R USB UART";

        /// <summary>
        /// Maps the two-digit product number from a ping reply to a name; popAADevListUsing parses
        /// it and calls ToString, so 99 yields "Flip_Flat" and a number not listed here yields its
        /// own digits.
        /// </summary>
        private enum ProductArray : int
        {
            Flip_Flat = 99,
            Flat_Man = 19,
            Flat_Man_XL = 10,
            Flat_Man_L = 15,
            Flip_Mask = 98
        }

        #region VarDeclarations
        private string aALibVersion;
        private bool isCoverOpen;
        private bool isCoverClosed;
        private bool isCoverMoving;
        private bool isTimeout;
        private bool isLightOn;
        /// <summary>
        /// Written by the "J" reply in parseRxdString and also by the "V" reply in
        /// parseRxdDACString, so both paths share this one field.
        /// </summary>
        private int brightness;
        private string fwVersion;
        private string ffComPortName;
        private FTDI ftDevice;
        private UInt32 ftdiDeviceCount;
        private FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList;
        private FTDI.FT232R_EEPROM_STRUCTURE ftEeprom;
        /// <summary>
        /// Index into aaDevices that sendCmd uses to look up a serial number; it must stay below
        /// the list count or every FTDI command throws.
        /// </summary>
        private int devIndex = 0;
        /// <summary>
        /// Two characters from the last "P" reply; popAADevListUsing copies it onto each device
        /// that answers.
        /// </summary>
        private string prodIDNum = "00";
        private List<device> aaDevices;
        private bool isLightOn_XL;
        /// <summary>
        /// Input to TurnOn_XL on a 0..255 scale; only the Brightness_XL setter writes it, and no
        /// reply updates it.
        /// </summary>
        private int brightness_XL;
        private int xLValue;

        /// <summary>
        /// Holds the last FTDI reply and is cleared by each sendCmd; dACResponse below holds the
        /// last XL reply without its final character.
        /// </summary>
        private string rxdString = String.Empty;
        private string dACResponse = String.Empty;
        /// <summary>
        /// Raised by the DataReceived handler when a full XL reply has arrived, and cleared by
        /// waitForRxdXLData after it uses the reply.
        /// </summary>
        private bool rxdDataFlag = false;
        /// <summary>
        /// True while an exchange is in progress; getResponse and getXLResponse refuse to start
        /// another until it is cleared.
        /// </summary>
        private bool busyFlag = false;
        /// <summary>
        /// Set by rxdDataTimer_Tick; both wait loops clear it as they start and stop waiting once
        /// they see it set.
        /// </summary>
        private bool rxdDataTimerTimeoutFlag = false;
        /// <summary>
        /// Accumulates XL bytes across DataReceived events; only waitForRxdXLData empties it.
        /// </summary>
        private StringBuilder strbuf = new StringBuilder();
        /// <summary>
        /// While enabled, its Elapsed event repeats every 50 ms (the Timer default), and the first
        /// firing after a wait begins marks that wait as timed out.
        /// </summary>
        private System.Timers.Timer rxdDataTimer = new System.Timers.Timer(50);
        private System.Timers.Timer findPortTimer = new System.Timers.Timer(100);
        private SerialPort serialPort1 = new SerialPort();
        /// <summary>
        /// Both stay "Not Found" when the constructor cannot find the matching DLL file.
        /// </summary>
        private string fTD2XX_NETVersion = "Not Found";
        private string fTD2XXDLLVersion = "Not Found";
        #endregion

        /// <summary>
        /// Wires the timer and serial events before anything can enable them, sets serialPort1 to
        /// 9600 baud 8N1 without opening it, and records the assembly and driver DLL versions.
        /// </summary>
        public FlatFieldLibraryOld()
        {
            try
            {
                findPortTimer.Enabled = false;
                rxdDataTimer.Enabled = false;
                rxdDataTimer.Elapsed += new ElapsedEventHandler(rxdDataTimer_Tick);
                serialPort1.DataReceived += new SerialDataReceivedEventHandler(serialPort1_DataReceived);
                serialPort1.ErrorReceived += new SerialErrorReceivedEventHandler(serialPort1_ErrorReceived);
                initSerialPort();

                aALibVersion = string.Format("Version {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());

                FileVersionInfo fileVersionInfo;

                // FileVersionInfo looks the DLL up by this relative name; a missing file throws
                // FileNotFoundException, which leaves the "Not Found" default in place.
                try { fileVersionInfo = FileVersionInfo.GetVersionInfo("FTD2XX_NET.dll"); fTD2XX_NETVersion = fileVersionInfo.FileVersion; }
                catch (System.IO.FileNotFoundException) { }

                try { fileVersionInfo = FileVersionInfo.GetVersionInfo("FTD2XX.dll"); fTD2XXDLLVersion = fileVersionInfo.FileVersion; }
                catch (System.IO.FileNotFoundException) { }
            }
            catch (Exception ) { throw; }  // Catch all
        }

        #region Constants and Properties
        public string AA_PROD_DESC { get { return AA_PROD_DESCR; } }
        public string FT_PROD_DESC { get { return FT_PROD_DESCR; } }
        public string AALibVersion { get { return aALibVersion; } }
        public string FTD2XX_NETVersion { get { return fTD2XX_NETVersion; } set { fTD2XX_NETVersion = value; } }
        public string FTD2XXDLLVersion { get { return fTD2XXDLLVersion; } set { fTD2XXDLLVersion = value; } }
        #endregion

        /// <summary>
        /// Each status getter sends an "S" query and returns the field parseRxdString sets; if the
        /// exchange fails or another one is in progress, the value from the last successful "S"
        /// reply comes back instead.
        /// </summary>
        public bool IsCoverOpen
        {
            get { getResponse("S"); return isCoverOpen; }
        }

        public bool IsCoverClosed
        {
            get { getResponse("S"); return isCoverClosed; }
        }

        public bool IsCoverMoving
        {
            get { getResponse("S"); return isCoverMoving; }
        }

        public bool IsTimeout
        {
            get { getResponse("S"); return isTimeout; }
        }

        public bool IsLightOn
        {
            get { getResponse("S"); return isLightOn; }
        }

        /// <summary>
        /// The getter queries "J"; the setter stores the value and sends it through setBrightness,
        /// which caps it at 255.
        /// </summary>
        public int Brightness
        {
            get { getResponse("J"); return brightness; }
            set { brightness = value; setBrightness(brightness.ToString()); }
        }

        public string FwVersion
        {
            get
            {
                getResponse("V");
                // The three-character firmware reply gets dots after its first and second
                // characters. For example "512" becomes "5.1.2". fwVersion keeps the plain reply, so
                // a read whose "V" query fails does not insert the dots twice.
                if (fwVersion != String.Empty && fwVersion != null)
                {
                    // This only works for FW version > _500
                    char[] c = { '.' };
                    StringBuilder strBuilder = new StringBuilder(fwVersion);
                    strBuilder.Insert(1, c, 0, 1);
                    strBuilder.Insert(3, c, 0, 1);
                    return strBuilder.ToString();
                }
                return fwVersion;
            }
        }

        public string FfComPortName
        {
            get { return ffComPortName; }
            set { ffComPortName = value; }
        }

        public int DevIndex
        {
            get { return devIndex; }
            set { devIndex = value; }
        }

        /// <summary>
        /// Created on first access; every FTDI call in this class goes through this single
        /// instance.
        /// </summary>
        public FTDI FtDevice
        {
            get
            {
                if (ftDevice == null)
                    ftDevice = new FTDI();
                return ftDevice;
            }
        }

        public UInt32 FtdiDeviceCount
        {
            get { return ftdiDeviceCount; }
            set { ftdiDeviceCount = value; }
        }

        public FTDI.FT_DEVICE_INFO_NODE[] FtdiDeviceList
        {
            get { return ftdiDeviceList; }
            set { ftdiDeviceList = value; }
        }

        public FTDI.FT232R_EEPROM_STRUCTURE FtEeprom
        {
            get { return ftEeprom; }
            set { ftEeprom = value; }
        }

        public string ProdIDNum
        {
            get { return prodIDNum; }
            set { prodIDNum = value; }
        }

        /// <summary>
        /// popFTDevList fills it with every FTDI device, then popAADevListUsing narrows it to the
        /// devices that answered a ping.
        /// </summary>
        public List<device> AaDevices
        {
            get { return aaDevices; }
            set { aaDevices = value; }
        }

        /// <summary>
        /// Sends the bare "V" query to the XL dimmer and parses dACResponse from its fourth
        /// character on; any nonzero value means the lamp is on. For example, if the text after the
        /// first three characters is "0576", the value is 576 and the result is true. A non-numeric
        /// tail parses as 0 and gives false.
        /// </summary>
        public bool IsLightOn_XL
        {
            get 
            {
                isLightOn_XL = false;
                int valueSetting = 0;

                getXLResponse("V");

                // dACResponse needs at least three characters here; shorter text makes Substring
                // throw.
                Int32.TryParse(dACResponse.Substring(3, dACResponse.Length - 3), out valueSetting);
                if (valueSetting != 0)
                    isLightOn_XL = true;
                return isLightOn_XL;
            }
        }
        
        public int Brightness_XL
        {
            get { return brightness_XL; }
            set { brightness_XL = value; }
        }

        /// <summary>
        /// Sends the same query as IsLightOn_XL but returns the parsed dimmer value itself, caching
        /// it in xLValue; a failed parse yields 0.
        /// </summary>
        public int XLValue
        {
            get 
            {
                int valueSetting = 0;

                getXLResponse("V");

                Int32.TryParse(dACResponse.Substring(3, dACResponse.Length - 3), out valueSetting);

                xLValue = valueSetting;
                return xLValue; 
            }
        }

        #region libMethods
        /// <summary>
        /// Replaces ftEeprom with a fresh structure filled from the given open device, so a later
        /// writeFtdiEEProm writes back what was read plus any edits made through FtEeprom.
        /// </summary>
        public FTDI.FT_STATUS readFtdiEEProm(FTDI dev)
        {
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();
            ftEeprom = new FTDI.FT232R_EEPROM_STRUCTURE();
            try { ftStatus = dev.ReadFT232REEPROM(ftEeprom); }
            catch (FTDI.FT_EXCEPTION exc) { throw exc; }

            return ftStatus;
        }

        /// <summary>
        /// Writes the current ftEeprom to the device; call readFtdiEEProm or set FtEeprom first so
        /// there is data to write.
        /// </summary>
        public FTDI.FT_STATUS writeFtdiEEProm(FTDI dev)
        {
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();
            try {ftStatus = dev.WriteFT232REEPROM(ftEeprom);  }
            catch (FTDI.FT_EXCEPTION exc) { throw exc; }
            return ftStatus;
        }

        /// <summary>
        /// Stores the count in ftdiDeviceCount, which popFTDevList needs before it can size its
        /// array.
        /// </summary>
        public FTDI.FT_STATUS getNumFTDevices()
        {
            return FtDevice.GetNumberOfDevices(ref ftdiDeviceCount);
        }

        /// <summary>
        /// With a zero count it returns FT_DEVICE_NOT_FOUND and leaves aaDevices as it was; a
        /// failed GetDeviceList also leaves it untouched, and success rebuilds it with one entry
        /// per node carrying ID, serial number and description.
        /// </summary>
        public FTDI.FT_STATUS popFTDevList()
        {
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            if (ftdiDeviceCount > 0)
            {
                ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];           // Build pointer to FT device array
                ftStatus = FtDevice.GetDeviceList(ftdiDeviceList);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    return ftStatus;
                aaDevices = new List<device>();
                foreach (FTDI.FT_DEVICE_INFO_NODE node in ftdiDeviceList)
                {
                    device dev = new device();
                    dev.DevID = node.ID.ToString();
                    dev.ProdSerialNumber = node.SerialNumber;
                    dev.ProdDescr = node.Description;
                    aaDevices.Add(dev);
                }
            }
            return ftStatus;
        }

        // Used to check for Flip Flat -----------------------------------
        public FTDI.FT_STATUS popAADevListUsing(bool ping)
        {
            // Each candidate is opened by serial number, its COM port recorded, then pinged with
            // isFFHere; devices that answer get the product number from the ping and consecutive
            // DevIndex values from 0, and the device is closed again either way. A device that
            // fails to open is skipped, and one whose COM port cannot be read is closed and
            // skipped. For example, with three "Flat Fielder" devices where only the second and
            // third answer, the result holds two entries with DevIndex 0 and 1.
            string comPort = String.Empty;
            device aaDev = new device();
            List<device> devList = new List<device>();
            int count = 0;
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();
            ftStatus = getNumFTDevices();
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return ftStatus;

            ftStatus = popFTDevList();    // Populate the device list with product serial number
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return ftStatus;

            if (AaDevices != null)
            {
                for (int i = 0; i < AaDevices.Count; i++)
                {
                    aaDev = AaDevices[i];
                    // Setting ping widens the filter so the generic FTDI chip description matches
                    // as well as the product description.
                    if (aaDev.ProdDescr == AA_PROD_DESC || (ping && aaDev.ProdDescr == FT_PROD_DESC))
                    {
                        try
                        {
                            ftStatus = FtDevice.OpenBySerialNumber(aaDev.ProdSerialNumber);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                                continue;
                            ftStatus = FtDevice.GetCOMPort(out comPort);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK) { FtDevice.Close(); continue; }
                            aaDev.ComPort = comPort;
                            Thread.Sleep(100);   // Out of respect for the fragile FF-FW
                            // isFFHere goes through sendCmd, which reads aaDevices[devIndex], so
                            // devIndex must be a valid index into the full list at this point.
                            if (isFFHere())
                            {
                                aaDev.AAProdIDNum = prodIDNum ;
                                aaDev.DevIndex = count++;
                                // Int32.Parse throws on a non-numeric product number, and that
                                // exception leaves this method.
                                aaDev.AAProdIDName = ((ProductArray)Int32.Parse(aaDev.AAProdIDNum)).ToString();
                                devList.Add(aaDev);
                            }
                        }
                        catch (Exception exc) { throw exc; }
                        FtDevice.Close();
                    }
                }
                // The full list is replaced by the devices that answered, each keeping the COM
                // port set above.
                AaDevices.Clear();
                AaDevices = devList; // then LOAD
            }
            // The final status depends only on whether any device answered, not on the status of
            // the last open or port lookup.
            if (AaDevices.Count == 0)
                ftStatus = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            else
                ftStatus = FTDI.FT_STATUS.FT_OK;
            return ftStatus;
        }

        /// <summary>
        /// Each one-letter command method returns whether a reply was read and parsed; false also
        /// comes back at once when another exchange is in progress.
        /// </summary>
        public bool OpenCover()
        {
            bool fRetCd = true;
            fRetCd = getResponse("O");
            return fRetCd;
        }

        public bool CloseCover()
        {
            bool fRetCd = true;
            fRetCd = getResponse("C");
            return fRetCd;
        }

        public bool TurnLightOn()
        {
            bool fRetCd = true;
            fRetCd = getResponse("L");
            return fRetCd;
        }

        public bool TurnLightOff()
        {
            bool fRetCd = true;
            fRetCd = getResponse("D");
            return fRetCd;
        }

        public bool Halt()
        {
            bool fRetCd = true;
            fRetCd = getResponse("H");
            return fRetCd;
        }

        public bool Resume()
        {
            bool fRetCd = true;
            fRetCd = getResponse("R");
            return fRetCd;
        }

        public bool Ping()
        {
            bool fRetCd = true;
            fRetCd = getResponse("P");
            return fRetCd;
        }

        // List index is 0 based. Index is used for multipul FlipFlat support
        public bool ConnectOnPort(int listIndex)
        {
            // AaDevices must already hold the discovered list. devIndex takes listIndex even when
            // it is out of range, and later FTDI commands then throw in sendCmd; an in-range index
            // opens that device by its serial number.
            bool returnStatus = false;
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();
            string serialNum = String.Empty;
            devIndex = listIndex;
            if (listIndex >= 0 && listIndex < AaDevices.Count)
            {
                serialNum = aaDevices[listIndex].ProdSerialNumber;
                ftStatus = FtDevice.OpenBySerialNumber(serialNum);
                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                    returnStatus = true;
            }

            return returnStatus;
        }
        // Mandatory parameter is the com port that the FlipFlat is connected on -----------
        public bool ConnectOnPort(string comport)
        {
            // Discovery runs without the generic-chip filter, so only devices described as the
            // product can match; because discovery closes each device, the match is reopened here
            // and its product number and index become current.
            bool returnStatus = false;
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();
            string serialNum = String.Empty;

            // For example "5" becomes "COM5" and "com3" becomes "COM3"; any text starting with C
            // is kept as it is.
            comport = comport.ToUpper();

            // Test for leading 3 chars "com" in the com port string. Inser if not there 
            if (!comport.StartsWith("C"))
                comport = "COM" + comport;

            // Populate and check the device list for FlipFlat with 'ping'
            popAADevListUsing(false);
            // Get the serial number of the device that matches the comPort
            if (aaDevices != null)
            {
                // If several entries report this port, each is opened in turn and the last one
                // decides the result.
                foreach (device dev in AaDevices)
                {
                    if (dev.ComPort == comport)
                    {
                        serialNum = dev.ProdSerialNumber;
                        prodIDNum = dev.AAProdIDNum;
                        devIndex = dev.DevIndex;
                        ftStatus = FtDevice.OpenBySerialNumber(serialNum);
                        if (ftStatus == FTDI.FT_STATUS.FT_OK)
                            returnStatus = true;
                    }
                }
            }
            return returnStatus;
        }

        /// <summary>
        /// Closes both the FTDI handle and serialPort1, ignores any exception, and always returns
        /// true.
        /// </summary>
        public bool Disconnect()
        {
            bool fRetCd = true;
            try { FtDevice.Close(); serialPort1.Close(); }
            catch (Exception ) { }
            return fRetCd;
        }

        /// <summary>
        /// With low set, RTS is raised and RTS handshaking turned on; otherwise handshaking is
        /// turned off before RTS is cleared.
        /// </summary>
        private void ControlRTS(bool low)
        {
            if (low)
            {
                serialPort1.RtsEnable = true;
                serialPort1.Handshake = Handshake.RequestToSend;
            }
            else
            {
                serialPort1.Handshake = Handshake.None;
                serialPort1.RtsEnable = false;
            }
        }

        /// <summary>
        /// Maps 0..255 onto the dimmer's 0..1000 scale. 0 is off and 255 is full (1000). Values
        /// 1..254 are mapped linearly into 350..800. For example, 1 gives 350, 254 gives 800 and
        /// 128 gives 576.
        /// </summary>
        public bool TurnOn_XL()  //  Must account for EL Dimmer's ZERO values 
        {
            int intValue = 0;
            double floatValue = 0;
            double maxLimit = 800;
            double minLimit = 350;
            // offSteps is 450/253, about 1.7787, and bFactor is about 348.22, so step 1 lands on
            // 350 and step 254 on 800.
            double offSteps = (maxLimit - minLimit) / 253;
            double bFactor = minLimit - offSteps;

            if (Brightness_XL == 0)
                floatValue = 0;
            else if (Brightness_XL == 255)
                floatValue = 1000;
            else
                floatValue = Brightness_XL*offSteps + bFactor;

            intValue = (int)Math.Round(floatValue);

            // The clamps only matter for Brightness_XL outside 0..255: 400 maps to about 1060 and
            // is capped at 1000, and -200 maps to about -8 and is raised to 0.
            if (intValue > 1000)
                intValue = 1000;
            if (intValue < 0)
                intValue = 0;

            // The value goes out unpadded here; sendXLCmd pads it to four digits, so 576 is sent
            // as "AVA0576".
            return getXLResponse("V" + intValue.ToString());
        }

        public bool TurnOff_XL()
        {
            // Already four digits, so sendXLCmd sends it unchanged as "AVA0000".
            return getXLResponse("V0000");
        }

        // Use this for searching
        public bool ConnectToXL(string portName)
        {
            // Prepends "COM" unless the name starts with C in either case, then lets isXLHere open
            // the port and send the "X" search; on success the port stays open and its name is
            // stored in ffComPortName.
            bool fRetCd = false;

            if (!portName.StartsWith("C") && !portName.StartsWith("c"))
                portName = "COM" + portName;
            try
            {
                fRetCd = isXLHere(portName);
            }
            catch (Exception exc) { throw exc; }

            return fRetCd;
        }
        #endregion

        #region privMethods

        #region langFrmeHlpr
        private bool getResponse(string cmd)
        {
            bool fRetCd = false;
            try
            {
                // A call made while another exchange is in progress returns false at once, without
                // sending anything. So does a command that cannot be written.
                if (!busyFlag)
                {
                    busyFlag = true;
                    if (sendCmd(cmd))
                    {
                        fRetCd = waitForRxData();
                    }
                    busyFlag = false;
                }
                else
                    fRetCd = false;
            }
            catch (Exception exc) { throw exc; }
            return fRetCd;
        }

        /// <summary>
        /// Pads the value to three digits and caps it at 255, so 5 is sent as "B005" and 300 as
        /// "B255".
        /// </summary>
        private bool setBrightness(string brt)
        {
            bool fRetCd = true;

            if (brt.Length == 1)
                brt = "00" + brt;
            if (brt.Length == 2)
                brt = "0" + brt;
            if (Convert.ToInt16(brt) > 255)
                brt = "255";

            fRetCd = getResponse("B" + brt);
            return fRetCd;
        }
        #endregion

        // Library/Wrapper Functions-----------------------------------
        public FTDI.FT_STATUS setSerialParams(FTDI dev, uint index)
        {
            // Applies 9600 baud, 8 data bits, one stop bit, no parity and no flow control (0x11
            // and 0x13 are passed as the XON and XOFF characters), then a 5000 ms read timeout and
            // a 0 write timeout, returning at the first call that fails.
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();
            ftStatus = dev.SetBaudRate(9600);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return ftStatus;
            ftStatus = dev.SetDataCharacteristics(
                8,
                0,
                0);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return ftStatus;
            ftStatus = dev.SetFlowControl(0, 0x11, 0x13);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return ftStatus;
            ftStatus = dev.SetTimeouts(5000, 0);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return ftStatus;
            return ftStatus;
        }

        private FTDI.FT_STATUS ftGPIO(FTDI dev, UInt32 index, UInt32 gpBits)
        {
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();
            // The upper nibble makes all four CBUS pins outputs and the lower nibble sets their
            // levels, so gpBits 0x15 is masked to 0x05 and gives 0xF5; mode 0x20 is the FTDI CBUS
            // bit-bang mode.
            byte dirBits = 0xF0;                      // Upper nibble defines bit are output, bits are clr'd
            gpBits &= 0x0F;
            byte setBits = (byte)((dirBits | gpBits));

            ftStatus = dev.SetBitMode(setBits, 0x20);  // CBUS is GPIO PortC, out=1, in=0
            if (ftStatus != FTDI.FT_STATUS.FT_OK) return ftStatus;
            return ftStatus;
        }

        /// <summary>
        /// Polls the FTDI receive queue every millisecond until at least 8 bytes are waiting or the
        /// timer marks a timeout, then reads them and hands them to parseRxdString. False comes
        /// back on a driver error, a timeout, a failed read or an unrecognised reply. Waiting for 8
        /// bytes keeps parseRxdString's fixed offsets, up to index 6, in range.
        /// </summary>
        private bool waitForRxData()
        {
            UInt32 RxBytes = 0;
            int command_byte_resp_cnt = 8;

            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();

            rxdDataTimer.Enabled = true;
            rxdDataTimerTimeoutFlag = false;
            do
            {
                ftStatus = FtDevice.GetRxBytesAvailable(ref RxBytes);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
                Thread.Sleep(1);
            } while ((RxBytes < command_byte_resp_cnt) && !rxdDataTimerTimeoutFlag);

            rxdDataTimer.Enabled = false;

            if (rxdDataTimerTimeoutFlag)   // Return timer caught timeout error
                return false;

            string buffer1 = String.Empty;    
            UInt32 BytesReceived = 0;

            // Get bytes from receive buffer ----------------------------------------------
            ftStatus = FtDevice.Read(out buffer1, RxBytes, ref BytesReceived);

            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return false;
            else
                rxdString = buffer1;

            // At this point (now with a response from the FlipFlat) and we can parse the buffer  -------
            ftStatus = parseRxdString(rxdString);     // gets the Brightness, State, State and FW ver
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                return false;

            return true;
        }

        // SerialPort Library Functions -------------------
        private void initSerialPort()
        {
            // Only sets the port parameters; isXLHere supplies the port name and opens it later.
            try
            {
                serialPort1.BaudRate = 9600;
                serialPort1.DataBits = 8;
                serialPort1.Parity = Parity.None;
                serialPort1.StopBits = StopBits.One;
                serialPort1.ReceivedBytesThreshold = 1;      // Works for FW version > _500
                serialPort1.WriteTimeout = 1000;
            }
            catch (Exception ) { throw; }
        }

        /// <summary>
        /// One-letter commands are padded with "000", so "S" goes out as "&gt;S000" plus a carriage
        /// return and "B128" as "&gt;B128" plus a carriage return.
        /// </summary>
        private bool sendCmd(string cmd)
        {
            if (cmd.Length == 1)
                cmd = cmd + "000";          // Simple command without param --> pad to meet ICD

            // This is the RS232 protocol command string ---> ">+cmd\r"
            string cmdString = ">" + cmd + carRet;
            char[] printBuffer = cmdString.ToCharArray();
            int PrintLen = printBuffer.Length;
            UInt32 BwSent = 0;

            rxdDataTimer.Enabled = false;
            // Clearing rxdString means an earlier reply cannot pass for this one's, for instance
            // in isFFHere after a timeout.
            rxdString = String.Empty;
            bool fRetCd = false;
            string dev = String.Empty;
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();

            try
            {
                // Looking up aaDevices[devIndex] throws when devIndex is outside the list; the
                // catch clears busyFlag before rethrowing so later commands are not refused.
                dev = aaDevices[devIndex].ProdSerialNumber;
                ftStatus = FtDevice.Write(cmdString, PrintLen, ref BwSent);
                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                    fRetCd = true;
            }
            catch (Exception exc) { busyFlag = false; throw exc; }

            return fRetCd;
        }

        /// <summary>
        /// Appends every byte now available to strbuf, which may already hold part of a reply.
        /// rxdDataFlag is cleared at the start of every event and raised again once strbuf has more
        /// than 7 characters with a line feed at index 7, when the first seven become rxdString.
        /// dACResponse is refreshed to strbuf minus its last character on each event, and any
        /// exception is dropped.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            rxdDataFlag = false;          
            rxdString = String.Empty;

            try
            {
                int chrCount = serialPort1.BytesToRead;

                if (chrCount > 0)
                {
                    for (int i = 0; i < chrCount; i++)
                    {
                        strbuf.Append(Convert.ToChar(serialPort1.ReadByte()));
                    }

                    if (strbuf.ToString().Length > 7 && strbuf.ToString()[7] == lf)
                    {                        
                        rxdString = strbuf.ToString().Substring(0, 7);   
                        rxdDataFlag = true;
                    }

                    dACResponse = strbuf.ToString().Substring(0, strbuf.Length - 1);
                }
            }
            catch (Exception ) { ; }
        } 

        // Mandatory, triggered by search -------------------------
        public bool isFFHere()   // 'True' if FlipFlat is connected on this port
        {
            // Sends a ping and reports true only when the reply read into rxdString starts with
            // "*P"; if the ping times out, rxdString stays empty as sendCmd left it and the result
            // is false.
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();
            bool fRetCd = false;
            try
            {
                getResponse("P");   // Send ping; wait for response
            }
            catch (Exception exc) { throw exc; }   // Invalid operation at current state. **** THROWN HERE *
            if (rxdString != String.Empty && rxdString.Substring(0, 2) == "*P" && ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                fRetCd = true;
            }
            return fRetCd;
        }

        // Called from everywhere a command that gets a response is issued -------
        private FTDI.FT_STATUS parseRxdString(string rxdStr)
        {
            // Reads fixed positions: index 1 is the command letter, indexes 2-3 are stateVal and
            // 4-6 are strVal, so the text needs at least seven characters, which waitForRxData
            // ensures. Empty text gives FT_DEVICE_NOT_FOUND and an unlisted letter gives
            // FT_OTHER_ERROR; letters with no payload just return FT_OK.
            FTDI.FT_STATUS ftStatus = new FTDI.FT_STATUS();
            string strVal = String.Empty;
            string stateVal = String.Empty;

            if (rxdStr != String.Empty)
            {
                stateVal = rxdStr.Substring(2, 2);
                strVal = rxdStr.Substring(4, 3);
                switch (rxdStr.Substring(1, 1))    // First char indicates what follows in the Rx'd string
                {
                    case "V":
                        fwVersion = strVal;
                        break;
                    case "B":
                        // In response to B: return string "*004***"
                        //set brightness value read by calling "GetBrt"
                        break;
                    // Each strVal digit is a separate status: the last is cover position (0
                    // neither, 1 closed, 2 open, 3 timeout), the middle is the lamp and the first
                    // is motion. For example "012" means not moving, lamp on, cover open. Other
                    // digits leave the previous values in place.
                    case "S":
                        switch (strVal[2])
                        {
                            case '3':
                                isTimeout = true;
                                isCoverOpen = false;
                                isCoverClosed = false;
                                break;
                            case '2':
                                isCoverOpen = true;
                                isCoverClosed = false;
                                isTimeout = false;
                                break;
                            case '1':
                                isCoverOpen = false;
                                isCoverClosed = true;
                                isTimeout = false;
                                break;
                            case '0':
                                isCoverOpen = false;
                                isCoverClosed = false;
                                isTimeout = false;
                                break;
                        }
                        switch (strVal[1])
                        {
                            case '1':
                                isLightOn = true;
                                break;
                            case '0':
                                isLightOn = false;
                                break;
                        }
                        switch (strVal[0])
                        {
                            case '1':
                                isCoverMoving = true;
                                break;
                            case '0':
                                isCoverMoving = false;
                                break;
                        }
                        break;
                    case "O":
                        //return only * crlf   (query if "MOVING" at *030* in GetStatus)
                        break;
                    case "C":
                        //return only * crlf
                        break;
                    case "L":
                        //return only * crlf
                        break;
                    case "D":
                        //return only * crlf
                        break;
                    // The two stateVal characters are the product number that popAADevListUsing
                    // looks up in ProductArray.
                    case "P":                
                                prodIDNum = stateVal;
                        break;
                    case "H":
                        //return only * crlf
                        break;
                    case "R":
                        //return only * crlf
                        break;
                    case "J":
                        // TryParse writes 0 into brightness when the three characters are not a
                        // number.
                        Int32.TryParse(strVal, out brightness);
                        break;
                    default:
                        ftStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;  
                        break;
                }   
            }
            else
            {
                ftStatus = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;  
            }
            return ftStatus;
        }

        private void serialPort1_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Any serial error event surfaces as a serialPortException thrown from this handler.
            throw new serialPortException("Serial Port Error");
        }
        #endregion

        #region PrivateExceptions

        public class rxdDataException : Exception
        {
            public rxdDataException(string Message)
                :base(Message)
            {
            }
        }

        public class serialPortException : Exception
        {
            public serialPortException(string Message)
                :base(Message)
            {
            }
        }
        #endregion

        #region XL_Library
        /// <summary>
        /// Uses the same one-at-a-time gate as getResponse but has no catch; sendXLCmd clears
        /// busyFlag itself when its write throws.
        /// </summary>
        private bool getXLResponse(string cmd)
        {
            bool fRetCd = false;
            if (!busyFlag)
            {
                busyFlag = true;
                if (sendXLCmd(cmd))
                {
                    fRetCd = waitForRxdXLData();
                }
                busyFlag = false;
            }
            return fRetCd;
        }

        /// <summary>
        /// Waits in 1 ms steps for the DataReceived handler to raise rxdDataFlag or for the timer
        /// to fire, then copies strbuf minus its last character into dACResponse and parses it. The
        /// result is false on a timeout even when the earlier dACResponse still parses.
        /// </summary>
        private bool waitForRxdXLData()
        {
            bool fRetCd = false;
            rxdDataTimer.Enabled = true;
            rxdDataTimerTimeoutFlag = false;

            while (!rxdDataFlag && !rxdDataTimerTimeoutFlag)   // Wait for data pan SerialPort Event
                { Thread.Sleep(1); }
            rxdDataTimer.Enabled = false;

            // On timeout dACResponse is not refreshed and the exchange fails.
            if (!rxdDataTimerTimeoutFlag)
            {                    
                dACResponse = strbuf.ToString().Substring(0, strbuf.Length - 1);
            }
            rxdDataFlag = false;

            // strbuf is emptied even after a timeout, so a partial reply does not run into the
            // next one.
            strbuf.Remove(0, strbuf.Length);

            fRetCd = parseRxdDACString(dACResponse) && !rxdDataTimerTimeoutFlag;    // Set the field values
            return fRetCd;
        }

        /// <summary>
        /// Builds "A", the command letter, an optional "A" and the argument, then a carriage
        /// return. A "V" argument is left-padded to four digits, so "V576" becomes "AVA0576" and a
        /// bare "V" query becomes "AVA"; "X" always becomes "AX1". Any other letter is sent as "A"
        /// plus the command as given.
        /// </summary>
        private bool sendXLCmd(string cmd)
        {
            string A_OPCODE = "A";
            string m_AD0 = cmd.Substring(0, 1);
            string m_AD1 = String.Empty;
            string m_AD2 = String.Empty;

            if (cmd.Length > 1)   // We have more than ID only
               m_AD2 = cmd.Substring(1, cmd.Length - 1);  

            switch (cmd.Substring(0, 1))   // ID begins every cmd
            {
                    case "V":        // DCM: Proportional EL dimmer Valve Control
                        #region Helper function
                        if (m_AD2.Length == 1)
                            { m_AD2 = "000" + m_AD2; }
                        else if (m_AD2.Length == 2)
                            { m_AD2 = "00" + m_AD2; }
                        else if (m_AD2.Length == 3)
                            { m_AD2 = "0" + m_AD2; }
                        #endregion
                        m_AD1 = "A";
                        break;
                    case "X":        // DCM Search  -> "AX"
                        m_AD1 = String.Empty;
                        m_AD2 = "1";
                        break;
                    default:
                        break;
            }

            string cmdString = A_OPCODE + m_AD0 + m_AD1 + m_AD2 + carRet;  // Build the cmd string
            char[] printBuffer = cmdString.ToCharArray();
            int PrintLen = printBuffer.Length;
            rxdDataTimer.Enabled = false;
            rxdString = String.Empty;
            bool fRetCd = false;

            try
            {
                // Stale bytes in the port's input buffer are dropped before writing; strbuf was
                // already emptied by the previous wait.
                serialPort1.DiscardInBuffer();
                serialPort1.Write(printBuffer, 0, PrintLen);
                fRetCd = true;
            }
            catch (Exception ) { busyFlag = false; throw; }

            return fRetCd;
        }

        /// <summary>
        /// Opens serialPort1 on comName and sends the "X" search; a reply whose characters 1-2 are
        /// "X1" counts as found and the port stays open, otherwise the port is closed. An exception
        /// from the exchange closes the port before it propagates, while a failure to open
        /// propagates directly.
        /// </summary>
        private bool isXLHere(string comName)   // Return 'true' if Flat is connected & works
        {
            bool fRetCd = false;

            // Initial message exchange  **** THROWS exceptions HERE
            try
            {
                // Setting PortName throws InvalidOperationException while the port is open, for
                // example after an earlier successful search.
                serialPort1.PortName = comName;
                serialPort1.Open();
                try { getXLResponse("X"); }
                catch (Exception ) { serialPort1.Close(); throw; }
            }
            catch (Exception exc) { throw exc; }
            
            // dACResponse needs at least three characters for Substring(1, 2).
            if (dACResponse != String.Empty && dACResponse.Substring(1, 2) == "X1")
            {
                fRetCd = true;
                ffComPortName = comName;
            }
            else
            {    // Clean up
                try
                {
                    if (serialPort1.IsOpen)
                        serialPort1.Close();
                }
                catch (Exception exc) { throw exc; }
            }
            return fRetCd;
        }

        /// <summary>
        /// For an "X" reply character 2 must be "1"; for a "V" reply the digits from index 3 are
        /// parsed into brightness, which becomes 0 if they are not numeric. Empty text or any other
        /// letter returns false.
        /// </summary>
        private bool parseRxdDACString(string rxdStr)  // Parse return of 7 bit string after a CMD sent
        {
            bool fRetCd = true;
            if (rxdStr != String.Empty)
            {
                switch (rxdStr.Substring(1, 1))   // Based on cmd sent (index 1 == second char)
                {
                    case "X":   // Copy and save of a Search
                        // response should be "DCMX1\r"
                        // If not then it implies a change was made and
                        // the instrument was turned off and back on.
                        // assume the command setup in SEARCH should be saved.
                        if (rxdStr.Substring(2, 1) != "1") fRetCd = false;
                        break;
                    case "V":        // DCM: Proportional EL dimmer Valve Control
                        Int32.TryParse(rxdStr.Substring(3, rxdStr.Length - 3), out brightness);
                        break;
                    default:
                        fRetCd = false;  // This should never happen
                        break;
                }
            }
            else
                fRetCd = false;
            return fRetCd;
        }
        #endregion
        
        // Library/Wrapper Functions-----------------------------------
        private void rxdDataTimer_Tick(object sender, EventArgs e)
        {
            // Runs on a timer thread at each 50 ms interval while a wait has the timer enabled;
            // the waits only read this flag.
            rxdDataTimerTimeoutFlag = true;
        }
    }

    // Added to AaDevices{} list to collect unique product ID numbers and serial numbers
    public class device
    {
        /// <summary>
        /// Position among the devices that answered the discovery ping, starting at 0.
        /// </summary>
        private int devIndex;
        /// <summary>
        /// FTDI node ID as text.
        /// </summary>
        private string devID;
        /// <summary>
        /// Two-character product number from the ping reply; aaProdIDName below holds its
        /// ProductArray name, or the digits when the number is not listed.
        /// </summary>
        private string aaProdIDNum;
        private string aaProdIDName;
        /// <summary>
        /// COM port name from the FTDI driver, compared with the argument of ConnectOnPort(string).
        /// </summary>
        private string comPort;
        private string prodDescr;
        private string prodSerialNumber;

        /// <summary>
        /// Only the serial number is set here; popFTDevList uses the parameterless form and fills
        /// each property.
        /// </summary>
        public device(string prodSN)
        {
            prodSerialNumber = prodSN;
        }

        public device()
        { ; }

        public int DevIndex
        {
            get { return devIndex; }
            set { devIndex = value; }
        }

        public string DevID
        {
            get { return devID; }
            set { devID = value; }
        }

        public string AAProdIDNum
        {
            get { return aaProdIDNum; }
            set { aaProdIDNum = value; }
        }        

        public string AAProdIDName 
        {
            get { return aaProdIDName; }
            set { aaProdIDName = value; }
        }      

        public string ComPort
        {
            get { return comPort; }
            set { comPort = value; }
        }

        public string ProdDescr
        {
            get { return prodDescr; }
            set { prodDescr = value; }
        }

        public string ProdSerialNumber
        { 
            get { return prodSerialNumber; }
            set { prodSerialNumber = value; }
        }
    }

}
