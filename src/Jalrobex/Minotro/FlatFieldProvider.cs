/*
 * Discovers flat-field panels on FTDI USB serial chips and builds the matching IFlatFielder.
 * popFTDevList fills AaDevices with each attached chip that has a serial number, a description and
 * the expected device ID, opening each chip briefly to record its COM port. FindFlatFieldDevices
 * then narrows that list: Flat Fielder chips, and generic FT232R chips when ping is set, are kept
 * only if they answer a probe, while Flat Fielder 2 chips are kept as Flat_Man_XL2 without a
 * probe. All of this goes through one static FTDI handle, and each device is opened, queried and
 * closed before the next.
 */
using System;
using System.Collections.Generic;
using FlatFieldAPI;
using FTD2XX_NET;

namespace Jalrobex.Minotro
{
    public class FlatFieldProvider
    {
        private static FTDI ftDevice  = new FTDI();
        
        public const string AA_PROD_DESC = "Flat Fielder";
        public const string AA_DMX_DESC = "Flat Fielder 2";
        public const string FT_PROD_DESC = "FT232R USB UART";

        /// <summary>
        /// Set by the last getNumFTDevices call. popFTDevList sizes its info array from it.
        /// </summary>
        public static uint FtdiDeviceCount = 0;        

        /// <summary>
        /// Holds every candidate after popFTDevList, and only confirmed panels after
        /// FindFlatFieldDevices replaces the list object.
        /// </summary>
        public static List<MinotroDevice> AaDevices = new List<MinotroDevice> ( ) ;
        
        /// <summary>
        /// Chooses the implementation by USB description. Exactly "Flat Fielder 2" gets FlatManXL2;
        /// any other description, including null, gets LanlezoClassic.
        /// </summary>
        public static IFlatFielder GetFlatFielder( MinotroDevice device)
        {
            if (device.ProdDescr == AA_DMX_DESC)
            {
                return new FlatManXL2(device);
            }
            else
            {
                return new LanlezoClassic(device);
            }
        }

