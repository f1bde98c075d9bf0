/*
 * Tests the IFlatFielder objects that FlatFieldProvider.GetFlatFielder builds: a LanlezoClassic
 * for the serial panel and a FlatManXL2 for the DMX panel. The tests check connecting and
 * identifying, cover travel with halt and resume, and how the status reply maps to cover and lamp
 * state. They also cover brightness encoding, a unit that never answers, EEPROM relabelling, and
 * channel 1 of the DMX frame. The connected object is kept in a field so Dispose can release it
 * before the bus is emptied.
 */
using System;
using System.Threading;
using FlatFieldAPI;
using FTD2XX_NET;
using Jalrobex.Minotro;
using Xunit;

namespace FlatFieldTests
{
    public class MinotroTests : BusTest
    {
        private IFlatFielder flatFielder;

        /// <summary>
        /// Plugs the device in, finds it and connects to it, as a caller does.
        /// </summary>
        private IFlatFielder Connect(SimulatedDevice device, bool ping = false)
        {
            Plug(device);
            FlatFieldProvider.FindFlatFieldDevices(ping);
            flatFielder = FlatFieldProvider.GetFlatFielder(FlatFieldProvider.AaDevices[0]);
            flatFielder.Connected = true;
            return flatFielder;
        }

        public override void Dispose()
        {
            // The field is null when a test fails before Connect or GetFlatFielder assigns it.
            flatFielder?.Dispose();
            base.Dispose();
        }

        [Fact]
        public void SerialPanelConnectsAndIdentifies()
        {
            var ff = Connect(new SimulatedPanel("FF1", "COM3") { Firmware = "513" });

            Assert.IsType<LanlezoClassic>(ff);
            Assert.True(ff.Connected);
            Assert.True(ff.Ping());
            Assert.Equal(ProductArray.Flip_Flat, ff.DeviceType);
            Assert.True(ff.CanFlip);
            Assert.True(ff.HasLamp);
            Assert.Equal("513", ff.FirmwareVersion);
            Assert.StartsWith("Version ", ff.LibVersion);

            // After disconnecting, Ping is expected to return false rather than throw.
            ff.Connected = false;
            Assert.False(ff.Connected);
            Assert.False(ff.Ping());
        }

        [Fact]
        public void SerialPanelOpensAndClosesItsCover()
        {
            var ff = Connect(new SimulatedPanel("FF1", "COM3"));
            Assert.Equal(CoverStates.Closed, ff.CoverState);

            ff.OpenCover();
            Assert.True(ff.Moving);
            WaitWhileMoving(() => ff.Moving);
            Assert.Equal(CoverStates.Open, ff.CoverState);

            ff.CloseCover();
            WaitWhileMoving(() => ff.Moving);
            Assert.Equal(CoverStates.Closed, ff.CoverState);
        }

        [Fact]
        public void HaltStopsTheCoverAndResumeFinishesIt()
        {
            var ff = Connect(new SimulatedPanel("FF1", "COM3"));

            ff.OpenCover();
            // Halt comes straight after OpenCover, and 400 ms is longer than the panel's 300 ms
            // travel. So the cover stays stopped partway, which the panel reports as 0 and the
            // library as Unknown.
            ff.Halt();
            Thread.Sleep(400);
            Assert.False(ff.Moving);
            Assert.Equal(CoverStates.Unknown, ff.CoverState);

            // The panel restarts using the travel time left at the halt, so the cover reaches
            // Open.
            ff.Resume();
            Assert.True(ff.Moving);
            WaitWhileMoving(() => ff.Moving);
            Assert.Equal(CoverStates.Open, ff.CoverState);
        }

        [Fact]
        public void SerialPanelLampAndBrightness()
        {
            var panel = new SimulatedPanel("FF1", "COM3");
            var ff = Connect(panel);

            ff.LightOn();
            Assert.True(ff.LampOn);
            ff.SetBrightness(128);
            Assert.Equal(128, panel.Brightness);
            Assert.Equal(128, ff.Brightness);
            ff.LightOff();
            Assert.False(ff.LampOn);
        }

        /// <summary>
        /// Each status digit the panel sends, 0 to 3, maps to one cover state. Moving stays false
        /// because no cover command was sent.
        /// </summary>
        [Theory]
        [InlineData(0, true, CoverStates.Unknown)]
        [InlineData(1, false, CoverStates.Closed)]
        [InlineData(2, true, CoverStates.Open)]
        [InlineData(3, false, CoverStates.Timeout)]
        public void StatusReplyGivesCoverAndLamp(int cover, bool lamp, CoverStates expected)
        {
            var ff = Connect(new SimulatedPanel("FF1", "COM3") { Cover = cover, Lamp = lamp });

            Assert.Equal(expected, ff.CoverState);
            Assert.Equal(lamp, ff.LampOn);
            Assert.False(ff.Moving);
        }

