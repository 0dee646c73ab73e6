using System.IO;

namespace RALMEFEN.Communication;

/// <summary>A device that also shows up as a drive; FileSystem is the drive's root.</summary>
public interface IRemovableDrive
{
    FileSystemInfo FileSystem { get; }
}
