/*
 * Wraps flat-field device access: discovery goes to static FlatFieldProvider members, and once
 * ConnectOnPort picks a device, the cover, lamp, brightness, status and firmware calls go to the
 * IFlatFielder that GetFlatFielder returns. Status properties read flatFielder's members directly,
 * and this class sends nothing itself. flatFielder stays null until a ConnectOnPort call finds a
 * device, so the device members need a successful connect first. The constructor only records the
 * assembly and FTDI DLL versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Security.Permissions;
using System.Diagnostics;
using System.Timers;
using System.Threading;
using System.IO.Ports;
using System.Reflection;
using FTD2XX_NET;
using Jalrobex.Minotro;

namespace RalvaLix
{
    public class FlipFlatLib
    {
        const char carRet = '\r';
        const char lf = '\n';
        /// <summary>
        /// Set only by ConnectOnPort; a later ConnectOnPort that finds no match keeps the previous
        /// fielder.
        /// </summary>
        private FlatFieldAPI.IFlatFielder flatFielder;

        private const string AA_PROD_DESCR = "Flat Fielder";
        private const string FT_PROD_DESCR = "FT232R USB UART";

        private string aALibVersion;
        private string rxdString = String.Empty;
        private string dACResponse = String.Empty;
        private bool rxdDataFlag = false;
        private bool busyFlag = false;
        private bool rxdDataTimerTimeoutFlag = false;
        private StringBuilder strbuf = new StringBuilder();
        /// <summary>
        /// Both stay "Not Found" when the DLL file cannot be found by its relative name.
        /// </summary>
        private string fTD2XX_NETVersion = "Not Found";
        private string fTD2XXDLLVersion = "Not Found";

        public FlipFlatLib()
        {
            try
            {
                aALibVersion = string.Format("Version {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());

                FileVersionInfo fileVersionInfo;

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
        /// IsCoverOpen, IsCoverClosed and IsTimeout each compare the one CoverState value, so at
        /// most one of them is true at a time.
        /// </summary>
        public bool IsCoverOpen
        {
            get {
                return (flatFielder.CoverState == FlatFieldAPI.CoverStates.Open);
            }
        }

        public bool IsCoverClosed
        {
            get { return (flatFielder.CoverState == FlatFieldAPI.CoverStates.Closed); }
        }

        public bool IsCoverMoving
        {
            get { return flatFielder.Moving; }
        }

        public bool IsTimeout
        {
            get
            {
                return (flatFielder.CoverState == FlatFieldAPI.CoverStates.Timeout);
            }
        }

        public bool IsLightOn
        {
            get
            {
                return flatFielder.LampOn;
            }
        }

        public int Brightness
        {
            get
            {
                return flatFielder.Brightness;
            }
            set
            {
                flatFielder.SetBrightness(value);
            }
        }

        public string FwVersion
        {
            get
            {
                return flatFielder.FirmwareVersion;
            }
        }

        public string FfComPortName
        {
            // Port, index and product number come from the MinotroData of the connected device.
            get { return flatFielder.MinotroData.ComPort;  }
        }

        public int DevIndex
        {
            get { return flatFielder.MinotroData.DevIndex; }
        }

        public string ProdIDNum
        {
            get { return flatFielder.MinotroData.AAProdIDNum; }
        }

        public List<MinotroDevice> AaDevices
        {
            get { return FlatFieldProvider.AaDevices;  }
        }

        #region libMethods

        public FTDI.FT_STATUS getNumFTDevices()
        {
            return FlatFieldProvider.getNumFTDevices();
        }

        public FTDI.FT_STATUS popFTDevList()
        {
            return FlatFieldProvider.popFTDevList();
        }

        // Used to check for Flip Flat -----------------------------------
        public FTDI.FT_STATUS popAADevListUsing(bool ping)
        {
            return FlatFieldProvider.FindFlatFieldDevices(ping);
        }

        /// <summary>
        /// Cover and lamp commands return true whatever happens on the device; only Ping reports a
        /// result.
        /// </summary>
        public bool OpenCover()
        {
            flatFielder.OpenCover();
            return true;
        }

        public bool CloseCover()
        {
            flatFielder.CloseCover();
            return true;
        }

        public bool TurnLightOn()
        {
            flatFielder.LightOn();
            return true;
        }

        public bool TurnLightOff()
        {
            flatFielder.LightOff();
            return true;
        }

        public bool Halt()
        {
            flatFielder.Halt();
            return true;
        }

        public bool Resume()
        {
            flatFielder.Resume();
            return true;
        }

        public bool Ping()
        {
            return flatFielder.Ping();
        }

        // List index is 0 based. Index is used for multipul FlipFlat support
        public bool ConnectOnPort(int listIndex)
        {
            bool returnStatus = false;

            // The flat-field search with ping is run before indexing, so listIndex is the DevIndex
            // that search gives.
            popAADevListUsing(true);

            // An index outside the list leaves flatFielder unchanged and returns false; otherwise
            // the selected device is connected and the result says whether it is.
            if (listIndex >= 0 && listIndex < AaDevices.Count)
            {
                flatFielder = FlatFieldProvider.GetFlatFielder(AaDevices[listIndex]);
                flatFielder.Connected = true;
                // Connected is read back after being set, so the result reflects whether the
                // fielder took the connection.
                returnStatus = flatFielder.Connected;
            }                
            return returnStatus;
        }

        // Mandatory parameter is the com port that the FlipFlat is connected on -----------
        public bool ConnectOnPort(string comport)
        {
            // For example "5" becomes "COM5"; discovery here runs without ping.
            comport = comport.ToUpper();

            // Test for leading 3 chars "com" in the com port string. Inser if not there 
            if (!comport.StartsWith("C"))
                comport = "COM" + comport;

            // Populate the device list
            popAADevListUsing(false);

            // Get the serial number of the device that matches the comPort
            if (AaDevices != null)
            {
                foreach (MinotroDevice dev in AaDevices)
                {
                    if (dev.ComPort == comport)
                    {
                        flatFielder = FlatFieldProvider.GetFlatFielder(dev);
                        flatFielder.Connected = true;
                    }
                }
            }
            // If no entry matched, this still returns true when a fielder from an earlier
            // connection is still connected.
            return flatFielder != null && flatFielder.Connected;
        }

        public bool Disconnect()
        {
            // Needs a fielder from an earlier ConnectOnPort; it only clears Connected and always
            // returns true.
            flatFielder.Connected = false;
            return true;
        }

        public bool isFFHere()   // 'True' if FlipFlat is connected and responds
        {
            return flatFielder.Ping();   // Send ping; wait for response         
        }
        #endregion
    }
}
