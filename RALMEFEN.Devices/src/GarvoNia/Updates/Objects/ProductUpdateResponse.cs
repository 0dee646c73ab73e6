/*
 * Holds the list of product updates in an update response.
 */
using System.Collections.Generic;

namespace GarvoNia.Updates.Objects
{
    public class ProductUpdateResponse
    {
        public List<ProductUpdateDetail> ProductUpdates { get; set; }
    }
}
