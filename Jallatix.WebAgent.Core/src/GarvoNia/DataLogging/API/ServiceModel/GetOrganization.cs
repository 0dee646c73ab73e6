/*
 * Data-logging DTO for the caller's organization at /Organization. It returns the organization's
 * name, access level and expiry, plus the user, certificates and gauges.
 */
using GarvoNia.DataLogging.API.ServiceModel.Data;
using ServiceStack;
using ElreFen.ServiceModel.Data;
using System;
using System.Collections.Generic;

namespace GarvoNia.DataLogging.API.ServiceModel
{
    [Route("/Organization")]
    public class OrganizationRequest : IReturn<OrganizationResponse>
    {
        public virtual string JwtRequestToken { get; set; }
    }

    public class OrganizationResponse
    {
        public virtual string OrganizationName { get; set; }
        public virtual string AccessLevel { get; set; }
        public virtual DateTime? AccessValidUntil { get; set; }
        public virtual User User { get; set; }
        public virtual List<Certificate> Certificates { get; set; }
        public virtual IEnumerable<Gauge> Gauges { get; set; }

        /// <summary>
        /// Only Certificates is initialized; Gauges stays null unless the service sets it.
        /// </summary>
        public OrganizationResponse()
        {
            Certificates = new List<Certificate>();
        }
    }
}
