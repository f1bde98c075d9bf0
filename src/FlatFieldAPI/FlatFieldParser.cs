/*
 * Defines the flat-field device contract and a base class that turns each query or action into a
 * one-letter serial command. Every public getter and action calls the abstract SendAndGetResponse,
 * and the shown subclass hands each reply to ParseReceivedString, which updates the private caches
 * that the getters then return. A value is only as fresh as the last parsed reply: when a send
 * returns without a parsed reply, the getter returns whatever an earlier reply left in the cache.
 * Each reply is decoded by position: the command letter is at index 1, two digits are at indices
 * 2–3 and three characters are at indices 4–6.
 */
using System;
using FTD2XX_NET;
using System.Timers;
using System.Runtime.InteropServices;

namespace FlatFieldAPI
{
    public interface IFlatFielder : IDisposable
    {
        ProductArray DeviceType { get; }

        IDevice MinotroData { get; }

        string FirmwareVersion { get; }

        bool Connected { get; set; }

        bool CanFlip { get; }

        bool HasLamp { get; }

        CoverStates CoverState { get; }

        bool LampOn { get; }

        bool Moving { get; }

        int Brightness { get; }

        string LibVersion { get; }
        void Halt();
        void Resume();
        /// <summary>
        /// Determine if the device is present
        /// </summary>
        /// <returns>If a command is sent and recognized, true</returns>
        bool Ping ( );
        void OpenCover ( );
        void CloseCover ( );
        void LightOff ( );
        void LightOn ( );
        void SetBrightness ( int level );
    }//IFlatFielder

    public enum CoverStates
    {
        Open = 0,
        Closed = 1,
        Opening = 2,
        Closing = 3,
        Timeout = 4,
        Unknown = 5,
        Moving = 6
    }

    /// <summary>
    /// Values equal the two-digit code in a probe reply, so "*P99…" yields Flip_Flat and "*P19…"
    /// yields Flat_Man. The same number is stored as text in IDevice.AAProdIDNum.
    /// </summary>
    public enum ProductArray
    {
        Flip_Flat = 99,
        Flat_Man = 19,
        Flat_Man_XL = 10,
        Flat_Man_XL2 = 20,
        Flat_Man_L = 15,
        Flip_Mask = 98,
        Unknown = 0
    }//ProductArray

    /// <summary>
    /// Describes one enumerated USB serial device. AAProdIDNum holds the ProductArray code as a
    /// decimal string and AAProdIDName holds its enum name.
    /// </summary>
    public interface IDevice
    {
        int DevIndex { get; set; }

        uint DevID { get; set; }

        string AAProdIDNum { get; set; }

        string AAProdIDName { get; set; }

        string ComPort { get; set; }

        string ProdDescr { get; set; }

        string ProdSerialNumber { get; set; }
    }

    /// <summary>
    /// Subclasses supply the transport in SendAndGetResponse, and the caches change only when they
    /// pass replies to ParseReceivedString.
    /// </summary>
    public abstract class FlatFieldParser : IFlatFielder
    {
        #region Members and Properties

        public ProductArray DeviceType
        {
            get
            {
                // The probe reply goes through ParseReceivedString, which sets deviceTypeCache via
                // the private setter below, so each read costs one round trip.
                Ping();//Make sure we are probing the unit

                return deviceTypeCache;
            }
            // Also writes the numeric code into MinotroData so the device record matches.
            private set
            {
                if (MinotroData != null)
                {
                    MinotroData.AAProdIDNum = ((int)value).ToString();
                }
                deviceTypeCache = value;
            }//set
        }

        public abstract IDevice MinotroData { get; set; }

        /// <summary>
        /// These caches are written only by ParseReceivedString and keep their initial values until
        /// the matching reply arrives. For example, Brightness reads 0 if the J command never gets
        /// a reply.
        /// </summary>
        short brightnessCache = 0;

        bool isLightOn = false;

        string fwVersion = "Unknown";

        bool movingCache = false;

        CoverStates coverStateCache = CoverStates.Unknown;

        ProductArray deviceTypeCache = ProductArray.Unknown;

        public abstract string LibVersion { get; }
        public abstract void Dispose();
        #endregion

        #region API

        public abstract bool Connected { get; set; }

        public bool CanFlip
        {
            get
            {
                // Reading DeviceType sends a probe, so this check also costs a serial round trip.
                return DeviceType switch
                {
                    ProductArray.Flip_Flat or ProductArray.Flip_Mask => true,
                    _ => false,
                };
            }
        }

        public bool HasLamp
        {
            get
            {
                // Flat_Man_XL2 and Flip_Mask fall to the default case, so they report no lamp
                // here.
                return DeviceType switch
                {
                    ProductArray.Flat_Man or ProductArray.Flat_Man_L or ProductArray.Flat_Man_XL or ProductArray.Flip_Flat => true,
                    _ => false,
                };
            }
        }

