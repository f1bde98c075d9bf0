/*
 * Tests the FlatFieldLibraryOld wrapper against simulated FTDI devices and a simulated XL dimmer.
 * It covers enumeration and search, connecting by list index or port name, cover and lamp control,
 * EEPROM and line settings, and the XL dimmer's brightness scale. Each test gets a fresh wrapper,
 * and BusTest empties the bus around each one.
 */
using System.Linq;
using FTD2XX_NET;
using RalvaLix;
using XlDimmer;
using Xunit;

namespace FlatFieldTests
{
    public class FlatFieldLibraryOldTests : BusTest
    {
        private readonly FlatFieldLibraryOld lib = new FlatFieldLibraryOld();

        [Fact]
        public void SearchesAndConnects()
        {
            Plug(new SimulatedPanel("FF1", "COM3"));
            Plug(new SimulatedDevice("UART", "COM5"));

            // The raw count and list take every FTDI device in bus order. popAADevListUsing(false)
            // keeps only the unit that answers, here the panel at COM3 as index 0.
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.getNumFTDevices());
            Assert.Equal(2u, lib.FtdiDeviceCount);
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.popFTDevList());
            Assert.Equal(new[] { "FF1", "UART" }, lib.AaDevices.Select(d => d.ProdSerialNumber));
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.popAADevListUsing(false));
            var found = Assert.Single(lib.AaDevices);
            Assert.Equal("COM3 99 Flip_Flat 0", $"{found.ComPort} {found.AAProdIDNum} {found.AAProdIDName} {found.DevIndex}");

            // Index 0 comes from the AaDevices list the search just made, and after Disconnect a
            // ping is expected to fail.
            Assert.True(lib.ConnectOnPort(0));
            Assert.True(lib.Ping());
            Assert.True(lib.Disconnect());
            Assert.False(lib.Ping());

            // Connecting by port takes the device index from the list that search made.
            Plug(new SimulatedPanel("FM", "COM6", 19, lib.FT_PROD_DESC));
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.popAADevListUsing(true));
            Assert.True(lib.ConnectOnPort(1));
            // The port name matches regardless of case. Connecting to COM3 reports product 99 and
            // index 0 from the ping search list, in which COM6 is index 1.
            Assert.True(lib.ConnectOnPort("com3"));
            Assert.Equal("99 0", $"{lib.ProdIDNum} {lib.DevIndex}");
            Assert.True(lib.Ping());
            lib.Disconnect();
        }

        [Fact]
        public void PingSearchSkipsSilentAdapters()
        {
            Plug(new SimulatedDevice("UART", "COM5"));
            Plug(new SimulatedPanel("FM", "COM6", 19, lib.FT_PROD_DESC));

            Assert.Equal(FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND, lib.popAADevListUsing(false));
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.popAADevListUsing(true));
            var found = Assert.Single(lib.AaDevices);
            Assert.Equal("COM6 19 Flat_Man 0", $"{found.ComPort} {found.AAProdIDNum} {found.AAProdIDName} {found.DevIndex}");
        }

        [Fact]
        public void ControlsThePanel()
        {
            var panel = Plug(new SimulatedPanel("FF1", "COM3"));
            // A bare port number also connects.
            Assert.True(lib.ConnectOnPort("3"));

            DriveSerialPanel(lib, panel);

            // The dots go in once, however often the version is read.
            Assert.Equal("5.1.2", lib.FwVersion);
            Assert.Equal("5.1.2", lib.FwVersion);
            lib.Disconnect();
        }

        [Fact]
        public void EepromAndSerialParams()
        {
            Plug(new SimulatedPanel("FF1", "COM3"));
            Assert.True(lib.ConnectOnPort("COM3"));

            // The panel's new FT_PROD_DESC description shows in the raw list only after the bus is
            // enumerated again.
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.readFtdiEEProm(lib.FtDevice));
            Assert.Equal(lib.AA_PROD_DESC, lib.FtEeprom.Description);
            Assert.Equal("FF1", lib.FtEeprom.SerialNumber);
            lib.FtEeprom.Description = lib.FT_PROD_DESC;
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.writeFtdiEEProm(lib.FtDevice));
            lib.getNumFTDevices();
            lib.popFTDevList();
            Assert.Equal(lib.FT_PROD_DESC, lib.AaDevices[0].ProdDescr);

            // At 250000 baud the simulated panel drops what it receives, so Ping fails until
            // setSerialParams with 0 restores a setting the panel accepts. Once disconnected, the
            // stub answers setSerialParams with a non-OK status.
            lib.FtDevice.SetBaudRate(250000);
            Assert.False(lib.Ping());
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.setSerialParams(lib.FtDevice, 0));
            Assert.True(lib.Ping());
            lib.Disconnect();
            Assert.NotEqual(FTDI.FT_STATUS.FT_OK, lib.setSerialParams(lib.FtDevice, 0));
        }

        [Fact]
        public void DrivesTheXlDimmer()
        {
            // The dimmer links COM9 in the working directory to a pseudo-terminal. The using
            // declaration removes the link and closes the terminal at the end of the test.
            using var dimmer = new SimulatedDimmer("COM9");

            Assert.True(lib.ConnectToXL("9"));
            Assert.Equal("COM9", lib.FfComPortName);
            lib.Brightness_XL = 128;
            Assert.True(lib.TurnOn_XL());
            // Brightness 128 reaches the dimmer as level 576, and XLValue reads that level back.
            Assert.Equal(576, dimmer.Level);
            Assert.True(lib.IsLightOn_XL);
            Assert.Equal(576, lib.XLValue);
            Assert.True(lib.TurnOff_XL());
            Assert.Equal(0, dimmer.Level);
            Assert.False(lib.IsLightOn_XL);
        }

        /// <summary>
        /// The expected levels do not lie on one straight line. From 1 to 254 they run from 350 to
        /// 800, while 0 gives 0 and 255 gives 1000.
        /// </summary>
        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 350)]
        [InlineData(254, 800)]
        [InlineData(255, 1000)]
        public void TurnOnXlMapsOntoTheDimmerScale(int brightness, int level)
        {
            using var dimmer = new SimulatedDimmer("COM9");
            Assert.True(lib.ConnectToXL("COM9"));

            lib.Brightness_XL = brightness;
            lib.TurnOn_XL();
            Assert.Equal(level, dimmer.Level);
        }
    }
}
