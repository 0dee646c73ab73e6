/*
 * Maps each data source to the EZero options to apply to it. The sequence constructor gives every
 * source EZero.All, which is Measurement plus Peak (0x3).
 */
using RALMEFEN.Test.Common;
using System.Collections.Generic;
using System.Linq;

namespace RALMEFEN.Test.Creation
{
    [System.Serializable]
    public class MtmZeroDataSources : Dictionary<DataSourceDescriptor, EZero>
    {
        public MtmZeroDataSources() : base() { }

        // Deserialize constructor
        protected MtmZeroDataSources(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        public MtmZeroDataSources(IEnumerable<DataSourceDescriptor> ds) : base()
        {
            // A null or empty sequence leaves the dictionary empty. A repeated descriptor makes
            // Dictionary.Add throw ArgumentException.
            if (ds != null)
            {
                if (ds.Any())
                {
                    System.Array.ForEach(ds.ToArray(),
                                    new System.Action<DataSourceDescriptor>(delegate (DataSourceDescriptor p)
                                    {
                                        this.Add(p, EZero.All);
                                    }));
                }
            }
        }
    }
}
