namespace USBDeviceDetector
{
    /// <summary>
    /// What a PortableDeviceObject is: a functional object (the device root or a storage), a
    /// folder or a file.
    /// </summary>
    public enum PortableDeviceObjectType
    {
        Object,
        Folder,
        File
    }
}
