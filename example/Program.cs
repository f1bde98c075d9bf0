using System;
using System.Threading;
using FTD2XX_NET;
using Jalrobex.Minotro;
using RalvaLix;

namespace Example
{
    /// <summary>
    /// There is no hardware here, so a simulated serial panel is plugged into the FTDI stand-in
    /// first; the rest is what a caller does.
    /// </summary>
    class Program
    {
        static void Main()
        {
            FTDI.Devices.Add(new SimulatedPanel("FF000001", "COM3"));

            FlatFieldProvider.FindFlatFieldDevices(false);
            foreach (MinotroDevice dev in FlatFieldProvider.AaDevices)
                Console.WriteLine($"Found {dev.AAProdIDName} on {dev.ComPort}");

            var lib = new FlipFlatLib();
            if (!lib.ConnectOnPort(FlatFieldProvider.AaDevices[0].ComPort))
            {
                Console.WriteLine("Could not connect");
                return;
            }

            lib.OpenCover();
            while (lib.IsCoverMoving)
                Thread.Sleep(50);
            lib.TurnLightOn();
            lib.Brightness = 128;

            Console.WriteLine($"Cover open: {lib.IsCoverOpen}");
            Console.WriteLine($"Lamp on: {lib.IsLightOn}");
            Console.WriteLine($"Brightness: {lib.Brightness}");
            Console.WriteLine($"Firmware: {lib.FwVersion}");
            lib.Disconnect();
        }
    }//class
}//namespace
