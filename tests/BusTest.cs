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

        public virtual void Dispose()
        {
            FTDI.Devices.Clear();
        }
    }
}
