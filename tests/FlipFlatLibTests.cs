/*
 * Tests the FlipFlatLib wrapper on the simulated bus: searching, and connecting by port name or
 * list index. It also covers cover and lamp control on a serial panel and on a DMX panel, and
 * failure where no panel answers.
 */
using FTD2XX_NET;
using RalvaLix;
using Xunit;

namespace FlatFieldTests
{
    public class FlipFlatLibTests : BusTest
    {
        private readonly FlipFlatLib lib = new FlipFlatLib();

        [Fact]
        public void WrapperFindsAndConnectsAPanel()
        {
            Plug(new SimulatedPanel("FF1", "COM3"));
            Plug(new SimulatedDevice("UART", "COM5"));

            // Only the serial panel answers the search, so the plain adapter at COM5 is left out.
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.popAADevListUsing(false));
            var found = Assert.Single(lib.AaDevices);
            Assert.Equal("COM3 99 0", $"{found.ComPort} {found.AAProdIDNum} {found.DevIndex}");

            Assert.True(lib.ConnectOnPort("COM3"));
            Assert.True(lib.isFFHere());
            Assert.Equal("COM3", lib.FfComPortName);
            Assert.Equal(0, lib.DevIndex);
            Assert.Equal("99", lib.ProdIDNum);
            Assert.True(lib.Disconnect());
            Assert.False(lib.isFFHere());

            Assert.True(lib.ConnectOnPort(0));
            Assert.True(lib.isFFHere());

            // The index is the one the ping search lists, not the raw FTDI order with COM5 in it.
            Plug(new SimulatedPanel("FF8", "COM8", 99, lib.FT_PROD_DESC));
            Assert.Equal(FTDI.FT_STATUS.FT_OK, lib.popAADevListUsing(true));
            Assert.True(lib.ConnectOnPort(1));
            Assert.Equal("COM8 1", $"{lib.FfComPortName} {lib.DevIndex}");
            lib.Disconnect();
        }

        [Fact]
        public void WrapperControlsASerialPanel()
        {
            var panel = Plug(new SimulatedPanel("FF1", "COM3"));
            Assert.True(lib.ConnectOnPort("COM3"));

            DriveSerialPanel(lib, panel);
            Assert.Equal("512", lib.FwVersion);
            lib.Disconnect();
        }

        [Fact]
        public void WrapperControlsADmxPanel()
        {
            var panel = Plug(new SimulatedDmxPanel("XL2", "COM4"));
            Assert.True(lib.ConnectOnPort("COM4"));

            // The DMX panel has no cover, yet each cover call returns true. The state reads closed
            // and never open, moving or timed out.
            Assert.True(lib.OpenCover());
            Assert.True(lib.Halt());
            Assert.True(lib.Resume());
            Assert.True(lib.CloseCover());
            Assert.True(lib.IsCoverClosed);
            Assert.False(lib.IsCoverOpen || lib.IsCoverMoving || lib.IsTimeout);

            Assert.True(lib.TurnLightOn());
            lib.Brightness = 180;
            // Brightness 180 arrives unchanged on DMX channel 1, which drops to 0 once the lamp is
            // turned off.
            Assert.Equal(180, panel.Level);
            Assert.True(lib.IsLightOn);
            Assert.Equal(180, lib.Brightness);
            Assert.True(lib.TurnLightOff());
            Assert.Equal(0, panel.Level);
            Assert.False(lib.IsLightOn);
            // The DMX panel answers nothing, so the firmware and product code here are fixed
            // values.
            Assert.Equal("1.0.0", lib.FwVersion);
            Assert.Equal("20", lib.ProdIDNum);
            lib.Disconnect();
        }

        [Theory]
        [InlineData("3")]
        [InlineData("com3")]
        [InlineData("COM3")]
        public void ConnectOnPortTakesTheNumberOrTheName(string port)
        {
            // COM4 is plugged first, so the panel at COM3 must be picked by its port, not by its
            // position.
            Plug(new SimulatedPanel("FF4", "COM4"));
            Plug(new SimulatedPanel("FF3", "COM3"));

            Assert.True(lib.ConnectOnPort(port));
            Assert.Equal("COM3", lib.FfComPortName);
            lib.Disconnect();
        }

        [Fact]
        public void ConnectOnPortWithoutAPanelFails()
        {
            Plug(new SimulatedPanel("FF3", "COM3"));
            Plug(new SimulatedDevice("UART", "COM5"));

            // The adapter at COM5 never answers, and no list made from this bus reaches index 7,
            // so both calls fail.
            Assert.False(lib.ConnectOnPort("COM5"));
            Assert.False(lib.ConnectOnPort(7));
        }
    }
}
