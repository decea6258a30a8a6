// Stand-in for the Windows Portable Devices API (the PortableDeviceTypesLib COM interop): a
// property bag and a key list, kept in memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using PortableDeviceApiLib;

namespace PortableDeviceTypesLib
{
    public class PortableDeviceValuesClass : IPortableDeviceValues
    {
        private readonly Dictionary<_tagpropertykey, object> values = new Dictionary<_tagpropertykey, object>();

        internal void Set(_tagpropertykey key, object value)
        {
            values[key] = value;
        }

        private object Get(_tagpropertykey key)
        {
            object value;
            if (!values.TryGetValue(key, out value))
                throw new COMException(string.Format("No value for key {0}-{1}", key.fmtid, key.pid));
            return value;
        }

        public void GetStringValue(ref _tagpropertykey key, out string pValue) { pValue = (string)Get(key); }
        public void GetSignedIntegerValue(ref _tagpropertykey key, out int pValue) { pValue = (int)Get(key); }
        public void GetGuidValue(ref _tagpropertykey key, out Guid pValue) { pValue = (Guid)Get(key); }
        public void GetUnsignedLargeIntegerValue(ref _tagpropertykey key, out ulong pValue) { pValue = (ulong)Get(key); }
        public void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue) { pValue = new tag_inner_PROPVARIANT { date = (double)Get(key) }; }
        public void GetBoolValue(ref _tagpropertykey key, out int pValue) { pValue = (bool)Get(key) ? -1 : 0; }
    }

    public class PortableDeviceKeyCollectionClass : IPortableDeviceKeyCollection
    {
        private readonly List<_tagpropertykey> keys = new List<_tagpropertykey>();

        /// <summary>
        /// The key is stored but cannot be read back, unlike the real collection, which also has
        /// GetCount and GetAt; GetValues in this stub never consults the list.
        /// </summary>
        public void Add(ref _tagpropertykey key)
        {
            keys.Add(key);
        }
    }
}
