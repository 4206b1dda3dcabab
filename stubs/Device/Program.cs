/*
 * Starts the Samsung Smart UX device stand-in: SmartUXDevice.exe ADDRESS USER PASSWORD
 * (ADDRESS a loopback address of this machine, such as 127.0.0.2).
 */
using System;
using System.Threading;

namespace SmartUXDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono SmartUXDevice.exe ADDRESS USER PASSWORD");
                return 2;
            }

            var device = new DeviceServer(args[0], args[1], args[2]);
            device.Log = Console.WriteLine;
            device.Start();
            Console.WriteLine("Device stand-in on {0} (http 80, https 443, WebDAV 8088), certificate thumbprint {1}, WebDAV folder {2}", args[0], device.Certificate.Thumbprint, device.WebDavFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
