using System;

namespace GarvoNia.Updates.Objects
{
    /// <summary>
    /// One update package: its version, where to download it and its MD5 hash (hex).
    /// </summary>
    public class ProductUpdateDetail
    {
        public int MajorVersion { get; set; }

        public int MinorVersion { get; set; }

        public int PatchVersion { get; set; }

        public int? BuildNumber { get; set; }

        public Uri PackageUri { get; set; }

        public string PackageHash { get; set; }
    }
}
