using System;
using System.Threading;
using FTD2XX_NET;
using Xunit;

// FlatFieldProvider.AaDevices, DmxController's handle and the stand-in's device list are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlatFieldTests
{
    /// <summary>
    /// Each test starts and ends with nothing plugged into the simulated FTDI bus.
    /// </summary>
    public abstract class BusTest : IDisposable
    {
        protected BusTest()
        {
            FTDI.Devices.Clear();
        }

        protected static T Plug<T>(T device) where T : SimulatedDevice
        {
            FTDI.Devices.Add(device);
            return device;
        }

        protected static void WaitWhileMoving(Func<bool> moving)
        {
            for (int i = 0; i < 100 && moving(); i++)
                Thread.Sleep(20);
        }

        /// <summary>
        /// Cover and lamp control through either wrapper; FlipFlatLib and FlatFieldLibraryOld
        /// name these members alike.
        /// </summary>
        protected static void DriveSerialPanel(dynamic lib, SimulatedPanel panel)
        {
            Assert.True(lib.IsCoverClosed);
            Assert.True(lib.OpenCover());
            Assert.True(lib.IsCoverMoving);
            Assert.True(lib.Halt());
            Assert.False(lib.IsCoverMoving);
            Assert.True(lib.Resume());
            WaitWhileMoving(() => lib.IsCoverMoving);
            Assert.True(lib.IsCoverOpen);
            Assert.True(lib.CloseCover());
            WaitWhileMoving(() => lib.IsCoverMoving);
            Assert.True(lib.IsCoverClosed);
            Assert.False(lib.IsTimeout);
            panel.Cover = 3;
            Assert.True(lib.IsTimeout);

            Assert.True(lib.TurnLightOn());
            Assert.True(lib.IsLightOn);
            lib.Brightness = 42;
            Assert.Equal(42, panel.Brightness);
            Assert.Equal(42, lib.Brightness);
            Assert.True(lib.TurnLightOff());
            Assert.False(lib.IsLightOn);
        }

        public virtual void Dispose()
        {
            FTDI.Devices.Clear();
        }
    }
}
