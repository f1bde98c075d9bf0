/*
 * Holds the properties of one FTDI device. Discovery fills in the serial number, description, ID
 * and COM port, then adds the product code, name and index once a panel is confirmed.
 */
using FlatFieldAPI;

namespace Jalrobex.Minotro
{
    public class MinotroDevice : IDevice
    {
        public MinotroDevice() 
        {
        }
        public MinotroDevice(string prodSN) 
        {
            ProdSerialNumber = prodSN;
        }
        public int DevIndex { get; set; }

        public uint DevID { get; set; }

        public string AAProdIDNum { get; set; }

        public string AAProdIDName { get; set; }

        public string ComPort { get; set; }

        public string ProdDescr { get; set; }

        public string ProdSerialNumber { get; set; }

    }
}