        /// <summary>
        /// The panel parses exactly three digits, so 7 must go out as 007 to be accepted. 300
        /// arrives as 255, so the cap is applied before sending.
        /// </summary>
        [Theory]
        [InlineData(7, 7)]
        [InlineData(42, 42)]
        [InlineData(300, 255)]
        public void SetBrightnessPadsToThreeDigitsAndCapsAt255(int level, int seen)
        {
            var panel = new SimulatedPanel("FF1", "COM3");
            Connect(panel).SetBrightness(level);

            Assert.Equal(seen, panel.Brightness);
        }

        /// <summary>
        /// The two-digit code in each reply decides the product type and whether it can flip or has
        /// a lamp: 98 flips without a lamp, and 19 has a lamp but no cover.
        /// </summary>
        [Theory]
        [InlineData(98, ProductArray.Flip_Mask, true, false)]
        [InlineData(19, ProductArray.Flat_Man, false, true)]
        public void ProbeReplyGivesTheProduct(int code, ProductArray type, bool canFlip, bool hasLamp)
        {
            var ff = Connect(new SimulatedPanel("FF1", "COM3", code));

            Assert.Equal(type, ff.DeviceType);
            Assert.Equal(canFlip, ff.CanFlip);
            Assert.Equal(hasLamp, ff.HasLamp);
            Assert.Equal(code.ToString(), ff.MinotroData.AAProdIDNum);
        }

        [Fact]
        public void ConnectingToAUnitThatAnswersNothingTimesOut()
        {
            Plug(new SimulatedDevice("UART", "COM5"));
            // The device is built by hand, so GetFlatFielder is reached without discovery. The
            // plain adapter never replies, so connecting throws TimeoutException.
            flatFielder = FlatFieldProvider.GetFlatFielder(new MinotroDevice("UART"));

            Assert.Throws<TimeoutException>(() => flatFielder.Connected = true);
        }

        [Fact]
        public void EepromRelabelChangesWhatDiscoveryFinds()
        {
            // The panel carries FT_PROD_DESC, so Connect runs the ping search. Relabelling it with
            // AA_PROD_DESC lets the search without ping find it afterwards.
            var ff = (LanlezoClassic)Connect(new SimulatedPanel("FM", "COM6", 19, FlatFieldProvider.FT_PROD_DESC), true);

            Assert.Equal(FTDI.FT_STATUS.FT_OK, ff.readFtdiEEProm(ff.FtDevice));
            Assert.Equal(FlatFieldProvider.FT_PROD_DESC, ff.FtEeprom.Description);
            Assert.Equal("FM", ff.FtEeprom.SerialNumber);
            ff.FtEeprom.Description = FlatFieldProvider.AA_PROD_DESC;
            Assert.Equal(FTDI.FT_STATUS.FT_OK, ff.writeFtdiEEProm(ff.FtDevice));
            ff.Connected = false;

            Assert.Equal(FTDI.FT_STATUS.FT_OK, FlatFieldProvider.FindFlatFieldDevices(false));
            Assert.Equal("COM6", Assert.Single(FlatFieldProvider.AaDevices).ComPort);
        }

        [Fact]
        public void DmxPanelDrivesChannelOne()
        {
            var panel = new SimulatedDmxPanel("XL2", "COM4");
            var ff = Connect(panel);

            Assert.IsType<FlatManXL2>(ff);
            Assert.True(ff.Connected);
            // Connecting has already sent a frame with channel 1 at 0, since a panel with no frame
            // would report -1.
            Assert.Equal(0, panel.Level);
            ff.LightOn();
            ff.SetBrightness(200);
            Assert.Equal(200, panel.Level);
            ff.LightOff();
            Assert.Equal(0, panel.Level);
            ff.Connected = false;
            Assert.False(ff.Connected);
        }

        [Fact]
        public void DmxPanelKeepsItsLevelWhileTheLampIsOff()
        {
            var panel = new SimulatedDmxPanel("XL2", "COM4");
            Plug(panel);
            FlatFieldProvider.FindFlatFieldDevices(false);
            flatFielder = FlatFieldProvider.GetFlatFielder(FlatFieldProvider.AaDevices[0]);

            // Before Connected is set, SetBrightness throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => flatFielder.SetBrightness(10));

            flatFielder.Connected = true;
            flatFielder.SetBrightness(150);
            // While the lamp is off, the level 150 is held and channel 1 stays 0. LightOn is what
            // sends it.
            Assert.Equal(0, panel.Level);
            flatFielder.LightOn();
            Assert.Equal(150, panel.Level);
            Assert.Equal(150, flatFielder.Brightness);
        }
    }
}
