/*
 * Customer-service ServiceStack DTOs for five actions: extend a trial, load one organization,
 * search organizations by name, search users by a field and a term, and move a user to another
 * organization. Every request carries a JWT token. Responses return success flags, or Organization
 * and User data from the Data namespace.
 */
using ServiceStack;
using ElreFen.ServiceModel.Data;
using System.Collections.Generic;

namespace ElreFen.ServiceModel.CustomerService
{
    [Route("/CustomerService/ExtendTrial")]
    public class CsExtendTrialPeriodRequest : IReturn<CsExtendTrialPeriodResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual int OrganizationId { get; set; }

        /// <summary>
        /// Names which of the organization's trials to extend, matched against TrialPeriod.TrialId.
        /// </summary>
        public virtual int TrialId { get; set; }
    }

    public class CsExtendTrialPeriodResponse
    {
        public virtual bool Success { get; set; }
    }

    [Route("/CustomerService/LoadOrganization")]
    public class CsOrganizationRequest : IReturn<CsOrganizationResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual int OrganizationId { get; set; }
    }

    public class CsOrganizationResponse
    {
        public virtual Organization Organization { get; set; }

        /// <summary>
        /// Returned beside the organization, because Organization itself has no Stripe field.
        /// </summary>
        public virtual string StripeCustomerId { get; set; }
    }

    [Route("/CustomerService/SearchOrganization")]
    public class CsOrganizationSearchRequest : IReturn<CsOrganizationSearchResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string OrganizationName { get; set; }
    }

    public class CsOrganizationSearchResponse
    {
        public virtual List<Organization> Results { get; set; }

        /// <summary>
        /// Results starts as an empty list rather than null, so a search with no matches still
        /// serializes as an empty collection.
        /// </summary>
        public CsOrganizationSearchResponse()
        {
            Results = new List<Organization>();
        }
    }

    [Route("/CustomerService/SearchUser")]
    public class CsUserRequest : IReturn<CsUserResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        /// <summary>
        /// A plain string, so this type does not limit which field names are accepted.
        /// </summary>
        public virtual string SearchField { get; set; }

        public virtual string SearchTerm { get; set; }
    }

    public class CsUserResponse
    {
        public virtual List<CsUserResult> Results { get; set; }

        /// <summary>
        /// Starts empty for the same reason as the organization search results.
        /// </summary>
        public CsUserResponse()
        {
            Results = new List<CsUserResult>();
        }
    }

    /// <summary>
    /// One search hit, pairing the user with its organization's name.
    /// </summary>
    public class CsUserResult
    {
        public virtual User User { get; set; }
        public virtual string OrganizationName { get; set; }
    }

    [Route("/CustomerService/TransferUser")]
    public class CsUserTransferRequest : IReturn<CsUserTransferResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual int UserId { get; set; }

        public virtual int OrganizationId { get; set; }
    }

    public class CsUserTransferResponse
    {
        public virtual bool Success { get; set; }
    }
}
