/*
 * Builds the WPD property keys and content-type GUIDs that the library reads. Each key pairs a
 * property-set GUID with a property number through Key. Device identity keys share one set and
 * object keys share another, so only the numbers tell them apart. DeviceContent in the
 * PortableDeviceApiLib stub repeats the same GUIDs and numbers, so a change here has to be made
 * there too.
 */
using System;

using PortableDeviceApiLib;

namespace USBDeviceDetector
{
    /// <summary>
    /// The WPD property keys and content types that this library reads, with the Windows SDK's
    /// values (PortableDevice.h).
    /// </summary>
    public static class PortableDeviceProperties
    {
        private static readonly Guid DeviceKeys = new Guid("26D4979A-E643-4626-9E2B-736DC0C92FDC");
        private static readonly Guid ObjectKeys = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");

        /// <summary>
        /// These fields are left writable so that one can be handed straight to the getters, which
        /// take the key by ref; C# rejects a readonly static field as a ref argument outside the
        /// static constructor.
        /// </summary>
        public static _tagpropertykey WPD_DEVICE_FIRMWARE_VERSION = Key(DeviceKeys, 3);
        public static _tagpropertykey WPD_DEVICE_PROTOCOL = Key(DeviceKeys, 6);
        public static _tagpropertykey WPD_DEVICE_MANUFACTURER = Key(DeviceKeys, 7);
        public static _tagpropertykey WPD_DEVICE_MODEL = Key(DeviceKeys, 8);
        public static _tagpropertykey WPD_DEVICE_SERIAL_NUMBER = Key(DeviceKeys, 9);
        public static _tagpropertykey WPD_DEVICE_FRIENDLY_NAME = Key(DeviceKeys, 12);

        /// <summary>
        /// Parent and container values are object IDs, not paths: in the stub, for
        /// Internal/Music/Rock/song.mp3 the parent is Internal/Music/Rock and the container is
        /// Internal.
        /// </summary>
        public static _tagpropertykey WPD_OBJECT_PARENT_ID = Key(ObjectKeys, 3);
        public static _tagpropertykey WPD_OBJECT_NAME = Key(ObjectKeys, 4);
        public static _tagpropertykey WPD_OBJECT_PERSISTENT_UNIQUE_ID = Key(ObjectKeys, 5);
        public static _tagpropertykey WPD_OBJECT_CONTENT_TYPE = Key(ObjectKeys, 7);
        public static _tagpropertykey WPD_OBJECT_ISHIDDEN = Key(ObjectKeys, 9);
        public static _tagpropertykey WPD_OBJECT_ISSYSTEM = Key(ObjectKeys, 10);
        public static _tagpropertykey WPD_OBJECT_SIZE = Key(ObjectKeys, 11);
        public static _tagpropertykey WPD_OBJECT_ORIGINAL_FILE_NAME = Key(ObjectKeys, 12);
        public static _tagpropertykey WPD_OBJECT_IS_DRM_PROTECTED = Key(ObjectKeys, 17);
        /// <summary>
        /// Dates come back as OLE Automation doubles through tag_inner_PROPVARIANT.date, not as
        /// DateTime.
        /// </summary>
        public static _tagpropertykey WPD_OBJECT_DATE_CREATED = Key(ObjectKeys, 18);
        public static _tagpropertykey WPD_OBJECT_DATE_MODIFIED = Key(ObjectKeys, 19);
        public static _tagpropertykey WPD_OBJECT_DATE_AUTHORED = Key(ObjectKeys, 20);
        public static _tagpropertykey WPD_OBJECT_CONTAINER_FUNCTIONAL_OBJECT_ID = Key(ObjectKeys, 23);
        public static _tagpropertykey WPD_OBJECT_HINT_LOCATION_DISPLAY_NAME = Key(ObjectKeys, 25);
        public static _tagpropertykey WPD_OBJECT_CAN_DELETE = Key(ObjectKeys, 26);

        /// <summary>
        /// The stub's GetStream accepts only this exact key and throws COMException for any other.
        /// </summary>
        public static _tagpropertykey WPD_RESOURCE_DEFAULT = Key(new Guid("E81E79BE-34F0-41BF-B53F-F1A06AE87842"), 0);

        public static Guid WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");
        public static Guid WPD_CONTENT_TYPE_FOLDER = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");

        /// <summary>
        /// Two keys are equal only when both fields match, which is how the stub's value dictionary
        /// finds them.
        /// </summary>
        private static _tagpropertykey Key(Guid fmtid, uint pid)
        {
            return new _tagpropertykey { fmtid = fmtid, pid = pid };
        }
    }
}