         /// <summary>
         /// Returns FT_OK when at least one panel is confirmed and FT_DEVICE_NOT_FOUND otherwise.
         /// The exception is a failure to count or list the chips, whose status is returned as is.
         /// An exception in the Flat Fielder 2 branch propagates to the caller.
         /// </summary>
         public static FTDI.FT_STATUS FindFlatFieldDevices (bool ping)
         {
            string comPort;
            List<MinotroDevice> aaList = new List<MinotroDevice> ( ) ;
             int devIndex = 0;
 
             var ftStatus = getNumFTDevices ( ) ;
 
             if ( ftStatus != FTDI.FT_STATUS.FT_OK )
                 return ftStatus;
 
             // Populate the FtDevList
             ftStatus = popFTDevList ( ) ;
 
             if ( ftStatus != FTDI.FT_STATUS.FT_OK ) return ftStatus;
 
             if ( AaDevices != null )
             {
                 for ( int i = 0 ; i < AaDevices.Count ; i++ )
                 {
                     //Look for Flat Man PRO
                     MinotroDevice flDevice = AaDevices[ i ];
 
                     // With ping false, only chips described as Flat Fielder are probed. With ping
                     // true, generic FT232R chips are probed as well.
                     if ( flDevice.ProdDescr == AA_PROD_DESC || (ping && (flDevice.ProdDescr == FT_PROD_DESC)))
                     {
                         //Flat Man Pro or an FTDI chip we might be able to ping
                         try
                         {
                             ftStatus = FtDevice.OpenBySerialNumber ( flDevice.ProdSerialNumber ) ;

                             // A continue inside the try still runs the finally block, so the
                             // handle is closed before the next device.
                             if ( ftStatus != FTDI.FT_STATUS.FT_OK )
                                 continue;

                             ftStatus = FtDevice.GetCOMPort ( out comPort ) ;

                             if ( ftStatus != FTDI.FT_STATUS.FT_OK )
                                 continue;

                             flDevice.ComPort = comPort;

                             // Waits 100 ms after opening the port, before the probe is sent.
                             System.Threading.Thread.Sleep(100);

                             // This constructor wraps the already-open handle and has no
                             // MinotroData, so the probe fills only the new object's own cache.
                             // The result is copied into flDevice below.
                             LanlezoClassic flatMan = new LanlezoClassic(FtDevice);
                             // isFFHere sends P and checks that the raw reply starts with "*P".
                             // Reading DeviceType afterwards sends a second probe. A silent device
                             // throws TimeoutException, which the catch turns into a skip.
                             if (flatMan.isFFHere())
                             {
                                 //Have a FlatMan
                                 flDevice.AAProdIDNum = ((int)flatMan.DeviceType).ToString();
                                 // DevIndex counts only confirmed devices across both branches, so
                                 // the indices run 0, 1, 2 in discovery order.
                                 flDevice.DevIndex = devIndex++;

                                 // Converts the stored code back to the enum name, so "99" becomes
                                 // "Flip_Flat".
                                 flDevice.AAProdIDName = ((ProductArray)int.Parse(flDevice.AAProdIDNum)).ToString();

                                 aaList.Add(flDevice);
                             }
                         }
                         catch(Exception)
                         {
                             continue;
                         }
                         finally
                         {
                             FtDevice.Close();
                         }
                     }
                     else if (flDevice.ProdDescr == AA_DMX_DESC)
                     {
                         try
                         {
                             // Look for the Flat Man XL2
                             ftStatus = FtDevice.OpenBySerialNumber(flDevice.ProdSerialNumber);

                             if (ftStatus != FTDI.FT_STATUS.FT_OK)
                                 continue;

                             ftStatus = FtDevice.GetCOMPort(out comPort);

                             if (ftStatus != FTDI.FT_STATUS.FT_OK)
                                 continue;

                             flDevice.ComPort = comPort;

                             System.Threading.Thread.Sleep(100);

                             //Have a FlatMan
                             flDevice.AAProdIDNum = ((int)ProductArray.Flat_Man_XL2).ToString();
                             flDevice.DevIndex = devIndex++;

                             flDevice.AAProdIDName = ((ProductArray)int.Parse(flDevice.AAProdIDNum)).ToString();

                             aaList.Add(flDevice);
                         }
                         catch (Exception)
                         {
                             // Unlike the first branch, an exception here leaves the search and
                             // reaches the caller, after the finally block closes the handle.
                             throw;
                         }
                         finally
                         {
                             FtDevice.Close();
                         }                         
                     }

                 }// for

                 //Swap over the list
                 AaDevices.Clear();
                 // Unprobed and unanswered chips drop out, because the candidate list is emptied
                 // and replaced by the confirmed one.
                 AaDevices = aaList;
             }

            // An empty result gives FT_DEVICE_NOT_FOUND; a found device gives OK, whatever the last
            // entry's status was.
            if (AaDevices.Count==0)
            {
                ftStatus = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            else
            {
                ftStatus = FTDI.FT_STATUS.FT_OK;
            }

 
             return ftStatus;
         }//FindFlatFieldDevices

         # region Local methods
         /// <summary>
         /// Gets the number of devices visible to the FTDI driver
         /// </summary>
         /// <returns>FT_STATUS.FT_OK if the call was successful</returns>
         public static FTDI.FT_STATUS getNumFTDevices ( )
         {
             uint numDevs = 0 ;

             FTDI.FT_STATUS ftStatus = FtDevice.GetNumberOfDevices ( ref numDevs ) ;
             // The count is stored whatever the status, and callers read FtdiDeviceCount
             // afterwards.
             FtdiDeviceCount = numDevs;

             return ftStatus;
         }//getNumFTDevices

         /// <summary>
         /// Recreates the shared handle if the static field is ever null.
         /// </summary>
         private static FTDI FtDevice => ftDevice ??= new FTDI();

         /// <summary>
         /// Gets a list of all FT232R chips and populates the FtDevList array
         /// </summary>
         /// <returns>OK if the FT232R devices can all be gathered</returns>
         public static FTDI.FT_STATUS popFTDevList ( )
         {
             // Clearing first means an early return leaves AaDevices empty.
             AaDevices.Clear();
             FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;

             //Get Number of Attached devices
             getNumFTDevices ( );

             // With no chips attached, this returns FT_DEVICE_NOT_FOUND. The count call's own
             // status is not checked.
             if (FtdiDeviceCount == 0)
                 return ftStatus;


             FTDI.FT_DEVICE_INFO_NODE[] ds = new FTDI.FT_DEVICE_INFO_NODE[FtdiDeviceCount];

             ftStatus = FtDevice.GetDeviceList(ds);

             if (ftStatus != FTDI.FT_STATUS.FT_OK) return ftStatus;
             
             foreach (FTDI.FT_DEVICE_INFO_NODE device in ds)
             {
                 MinotroDevice devInfo =  new MinotroDevice();
                 devInfo.DevID = device.ID;
                 devInfo.ProdSerialNumber = device.SerialNumber;
                 devInfo.ProdDescr = device.Description;

                 //Check for good SN, descr and ID.  
                 //Use a partially hard coded ID because the ID info the TYPE are changeable, but VID and PID are constant
                 if (devInfo.ProdSerialNumber != string.Empty && devInfo.ProdDescr != string.Empty && devInfo.DevID == 67330049)
                 {
                     //Get Port number
                     ftStatus = FtDevice.OpenBySerialNumber(devInfo.ProdSerialNumber);

                     // A chip that cannot be opened, or whose COM port cannot be read, is closed
                     // and left out of AaDevices.
                     if (ftStatus != FTDI.FT_STATUS.FT_OK)
                     {
                         FtDevice.Close();
                         continue;
                     }
                     else if ((ftStatus = FtDevice.GetCOMPort(out var port)) != FTDI.FT_STATUS.FT_OK)
                     {
                         FtDevice.Close();
                         continue;
                     }
                     else
                     {
                         devInfo.ComPort = port;
                     }
                     FtDevice.Close();
                     AaDevices.Add(devInfo);
                 }

             }//foreach
             

             // Returns OK once the list was read, even if no chip matched the filter or every open
             // failed.
             return FTDI.FT_STATUS.FT_OK;//All OK

         }//popFTDevList
         #endregion

    }//class
}//namespace
