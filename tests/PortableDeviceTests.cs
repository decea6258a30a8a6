/*
 * Tests the device library end to end against the folder-backed stub. xUnit builds a new instance
 * per test, so the constructor and Dispose give every test a fresh temporary devices folder,
 * published through WPD_DEVICES_DIR. In that folder, subfolders become devices and the files and
 * folders beneath them become objects. The tests cover refresh bookkeeping, identity read from a
 * sibling .properties file, failure on a vanished device, browsing, path lookup and download.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Xunit;

// WPD_DEVICES_DIR is process-wide, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBDeviceDetector.Tests
{
    public class PortableDeviceTests : IDisposable
    {
        /// <summary>
        /// This is a fixed, exact time, so the value that travels through an OLE Automation double
        /// can be compared for equality.
        /// </summary>
        static readonly DateTime SongModified = new DateTime(2020, 5, 17, 13, 45, 0);

        /// <summary>
        /// A random name under the temp folder keeps runs apart, and Dispose removes it with
        /// everything below.
        /// </summary>
        private readonly string workDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string devicesDir;

        public PortableDeviceTests()
        {
            devicesDir = Directory.CreateDirectory(Path.Combine(workDir, "devices")).FullName;
            // The stub reads this variable afresh on every DeviceFolders call, so each test's
            // folder takes effect at once.
            Environment.SetEnvironmentVariable("WPD_DEVICES_DIR", devicesDir);
        }

        public void Dispose()
        {
            Directory.Delete(workDir, true);
        }

        private string MakeDevice(string name)
        {
            return Directory.CreateDirectory(Path.Combine(devicesDir, name)).FullName;
        }

        /// <summary>
        /// A connected phone holding one file, Internal/Music/Rock/song.mp3, in its storage Internal.
        /// </summary>
        private PortableDevice ConnectPhone(byte[] song)
        {
            string rock = Directory.CreateDirectory(Path.Combine(MakeDevice("phone"), "Internal", "Music", "Rock")).FullName;
            File.WriteAllBytes(Path.Combine(rock, "song.mp3"), song);
            File.SetLastWriteTime(Path.Combine(rock, "song.mp3"), SongModified);
            // The device ID is the full folder path, which must equal one of the stub's device
            // folder paths for Open to succeed.
            var device = new PortableDevice(Path.Combine(devicesDir, "phone"));
            device.Connect();
            return device;
        }

        [Fact]
        public void RefreshFollowsTheDeviceFolders()
        {
            var devices = new PortableDeviceCollection();
            devices.Refresh();
            Assert.Empty(devices);

            string camera = MakeDevice("camera"), phone = MakeDevice("phone");
            devices.Refresh();
            // IDs come out in ordinal order of their paths, so camera precedes phone.
            Assert.Equal(new[] { camera, phone }, devices.Select(d => d.DeviceId));

            PortableDevice kept = devices[1];
            Directory.Delete(camera);
            string player = MakeDevice("player");
            devices.Refresh();
            Assert.Equal(new[] { phone, player }, devices.Select(d => d.DeviceId));
            // The phone object taken before the refresh is the same instance afterwards, so
            // Refresh keeps surviving devices rather than rebuilding them.
            Assert.Same(kept, devices[0]);
        }

        [Fact]
        public void ConnectReadsTheIdentityUntilDisconnect()
        {
            string id = MakeDevice("phone");
            // The stub reads identity from a file beside the device folder, named after it with
            // .properties appended, one KEY=value per line.
            File.WriteAllLines(id + ".properties", new[] { "FRIENDLY_NAME=My Phone", "MANUFACTURER=Acme", "MODEL=P1",
                "SERIAL_NUMBER=42", "FIRMWARE_VERSION=1.2", "PROTOCOL=MTP: 1.00" });
            var device = new PortableDevice(id);
            Func<string[]> identity = () => new[] { device.FriendlyName, device.Manufacturer, device.Model,
                device.SerialNumber, device.FirmwareVersion, device.Protocol, device.PnPDeviceID };

            // Before Connect and after Disconnect, every identity property reads as an empty
            // string rather than null, PnPDeviceID included.
            Assert.All(identity(), Assert.Empty);
            device.Connect();
            Assert.Equal(new[] { "My Phone", "Acme", "P1", "42", "1.2", "MTP: 1.00", id }, identity());
            device.Disconnect();
            Assert.All(identity(), Assert.Empty);
        }

        [Fact]
        public void ConnectToAGoneDeviceThrowsAndStaysDisconnected()
        {
            string id = MakeDevice("phone");
            var device = new PortableDevice(id);
            // The folder disappears after the object is built, so only Connect meets the missing
            // device, and the stub's Open throws COMException.
            Directory.Delete(id);

            Assert.Throws<COMException>(() => device.Connect());
            Assert.False(device.IsConnected);
        }

        [Fact]
        public void BrowseReadsTheTreeAndItsProperties()
        {
            PortableDevice device = ConnectPhone(new byte[3000]);

            // The root yields one child, the storage Internal, typed Object because it is a
            // top-level folder; deeper folders are typed Folder.
            PortableDeviceObject storage = Assert.Single(PortableDeviceObject.GetRoot(device));
            Assert.Equal(PortableDeviceObjectType.Object, storage.Type);
            Assert.Equal("Internal", storage.Name);
            PortableDeviceObject music = Assert.Single(storage.GetChildren());
            Assert.Equal(PortableDeviceObjectType.Folder, music.Type);
            // FullName starts with a slash and joins names from the root, while the IDs checked
            // below have no leading slash.
            Assert.Equal("/Internal/Music", music.FullName);

            PortableDeviceObject song = Assert.Single(Assert.Single(music.GetChildren()).GetChildren());
            Assert.True(song.IsFile);
            Assert.Equal("/Internal/Music/Rock/song.mp3", song.FullName);
            Assert.Equal(3000UL, song.Size);
            Assert.Equal(SongModified, song.DateModified);
            Assert.Equal("Internal/Music/Rock", song.ParentId);
            Assert.Equal("Internal", song.ParentContainerId);
            Assert.Equal("/Internal/Music/Rock", song.Parent.FullName);
        }

        [Fact]
        public void FindLooksUpPathsByType()
        {
            PortableDevice device = ConnectPhone(new byte[10]);
            var root = new PortableDeviceObject(device, PortableDeviceObject.RootId, "/");

            // Empty segments and '.' are skipped, so this path resolves to the same object as
            // Internal/Music.
            PortableDeviceObject music = root.FindFolder("/Internal//./Music");
            Assert.Equal("Internal/Music", music.Id);
            Assert.Equal("Internal/Music/Rock/song.mp3", music.FindFile("Rock/song.mp3").Id);
            Assert.Null(root.FindItem("Internal/Video"));
            // Typed lookups give null when the path exists but names the other kind of object.
            Assert.Null(root.FindFile("Internal/Music"));
            Assert.Null(music.FindFolder("Rock/song.mp3"));
            // "/" resolves to the object the lookup starts from, the very same instance.
            Assert.Same(music, music.FindItem("/"));
        }

        [Fact]
        public void DownloadCopiesAFileAndRefusesAFolder()
        {
            // Each byte is i*7 truncated to 8 bits, for example i=40 gives 280, stored as 24, so a
            // copy with shifted or dropped bytes would not match.
            byte[] song = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            PortableDevice device = ConnectPhone(song);
            var root = new PortableDeviceObject(device, PortableDeviceObject.RootId, "/");
            string downloads = Directory.CreateDirectory(Path.Combine(workDir, "downloads")).FullName;

            string saved = root.FindFile("Internal/Music/Rock/song.mp3").DownloadFile(downloads);
            // DownloadFile returns the saved path, which is the target folder joined with the
            // object's name.
            Assert.Equal(Path.Combine(downloads, "song.mp3"), saved);
            Assert.Equal(song, File.ReadAllBytes(saved));

            // Assert.Throws demands exactly Exception and not a subclass, so downloading a folder
            // must throw a plain Exception with this message.
            var err = Assert.Throws<Exception>(() => root.FindFolder("Internal/Music").DownloadFile(downloads));
            Assert.Equal("Not a file", err.Message);
        }
    }
}
