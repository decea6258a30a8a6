/*
 * Lists the devices found on a refresh, connecting to each one in turn. For each device it prints
 * the identity and then walks the whole object tree depth first. When given two arguments, it also
 * looks up the path in the first one from the device root and downloads that file into the folder
 * named by the second before disposing the device.
 */
using System;
using System.Collections.Generic;
using System.IO;

using USBDeviceDetector;

namespace Example
{
    /// <summary>
    /// Lists every attached device with its identity and its objects. Given PATH and DSTDIR, also
    /// downloads the file at PATH from each device into DSTDIR.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var devices = new PortableDeviceCollection();
            devices.Refresh();
            foreach (PortableDevice device in devices)
            {
                device.Connect();
                Console.WriteLine("{0} | {1} | {2} | {3} | {4} | {5} | {6}", device.FriendlyName, device.Manufacturer,
                    device.Model, device.SerialNumber, device.FirmwareVersion, device.Protocol, device.PnPDeviceID);
                Print(PortableDeviceObject.GetRoot(device));

                if (args.Length >= 2)
                {
                    // GetRoot yields the root's children, so the root object itself is built here
                    // to reach its Find methods.
                    var root = new PortableDeviceObject(device, PortableDeviceObject.RootId, Path.DirectorySeparatorChar.ToString());
                    PortableDeviceObject file = root.FindFile(args[0]);
                    Console.WriteLine(file == null ? args[0] + " is no file on this device" : "Downloaded " + file.DownloadFile(args[1]));
                }
                device.Dispose();
            }
        }

        static void Print(IEnumerable<PortableDeviceObject> objects)
        {
            foreach (PortableDeviceObject item in objects)
            {
                Console.WriteLine("  {0} {1}{2}", item.FullName, item.Type, item.IsFile ? " " + item.Size : "");
                // Anything that is not a file, storages included, is descended into, so the
                // recursion covers the whole tree.
                if (!item.IsFile)
                    Print(item.GetChildren());
            }
        }
    }
}
