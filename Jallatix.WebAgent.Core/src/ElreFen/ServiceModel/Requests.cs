/*
 * Root-namespace ServiceStack DTOs for looking up the caller's organization. One route returns
 * only its id. The other returns the user, organization, access code, billing items and payment
 * cards. Billing items group seats by subscription, and each seat carries a tier, a subscription
 * item, an amount and a quantity.
 */
using ServiceStack;
using ElreFen.ServiceModel.Data;
using System.Collections.Generic;

namespace ElreFen.ServiceModel
{
    [Route("/OrganizationId")]
    public class OrganizationIdRequest : IReturn<OrganizationIdResponse>
    {
        public virtual string JwtRequestToken { get; set; }
    }

    public class OrganizationIdResponse
    {
        public virtual int OrganizationId { get; set; }
    }

    [Route("/Organization")]
    public class OrganizationRequest : IReturn<OrganizationResponse>
    {
        public virtual string JwtRequestToken { get; set; }
    }

    public class OrganizationResponse
    {
        public virtual User User { get; set; }
        public virtual Organization Organization { get; set; }
        public virtual string AccessCode { get; set; }
        public virtual List<BillingListItem> BillingItems { get; set; }
        public virtual List<PaymentCard> PaymentCards { get; set; }

        /// <summary>
        /// Both lists start empty, so a response with no billing data or cards serializes empty
        /// collections.
        /// </summary>
        public OrganizationResponse()
        {
            BillingItems = new List<BillingListItem>();
            PaymentCards = new List<PaymentCard>();
        }
    }

    public class BillingListItem
    {
        public virtual string SubscriptionId { get; set; }
        public virtual List<BillingSeat> Seats { get; set; }
        /// <summary>
        /// Nullable, so an item may have no next billing date.
        /// </summary>
        public virtual System.DateTime? NextBillingDate { get; set; }

        public BillingListItem()
        {
            Seats = new List<BillingSeat>();
        }
    }

    public class BillingSeat
    {
        public virtual string TierId { get; set; }
        public virtual string TierNickname { get; set; }
        public virtual string SubscriptionItemId { get; set; }
        /// <summary>
        /// Held as a double, so amounts are binary floating-point values.
        /// </summary>
        public virtual double Amount { get; set; }
        public virtual int Quantity { get; set; }
    }

    public class PaymentCard
    {
        public virtual string NameOnCard { get; set; }
        public virtual string PaymentMethodId { get; set; }
        public virtual string Issuer { get; set; }
        public virtual string LastFourDigits { get; set; }
        /// <summary>
        /// Kept as a string; this type fixes no date format.
        /// </summary>
        public virtual string Expiration { get; set; }
        public virtual bool Default { get; set; }
    }
}
