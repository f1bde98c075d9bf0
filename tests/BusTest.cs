using System;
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

        public virtual void Dispose()
        {
            FTDI.Devices.Clear();
        }
    }
}
