/*
 * Request and response DTOs for the /Application route: the caller sends a JWT token and an
 * application name, and gets back the user, access level, expiry and organization name.
 */
using ServiceStack;
using ElreFen.ServiceModel.Data;
using System;

namespace ElreFen.ServiceModel.Applications
{
    [Route("/Application")]
    public class ApplicationRequest : IReturn<ApplicationResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string ApplicationName { get; set; }
    }

    public class ApplicationResponse
    {
        public virtual User User { get; set; }
        public virtual string AccessLevel { get; set; }
        /// <summary>
        /// Nullable, so a response may carry no expiry date.
        /// </summary>
        public virtual DateTime? AccessValidUntil { get; set; }
        public virtual string OrganizationName { get; set; }
    }
}
