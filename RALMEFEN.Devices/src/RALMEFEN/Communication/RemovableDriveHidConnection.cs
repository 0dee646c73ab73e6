using System.IO;

namespace RALMEFEN.Communication;

/// <summary>A USB HID interface (Connection is its device id) paired with the device's drive.</summary>
public class RemovableDriveHidConnection : IConnection, IRemovableDrive
{
    public string Connection { get; set; }

    public uint VendorId { get; set; }

    public uint ProductId { get; set; }

    public FileSystemInfo FileSystem { get; set; }
}
