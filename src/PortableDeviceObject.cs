/*
 * Represents one object in a connected device's content tree, such as a functional object, folder
 * or file, and supports browsing, path lookup and file download. Each instance is built from an
 * owning PortableDevice, an object id and the path of its container. The constructor reads the
 * object's content type and name to set Type, Name and FullName. Every property getter goes
 * through GetProperty, which queries the device's properties interface again on each read.
 * GetRoot, GetChildren and FindItem walk the tree through the device's content interface, so the
 * owning device must be connected first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using PortableDeviceApiLib;

namespace USBDeviceDetector
{
    public class PortableDeviceObject
    {
        /// <summary>
        /// Object id of the device root; IsRoot and the constructor compare against it.
        /// </summary>
        public static string RootId = "DEVICE";

        /// <summary>
        /// Shared by all instances and filled once by the static constructor.
        /// </summary>
        static IPortableDeviceKeyCollection keyCollection;

        PortableDevice device;
        /// <summary>
        /// Backing field for Name; null means not loaded yet.
        /// </summary>
        string name;
        /// <summary>
        /// Container path given at construction, joined with Name to form FullName.
        /// </summary>
        string path;

        /// <summary>
        /// Cached parent object, built on the first Parent read.
        /// </summary>
        PortableDeviceObject parent;

        public string Id { get; private set; }
        public string Name
        {
            get
            {

                // Loads WPD_OBJECT_NAME only when the constructor left no name, as for functional
                // objects or when OriginalFileName came back null. A failed read leaves null, so
                // the next read tries again.
                if (name == null)
                    GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_NAME, out name);
                return name;
            }
            private set { name = value; }
        }
        /// <summary>
        /// Stays null when the constructor got a null path and the object is not the root.
        /// </summary>
        public string FullName { get; set; }
        public PortableDeviceObjectType Type { get; private set; }

        public Guid ContentType
        {
            get
            {
                Guid ret;
                // Re-queried on every read; Guid.Empty when the lookup fails.
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_CONTENT_TYPE, out ret);
                return ret;
            }
        }
        public string OriginalFileName
        {
            get
            {
                string ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_ORIGINAL_FILE_NAME, out ret);
                return ret;
            }
        }
        public string HintLocationName {
            get
            {
                string ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_HINT_LOCATION_DISPLAY_NAME, out ret);
                return ret;
            }
        }
        public string ParentContainerId
        {
            get
            {
                string ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_CONTAINER_FUNCTIONAL_OBJECT_ID, out ret);
                return ret;
            }
        }

        /// <summary>
        /// Read as an unsigned 64-bit value; 0 when the lookup fails.
        /// </summary>
        public ulong Size
        {
            get
            {
                ulong ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_SIZE, out ret);
                return ret;
            }
        }
        /// <summary>
        /// Null when the lookup fails, as for the other dates.
        /// </summary>
        public DateTime? DateCreated
        {
            get
            {
                DateTime? ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_DATE_CREATED, out ret);
                return ret;
            }
        }
        public DateTime? DateModified
        {
            get
            {
                DateTime? ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_DATE_MODIFIED, out ret);
                return ret;
            }
        }
        public DateTime? DateAuthored
        {
            get
            {
                DateTime? ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_DATE_AUTHORED, out ret);
                return ret;
            }
        }
        /// <summary>
        /// False both when the device says false and when the read fails, so the two cases cannot
        /// be told apart.
        /// </summary>
        public bool CanDelete
        {
            get
            {
                bool ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_CAN_DELETE, out ret);
                return ret;
            }
        }
        public bool IsSystem
        {
            get
            {
                bool ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_ISSYSTEM, out ret);
                return ret;
            }
        }
        public bool IsHidden
        {
            get
            {
                bool ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_ISHIDDEN, out ret);
                return ret;
            }
        }
        public bool IsDRMProtected
        {
            get
            {
                bool ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_IS_DRM_PROTECTED, out ret);
                return ret;
            }
        }
        public string ParentId
        {
            get
            {
                string ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_PARENT_ID, out ret);
                return ret;
            }
        }
        public string PersistentUniqueId
        {
            get
            {
                string ret;
                GetProperty(Id, PortableDeviceProperties.WPD_OBJECT_PERSISTENT_UNIQUE_ID, out ret);
                return ret;
            }
        }


        public bool IsRoot { get { return Id == RootId; } }
        public bool IsFile { get { return Type == PortableDeviceObjectType.File; } }

        /// <summary>
        /// Builds the process-wide key collection once, listing each object property key that this
        /// class reads.
        /// </summary>
        static PortableDeviceObject()
        {
            keyCollection = (IPortableDeviceKeyCollection)(object)new PortableDeviceTypesLib.PortableDeviceKeyCollectionClass();
            _tagpropertykey key = PortableDeviceProperties.WPD_OBJECT_CONTENT_TYPE;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_NAME;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_ORIGINAL_FILE_NAME;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_HINT_LOCATION_DISPLAY_NAME;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_CONTAINER_FUNCTIONAL_OBJECT_ID;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_SIZE;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_DATE_CREATED;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_DATE_MODIFIED;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_DATE_AUTHORED;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_CAN_DELETE;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_ISSYSTEM;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_ISHIDDEN;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_IS_DRM_PROTECTED;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_PARENT_ID;
            keyCollection.Add(ref key);
            key = PortableDeviceProperties.WPD_OBJECT_PERSISTENT_UNIQUE_ID;
            keyCollection.Add(ref key);
        }

        public static IEnumerable<PortableDeviceObject> GetRoot(PortableDevice device )
        {
            // Returns the root's children, not the root itself. The root gets the separator as its
            // path, so on Windows its children get FullNames such as \DCIM.
            return new PortableDeviceObject(device, RootId, Path.DirectorySeparatorChar.ToString()).GetChildren();
        }

        public PortableDeviceObject Parent
        {
            get
            {
                // The grandparent directory of FullName is passed as the path because the
                // constructor appends the parent's own Name. For \DCIM\Camera\a.jpg that path is
                // \DCIM, giving the parent the FullName \DCIM\Camera. Parent is null when the
                // object reports no parent id.
                if (parent == null)
                {
                    parent = string.IsNullOrEmpty(ParentId) ? null :
                            new PortableDeviceObject(device, ParentId, System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(this.FullName)));
                }
                return parent;
            }
        }

        public PortableDeviceObject(PortableDevice device, string id, string path)
        {
            this.device = device;
            Id = id;
            this.path = path;

            // The root gets a fixed Name and FullName and never queries the device.
            if (id == RootId)
            {
                Name = Path.DirectorySeparatorChar.ToString();
                FullName = Path.DirectorySeparatorChar.ToString();
                Type = PortableDeviceObjectType.Object;
                return;
            }

            // A failed read yields Guid.Empty, which falls through to the File branch.
            Guid contentType = ContentType;
            if (contentType == PortableDeviceProperties.WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT)
            {
                // Leaves name as it is (null for a new object), so the Name getter loads
                // WPD_OBJECT_NAME on demand; folders and files use the original file name instead.
                Name = name;
                Type = PortableDeviceObjectType.Object;
            }
            else if (contentType == PortableDeviceProperties.WPD_CONTENT_TYPE_FOLDER)
            {
                Name = OriginalFileName;
                Type = PortableDeviceObjectType.Folder;
            }
            else
            {
                Name = OriginalFileName;
                Type = PortableDeviceObjectType.File;
            }

            // Reading this.Name here triggers the lazy load for functional objects. Trimming the
            // trailing separator avoids a doubled one: path \ with name DCIM gives \DCIM, and path
            // \DCIM with Camera gives \DCIM\Camera.
            if (this.path != null)
                FullName = this.path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + this.Name;
        }

        /// <summary>
        /// Each call asks the device for all properties of the object, since the key collection
        /// argument is null, then picks one value by T. Types not listed leave default(T), and any
        /// exception is logged to the console and swallowed, so callers then get default(T) as
        /// well.
        /// </summary>
        private void GetProperty<T>(String id, _tagpropertykey key, out T value)
        {
            value = default(T);

            try
            {
                IPortableDeviceValues objectProperties;
                device.deviceProperties.GetValues(id, null, out objectProperties);
                if (typeof(T) == typeof(string))
                {
                    string val;
                    objectProperties.GetStringValue(ref key, out val);
                    value = (T)(object)val;
                }
                else if (typeof(T) == typeof(int))
                {
                    int val;
                    objectProperties.GetSignedIntegerValue(ref key, out val);
                    value = (T)(object)val;
                }
                else if (typeof(T) == typeof(System.Guid))
                {
                    Guid val;
                    objectProperties.GetGuidValue(ref key, out val);
                    value = (T)(object)val;
                }
                else if (typeof(T) == typeof(ulong))
                {
                    ulong val;
                    objectProperties.GetUnsignedLargeIntegerValue(ref key, out val);
                    value = (T)(object)val;
                }
                else if (typeof(T) == typeof(DateTime?))
                {
                    tag_inner_PROPVARIANT val;
                    objectProperties.GetValue(ref key, out val);
                    // Dates are VT_DATE values: OLE Automation dates held as a double.
                    value = (T)(object)DateTime.FromOADate(val.date);
                }
                else if (typeof(T) == typeof(bool))
                {
                    int val;
                    objectProperties.GetBoolValue(ref key, out val);
                    // The boolean arrives as an int; any nonzero value counts as true.
                    value = (T)(object)(val != 0);
                }
            }
            catch(Exception err)
            {
                Console.WriteLine(string.Format("Failed to get property, err:{0}", err));
            }
        }

        /// <summary>
        /// An iterator: nothing is queried until enumeration starts, and each new enumeration calls
        /// EnumObjects again. Ids are fetched one at a time until Next reports none fetched. Each
        /// child is built with this object's FullName as its path, which costs several property
        /// queries per child.
        /// </summary>
        public IEnumerable<PortableDeviceObject> GetChildren()
        {
            IEnumPortableDeviceObjectIDs objectIds;
            device.deviceContent.EnumObjects(0, this.Id, null, out objectIds);

            if (objectIds == null) yield break;

            uint fetched = 0;
            do
            {
                string objectId;
                objectIds.Next(1, out objectId, ref fetched);
                if (fetched > 0)
                    yield return new PortableDeviceObject(this.device, objectId, this.FullName);
            } while (fetched > 0);
        }

        public PortableDeviceObject FindFolder(string path)
        {
            PortableDeviceObject item = this.FindItem(path);
            // Anything that is not a File, including functional objects, counts as a folder.
            if (item!= null && item.Type != PortableDeviceObjectType.File)
                return item;
            return null;
        }
        public PortableDeviceObject FindFile(string path)
        {
            PortableDeviceObject item = this.FindItem(path);
            if (item != null && item.Type == PortableDeviceObjectType.File)
                return item;
            return null;
        }

        /// <summary>
        /// Walks from this object one path segment at a time, matching child Name exactly and
        /// taking the first match. For DCIM/Camera the split gives DCIM, then Camera. Empty
        /// segments from doubled or trailing separators are dropped and . is skipped. A bare
        /// separator or an empty string returns this object, and a segment with no match returns
        /// null.
        /// </summary>
        public PortableDeviceObject FindItem(string path)
        {
            PortableDeviceObject ret = this;
            if (path == System.IO.Path.DirectorySeparatorChar.ToString() ||
                path == System.IO.Path.AltDirectorySeparatorChar.ToString())
                return ret;

            string[] folders = path.Split(new Char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string folder in folders)
            {
                if (folder == ".")
                    continue;
                // Re-enumerates the device at every level, so a deep path costs one child listing
                // per segment.
                ret = ret.GetChildren().FirstOrDefault(i => i.Name == folder);
                if (ret == null)
                    return null;
            }

            return ret;
        }

        /// <summary>
        /// Copies the object's default resource into dstDir under its Name and returns the written
        /// path; objects that are not files throw before any transfer. FileMode.Create overwrites
        /// an existing file of that name.
        /// </summary>
        public unsafe string DownloadFile(string dstDir)
        {
            if (this.Type != PortableDeviceObjectType.File)
                throw new Exception("Not a file");

            IPortableDeviceResources resources;
            this.device.deviceContent.Transfer(out resources);

            uint resDefOptimalBufferSize = 0;
            _tagpropertykey resourceKey = PortableDeviceProperties.WPD_RESOURCE_DEFAULT;
            resources.GetStream(this.Id, ref resourceKey, 0, ref resDefOptimalBufferSize, out IStream tempStream);
            System.Runtime.InteropServices.ComTypes.IStream streamData = (System.Runtime.InteropServices.ComTypes.IStream)tempStream;

            // GetFileName drops any directory part of Name before it is combined with dstDir.
            string objectName = Path.GetFileName(Name);
            string objectSaveAs = Path.Combine(dstDir, objectName);

            FileStream fileStream = new FileStream(objectSaveAs, FileMode.Create, FileAccess.Write);
            byte[] buf = new byte[1024];
            IntPtr pcbReadPointer;
            int pcbRead;
            try
            {
                do
                {
                    // Read stores the byte count through this pointer into pcbRead, which is why
                    // the method is unsafe; the pointer is rebuilt on each pass but always targets
                    // the same local.
                    pcbReadPointer = new IntPtr(&pcbRead);
                    streamData.Read(buf, buf.Length, pcbReadPointer);
                    // Writes only the pcbRead bytes just read from the 1024-byte buffer; a read of
                    // 0 bytes writes nothing and ends the loop.
                    fileStream.Write(buf, 0, pcbRead);
                } while (pcbRead > 0);
            }
            finally
            {
                // Closes the file even when reading or writing throws.
                fileStream.Close();
            }

            return objectSaveAs;
        }
    }
}
