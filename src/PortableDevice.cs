/*
 * Wraps Windows Portable Devices COM access for a single device and keeps a list of attached
 * devices. A PortableDevice is created from a device id, and Connect opens the device and caches
 * its content interface, properties interface and root property values. The device-level getters
 * read from those cached values and return empty strings while disconnected. PortableDeviceObject
 * reaches the internal content and properties fields, so Connect must run before browsing.
 * PortableDeviceCollection.Refresh reconciles its entries against the ids the device manager
 * currently reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PortableDeviceApiLib;

namespace USBDeviceDetector
{
    public class PortableDevice
        :IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool), so repeated calls disconnect at most once.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// COM device object created in the constructor; Connect and Disconnect open and close its
        /// session, and PnPDeviceID queries it directly.
        /// </summary>
        internal IPortableDevice device = null;
        internal IPortableDeviceContent deviceContent = null;
        internal IPortableDeviceProperties deviceProperties = null;
        /// <summary>
        /// Property values of the root object, fetched once in Connect; the device-level getters
        /// read from this collection rather than querying the device again.
        /// </summary>
        private IPortableDeviceValues deviceValues = null;

        public bool IsConnected { get; private set; }

        public string DeviceId { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// Like the getters below, returns string.Empty while disconnected, but null when connected
        /// and the lookup fails, because GetProperty resets its out value to default.
        /// </summary>
        public string Manufacturer
        {
            get
            {
                string manufacturer = string.Empty;
                if (IsConnected)
                    GetProperty(PortableDeviceProperties.WPD_DEVICE_MANUFACTURER, out manufacturer);
                return manufacturer;
            }
        }
        public string FriendlyName
        {
            get
            {
                string friendlyName = string.Empty;
                if (IsConnected)
                    GetProperty(PortableDeviceProperties.WPD_DEVICE_FRIENDLY_NAME, out friendlyName);
                return friendlyName;
            }
        }
        public string FirmwareVersion {
            get
            {
                string ver = string.Empty;
                if (IsConnected)
                    GetProperty(PortableDeviceProperties.WPD_DEVICE_FIRMWARE_VERSION, out ver);
                return ver;
            }
        }
        public string Protocol
        {
            get
            {
                string protocol = string.Empty;
                if (IsConnected)
                    GetProperty(PortableDeviceProperties.WPD_DEVICE_PROTOCOL, out protocol);
                return protocol;
            }
        }
        public string Model
        {
            get
            {
                string model = string.Empty;
                if (IsConnected)
                    GetProperty(PortableDeviceProperties.WPD_DEVICE_MODEL, out model);
                return model;
            }
        }
        public string SerialNumber
        {
            get
            {
                string serialNum = string.Empty;
                if (IsConnected)
                    GetProperty(PortableDeviceProperties.WPD_DEVICE_SERIAL_NUMBER, out serialNum);
                return serialNum;
            }
        }

        /// <summary>
        /// Queried from the device object on each read rather than from the cached values; empty
        /// while disconnected.
        /// </summary>
        public string PnPDeviceID
        {
            get
            {
                string deviceId = string.Empty;
                if (IsConnected)
                    device.GetPnPDeviceID(ref deviceId);
                return deviceId;
            }
        }

        /// <summary>
        /// Reads one value from the cached root values for string or int, and any other T yields
        /// default. COM and other errors are written to the console and swallowed, so callers get
        /// default (null for string, 0 for int) instead of an exception.
        /// </summary>
        private void GetProperty<T>(_tagpropertykey key, out T value)
        {
            value = default(T);
            try
            {
                if (typeof(T) == typeof(string))
                {
                    string val;
                    deviceValues.GetStringValue(ref key, out val);
                    value = (T)(object)val;
                }
                else if (typeof(T) == typeof(int))
                {
                    int val;
                    deviceValues.GetSignedIntegerValue(ref key, out val);
                    value = (T)(object)val;
                }
            }
            catch (System.Runtime.InteropServices.COMException err)
            {
                Console.WriteLine(string.Format("COM Error: {0}. key:{1}-{2}, vtype:{3}", err.Message, key.fmtid, key.pid, typeof(T)));
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("Failed to get property, err:{0}", err));
            }
        }

        /// <summary>
        /// Only creates the COM object; no session is opened until Connect.
        /// </summary>
        public PortableDevice(string deviceId)
        {
            DeviceId = deviceId;
            device = new PortableDeviceClass();
        }

        public void Connect()
        {
            if (IsConnected)
                return;

            // An empty client-information collection is passed to Open.
            IPortableDeviceValues val = (IPortableDeviceValues)(object)new PortableDeviceTypesLib.PortableDeviceValuesClass();
            device.Open(DeviceId, val);

            try
            {
                device.Content(out deviceContent);
                deviceContent.Properties(out deviceProperties);
                // A null key collection asks for every property of the root object, stored in
                // deviceValues for the device-level getters.
                deviceProperties.GetValues(PortableDeviceObject.RootId, null, out deviceValues);
            }
            catch
            {
                device.Close();
                throw;
            }

            // Set last, so a failure in any step above closes the session again, leaves the
            // device marked as not connected, and Connect can be retried.
            IsConnected = true;
        }

        public void Disconnect()
        {
            // No-op when not connected, which lets Dispose call it without checking.
            if (!IsConnected)
                return;

            device.Close();
            IsConnected = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PortableDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both Dispose and the finalizer end here; the disposing flag does not change the work
        /// done, which is only to disconnect.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            Disconnect();

            disposed = true;
        }

    }

    public class PortableDeviceCollection
            : List<PortableDevice>
    {
        private readonly PortableDeviceManagerClass deviceManager;

        public PortableDeviceCollection()
        {
            deviceManager = new PortableDeviceManagerClass();
        }

        public void Refresh()
        {
            deviceManager.RefreshDeviceList();

            uint pnpDeviceIDCount = 1;
            // Two-call pattern: with a null array the manager only reports how many ids it has,
            // for example 3, and the second call then fills a 3-element array.
            deviceManager.GetDevices(null, ref pnpDeviceIDCount);
            var deviceIds = new string[pnpDeviceIDCount];
            deviceManager.GetDevices(deviceIds, ref pnpDeviceIDCount);

            foreach (var deviceid in deviceIds)
            {
                // Existing entries are kept, so a device that is already connected stays connected
                // across refreshes; the id check also keeps duplicates out.
                if (!this.Any(item => item.DeviceId == deviceid))
                    this.Add(new PortableDevice(deviceid));
            }

            // Drops the entries whose id the manager no longer reports.
            this.RemoveAll(item => !deviceIds.Any(deviceId => item.DeviceId == deviceId));
        }
    }
}