        public CoverStates CoverState
        {
            get
            {
                // One status reply carries the motion, lamp and cover digits. CoverState, Moving
                // and LampOn each send their own S command, so reading all three costs three round
                // trips.
                SendAndGetResponse("S");
                return coverStateCache;
            }
            private set
            {
                coverStateCache = value;
            }
        }

        public bool Moving
        {
            get
            {
                SendAndGetResponse("S");            
                return movingCache;
            }
            private set { movingCache = value; }
        }

        public int Brightness
        {
            get
            {
                SendAndGetResponse("J");           
                return brightnessCache;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                // The firmware version is the three-character tail of the V reply, so "*V00123"
                // gives "123".
                SendAndGetResponse("V");
                return fwVersion;
            }
            private set
            {
                fwVersion = value;
            }
        }

        public bool LampOn
        {
            get
            {
                SendAndGetResponse("S");
                return isLightOn;
            }
        }

        public void Halt()
        {
            SendAndGetResponse("H");
        }
        public bool Ping ( )
        {
            // Returns false if the write fails or if the reply's command letter is not recognised
            // by ParseReceivedString.
            return SendAndGetResponse ( "P" ) ;
        }
        public void Resume()
        {
            SendAndGetResponse("R");            
        }


        public void OpenCover()
        {
            SendAndGetResponse("O");
        }

        public void CloseCover()
        {
            SendAndGetResponse("C");
        }

        public void LightOff()
        {
            SendAndGetResponse("D");
        }

        public void LightOn()
        {
            SendAndGetResponse("L");
        }

        /// <summary>
        /// Pads the level to three digits and caps it at 255. For example, 5 sends "B005", 42 sends
        /// "B042" and 300 sends "B255". Because the command is four characters long, sendCmd adds
        /// no further padding.
        /// </summary>
        public void SetBrightness(int level)
        {
            string lv = level.ToString();
            
            if (lv.Length==1)
                lv = "00" + lv;

            if (lv.Length==2)
                lv = "0" + lv;

            if (System.Convert.ToInt16(lv) > 255)
                lv = "255";

             SendAndGetResponse(("B" + lv));
        }
        #endregion

        #region Local Methods
        /// <summary>
        /// Decodes one reply. For "*P99000", index 1 picks the P case, dd is "99" and tail is
        /// "000". Returns false for an empty string or an unknown letter, and true otherwise. A
        /// non-empty reply shorter than seven characters makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected bool ParseReceivedString(string rxdStr)
        {
            string tail = string.Empty;
            string dd = string.Empty;

            if (rxdStr != string.Empty)
            {
                dd = rxdStr.Substring(2, 2);
                tail = rxdStr.Substring(4, 3);

                switch (rxdStr.Substring(1, 1))
                {
                    case "V": //Get Revision
                        FirmwareVersion = tail;
                        break;

                    case "B": //Set Brightness
                        break;

                    case "S": //Request Status
                        #region Status
                        // The tail is read right to left. tail[2] is the cover: 0 is Unknown, 1
                        // Closed, 2 Open and 3 Timeout. tail[1] is the lamp and tail[0] is motion.
                        // For tail "012" the cover becomes Open, the lamp on and Moving false.
                        // Digits outside these cases leave the cached value unchanged.
                        switch (tail[2])
                        {
                            case '3':
                                CoverState = CoverStates.Timeout;
                                break;

                            case '2':
                                CoverState = CoverStates.Open;
                                break;

                            case '1':
                                CoverState = CoverStates.Closed;
                                break;
                            case '0':
                                CoverState = CoverStates.Unknown;
                                break;

                            default:
                                break;
                        }//switch

                        switch (tail[1])
                        {
                            case '1':
                                isLightOn = true;
                                break;

                            case '0':
                                isLightOn = false;
                                break;
                        }//switch

                        switch (tail[0])
                        {
                            case '1':
                                Moving = true;
                                break;

                            case '0':
                                Moving = false;
                                break;
                        }//switch
                        #endregion
                        break;

                    case "O": //Open Cover
                        break;

                    case "C": //Close Cover
                        break;

                    case "L": //Lamp On
                        break;

                    case "D": //Lamp Off
                        break;

                    case "P": //Probe for hardware
                        #region Get hardware ID
                        // Any two-digit number is cast directly, so a code outside the enum gives
                        // an unnamed ProductArray value. Non-digit text makes Convert.ToInt32
                        // throw FormatException.
                        DeviceType = (ProductArray)Convert.ToInt32(dd);
                        #endregion
                        break;

                    case "H": //Halt motion
                        break;

                    case "J": //Commanded brightness
                        // For example, tail "128" gives 128. If the tail is not a number, TryParse
                        // writes 0 into brightnessCache.
                        Int16.TryParse(tail, out brightnessCache);
                        break;

                    default:
                        return false;
                }//switch
            }//if
            else
            {
                return false;
            }
            return true;
        }

        #endregion

        #region Abstract methods

        /// <summary>
        /// In LanlezoClassic, true means the command was written, a reply was read and
        /// ParseReceivedString accepted it.
        /// </summary>
        protected abstract bool SendAndGetResponse(string cmd);
        #endregion
    }//class

}//namespace
