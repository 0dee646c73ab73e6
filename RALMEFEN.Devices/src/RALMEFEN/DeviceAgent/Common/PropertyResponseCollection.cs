using System;
using System.Collections.Generic;
using System.Linq;

namespace RALMEFEN.DeviceAgent.Common
{
    /// <summary>
    /// The property responses of one device, with the overall outcome. The responses are kept in
    /// Properties so that the whole object goes over the wire, not only the list.
    /// </summary>
    public class PropertyResponseCollection
    {
        public string Name { get; set; }

        public bool IsSuccess { get; set; }

        public string Error { get; set; }

        public string UserId { get; set; }

        public long ChangedOn { get; set; }

        public List<PropertyResponse> Properties { get; set; } = new List<PropertyResponse>();

        public PropertyResponseCollection[] AttachedDataSourceProperties { get; set; }

        public void AddRange(IEnumerable<PropertyResponse> responses) => Properties.AddRange(responses);

        public PropertyResponse[] ToArray() => Properties.ToArray();

        public bool All(Func<PropertyResponse, bool> predicate) => Properties.All(predicate);
    }
}
