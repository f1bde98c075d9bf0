/*
 * Tests what FlatFieldProvider's discovery puts in its static AaDevices list from the simulated
 * bus: which units it keeps, their order, product code, name and index, with and without the ping
 * search. Once the bus is empty, discovery gives FT_DEVICE_NOT_FOUND and an empty list.
 */
using System.Linq;
using FTD2XX_NET;
using Jalrobex.Minotro;
using Xunit;

namespace FlatFieldTests
{
    public class DiscoveryTests : BusTest
    {
        private static string[] Listed() =>
            FlatFieldProvider.AaDevices.Select(d => $"{d.ComPort} {d.AAProdIDNum} {d.AAProdIDName} {d.DevIndex}").ToArray();

        [Fact]
        public void FindFlatFieldDevicesKeepsOnlyConfirmedUnits()
        {
            Plug(new SimulatedPanel("FF1", "COM3"));
            Plug(new SimulatedDmxPanel("XL2", "COM4"));
            Plug(new SimulatedDevice("UART", "COM5"));
            // This panel carries FT_PROD_DESC, so only the ping search is expected to list it. The
            // first run lists COM3 and COM4, and the second adds COM6 at index 2.
            Plug(new SimulatedPanel("FM", "COM6", 19, FlatFieldProvider.FT_PROD_DESC));

            Assert.Equal(FTDI.FT_STATUS.FT_OK, FlatFieldProvider.FindFlatFieldDevices(false));
            Assert.Equal(new[] { "COM3 99 Flip_Flat 0", "COM4 20 Flat_Man_XL2 1" }, Listed());

            Assert.Equal(FTDI.FT_STATUS.FT_OK, FlatFieldProvider.FindFlatFieldDevices(true));
            Assert.Equal(new[] { "COM3 99 Flip_Flat 0", "COM4 20 Flat_Man_XL2 1", "COM6 19 Flat_Man 2" }, Listed());

            FTDI.Devices.Clear();
            Assert.Equal(FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND, FlatFieldProvider.FindFlatFieldDevices(true));
            Assert.Empty(FlatFieldProvider.AaDevices);
        }

        [Fact]
        public void RawListHoldsOnlyFtdiIds()
        {
            Plug(new SimulatedDevice("UART", "COM5"));
            // Its ID differs from the adapter default 0x04036001, so it counts toward
            // FtdiDeviceCount but stays out of the raw list.
            Plug(new SimulatedPanel("OTHER", "COM7") { ID = 0x12345678 });

            Assert.Equal(FTDI.FT_STATUS.FT_OK, FlatFieldProvider.getNumFTDevices());
            Assert.Equal(2u, FlatFieldProvider.FtdiDeviceCount);
            Assert.Equal(FTDI.FT_STATUS.FT_OK, FlatFieldProvider.popFTDevList());
            Assert.Equal(new[] { "UART COM5" }, FlatFieldProvider.AaDevices.Select(d => $"{d.ProdSerialNumber} {d.ComPort}"));
        }
    }
}
