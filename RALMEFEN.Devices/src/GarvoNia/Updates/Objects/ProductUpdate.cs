using GarvoNia.Versioning;
using ServiceStack;

namespace GarvoNia.Updates.Objects
{
    /// <summary>
    /// Asks the update service for the updates of a product newer than the current version.
    /// </summary>
    public class ProductUpdate : IReturn<ProductUpdateResponse>
    {
        public string Product { get; set; }

        public SimpleVersion CurrentVersion { get; set; }

        public SimpleVersion ProductHardwareVersion { get; set; }

        public bool NewestVersionOnly { get; set; }
    }
}
