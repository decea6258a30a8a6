// Stand-in for the Windows Portable Devices API (the PortableDeviceApiLib COM interop). It has
// no COM and no device: each subfolder of the folder named by WPD_DEVICES_DIR is served as one
// attached device, and the files and folders below it as its objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PortableDeviceApiLib
{
    public struct _tagpropertykey
    {
        public Guid fmtid;
        public uint pid;
    }

    /// <summary>
    /// A PROPVARIANT with only the member read here: a VT_DATE value.
    /// </summary>
    public struct tag_inner_PROPVARIANT
    {
        public double date;
    }

    public interface IPortableDevice
    {
        void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo);
        void Content(out IPortableDeviceContent ppContent);
        void Close();
        void GetPnPDeviceID(ref string pszPnPDeviceID);
    }

    public interface IPortableDeviceContent
    {
        void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppEnum);
        void Properties(out IPortableDeviceProperties ppProperties);
        void Transfer(out IPortableDeviceResources ppResources);
    }

    public interface IPortableDeviceProperties
    {
        void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues);
    }

    public interface IPortableDeviceValues
    {
        void GetStringValue(ref _tagpropertykey key, out string pValue);
        void GetSignedIntegerValue(ref _tagpropertykey key, out int pValue);
        void GetGuidValue(ref _tagpropertykey key, out Guid pValue);
        void GetUnsignedLargeIntegerValue(ref _tagpropertykey key, out ulong pValue);
        void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue);
        void GetBoolValue(ref _tagpropertykey key, out int pValue);
    }

    public interface IPortableDeviceKeyCollection
    {
        void Add(ref _tagpropertykey key);
    }

    public interface IEnumPortableDeviceObjectIDs
    {
        void Next(uint cObjects, out string pObjIDs, ref uint pcFetched);
    }

    public interface IPortableDeviceResources
    {
        void GetStream(string pszObjectID, ref _tagpropertykey key, uint dwMode, ref uint pdwOptimalBufferSize, out IStream ppStream);
    }

    public interface IStream : System.Runtime.InteropServices.ComTypes.IStream
    {
    }

    public class PortableDeviceManagerClass
    {
        private string[] devices;

        public PortableDeviceManagerClass()
        {
            RefreshDeviceList();
        }

        /// <summary>
        /// The full paths of the subfolders of WPD_DEVICES_DIR, in ordinal order; none when it is
        /// unset or missing.
        /// </summary>
        internal static string[] DeviceFolders()
        {
            string dir = Environment.GetEnvironmentVariable("WPD_DEVICES_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return new string[0];
            return Directory.GetDirectories(dir).Select(Path.GetFullPath).OrderBy(d => d, StringComparer.Ordinal).ToArray();
        }

        public void RefreshDeviceList()
        {
            devices = DeviceFolders();
        }

        public void GetDevices(string[] pPnPDeviceIDs, ref uint pcPnPDeviceIDs)
        {
            if (pPnPDeviceIDs == null)
            {
                pcPnPDeviceIDs = (uint)devices.Length;
                return;
            }
            pcPnPDeviceIDs = (uint)Math.Min(Math.Min(pcPnPDeviceIDs, pPnPDeviceIDs.Length), devices.Length);
            Array.Copy(devices, pPnPDeviceIDs, pcPnPDeviceIDs);
        }
    }

    public class PortableDeviceClass : IPortableDevice
    {
        private string folder;

        /// <summary>
        /// pClientInfo is ignored here, whereas the real Open uses it to identify the calling
        /// application to the device.
        /// </summary>
        public void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo)
        {
            if (!PortableDeviceManagerClass.DeviceFolders().Contains(pszPnPDeviceID))
                throw new COMException("No such device: " + pszPnPDeviceID);
            folder = pszPnPDeviceID;
        }

        public void Content(out IPortableDeviceContent ppContent)
        {
            if (folder == null)
                throw new COMException("The device is not open");
            ppContent = new DeviceContent(folder);
        }

        public void Close()
        {
            folder = null;
        }

        public void GetPnPDeviceID(ref string pszPnPDeviceID)
        {
            pszPnPDeviceID = folder;
        }
    }

    /// <summary>
    /// The objects of one device folder: its content, their properties and their file streams.
    /// </summary>
    internal class DeviceContent : IPortableDeviceContent, IPortableDeviceProperties, IPortableDeviceResources
    {
        const string RootId = "DEVICE";
        static readonly Guid DeviceKeys = new Guid("26D4979A-E643-4626-9E2B-736DC0C92FDC");
        static readonly Guid ObjectKeys = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
        static readonly Guid ResourceKeys = new Guid("E81E79BE-34F0-41BF-B53F-F1A06AE87842");
        static readonly Guid FunctionalObject = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");
        static readonly Guid Folder = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");
        static readonly Guid GenericFile = new Guid("0085E0A6-8D34-45D7-BC5C-447E59C73D48");
        static readonly Dictionary<string, uint> DevicePids = new Dictionary<string, uint>
        {
            { "FIRMWARE_VERSION", 3 }, { "PROTOCOL", 6 }, { "MANUFACTURER", 7 },
            { "MODEL", 8 }, { "SERIAL_NUMBER", 9 }, { "FRIENDLY_NAME", 12 },
        };

        private readonly string folder;

        public DeviceContent(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// The path on disk of an object id; throws COMException when nothing is there.
        /// </summary>
        private string PathOf(string objectId)
        {
            if (objectId == RootId)
                return folder;
            string path = Path.Combine(folder, objectId.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path) && !Directory.Exists(path))
                throw new COMException("No such object: " + objectId);
            return path;
        }

        public void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppEnum)
        {
            string path = PathOf(pszParentObjectID);
            var ids = Directory.Exists(path)
                ? Directory.GetFileSystemEntries(path)
                    .Select(p => Path.GetRelativePath(folder, p).Replace(Path.DirectorySeparatorChar, '/'))
                    .OrderBy(id => id, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
            ppEnum = new ObjectIds(new Queue<string>(ids));
        }

        public void Properties(out IPortableDeviceProperties ppProperties)
        {
            ppProperties = this;
        }

        public void Transfer(out IPortableDeviceResources ppResources)
        {
            ppResources = this;
        }

        /// <summary>
        /// pKeys is ignored and every property the stub knows for the object is filled in, whereas
        /// the real GetValues returns values only for the requested keys, or all of them when pKeys
        /// is null.
        /// </summary>
        public void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues)
        {
            string path = PathOf(pszObjectID);
            var values = new PortableDeviceTypesLib.PortableDeviceValuesClass();
            ppValues = values;

            if (pszObjectID == RootId)
            {
                string file = folder.TrimEnd(Path.DirectorySeparatorChar) + ".properties";
                if (!File.Exists(file))
                    return;
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && DevicePids.TryGetValue(line.Substring(0, eq).Trim(), out uint pid))
                        values.Set(Key(DeviceKeys, pid), line.Substring(eq + 1).Trim());
                }
                return;
            }

            int slash = pszObjectID.LastIndexOf('/');
            bool isFolder = Directory.Exists(path);
            FileSystemInfo info = isFolder ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);

            values.Set(Key(ObjectKeys, 4), info.Name);
            values.Set(Key(ObjectKeys, 7), !isFolder ? GenericFile : slash < 0 ? FunctionalObject : Folder);
            if (!isFolder || slash >= 0)
                values.Set(Key(ObjectKeys, 12), info.Name);
            values.Set(Key(ObjectKeys, 3), slash < 0 ? RootId : pszObjectID.Substring(0, slash));
            values.Set(Key(ObjectKeys, 23), slash < 0 ? RootId : pszObjectID.Substring(0, pszObjectID.IndexOf('/')));
            values.Set(Key(ObjectKeys, 5), pszObjectID);
            if (!isFolder)
                values.Set(Key(ObjectKeys, 11), (ulong)((FileInfo)info).Length);
            values.Set(Key(ObjectKeys, 18), info.CreationTime.ToOADate());
            values.Set(Key(ObjectKeys, 19), info.LastWriteTime.ToOADate());
            values.Set(Key(ObjectKeys, 26), !info.Attributes.HasFlag(FileAttributes.ReadOnly));
            values.Set(Key(ObjectKeys, 9), info.Attributes.HasFlag(FileAttributes.Hidden));
            values.Set(Key(ObjectKeys, 10), info.Attributes.HasFlag(FileAttributes.System));
            values.Set(Key(ObjectKeys, 17), false);
        }

        public void GetStream(string pszObjectID, ref _tagpropertykey key, uint dwMode, ref uint pdwOptimalBufferSize, out IStream ppStream)
        {
            string path = PathOf(pszObjectID);
            if (!key.Equals(Key(ResourceKeys, 0)) || !File.Exists(path))
                throw new COMException("No such resource on " + pszObjectID);
            // This is a fixed value; the real call reports the driver's own optimal buffer size.
            pdwOptimalBufferSize = 4096;
            ppStream = new FileReadStream(path);
        }

        private static _tagpropertykey Key(Guid fmtid, uint pid)
        {
            return new _tagpropertykey { fmtid = fmtid, pid = pid };
        }
    }

    internal class ObjectIds : IEnumPortableDeviceObjectIDs
    {
        private readonly Queue<string> ids;

        public ObjectIds(Queue<string> ids)
        {
            this.ids = ids;
        }

        /// <summary>
        /// cObjects is ignored, so each call hands out at most one ID. It sets pcFetched to 1, or
        /// to 0 with a null ID once the queue is empty, while the real enumerator fetches up to
        /// cObjects IDs per call.
        /// </summary>
        public void Next(uint cObjects, out string pObjIDs, ref uint pcFetched)
        {
            pcFetched = ids.Count > 0 ? 1u : 0u;
            pObjIDs = ids.Count > 0 ? ids.Dequeue() : null;
        }
    }

    /// <summary>
    /// Reads a file on disk; closes it once a read reaches the end.
    /// </summary>
    internal class FileReadStream : IStream
    {
        private FileStream stream;

        public FileReadStream(string path)
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read);
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = stream == null ? 0 : stream.Read(pv, 0, cb);
            if (read == 0 && stream != null)
            {
                stream.Dispose();
                stream = null;
            }
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, read);
        }

        public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm) { throw new NotImplementedException(); }
        public void Commit(int grfCommitFlags) { throw new NotImplementedException(); }
        public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotImplementedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void Revert() { throw new NotImplementedException(); }
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotImplementedException(); }
        public void SetSize(long libNewSize) { throw new NotImplementedException(); }
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotImplementedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotImplementedException(); }
    }
}
