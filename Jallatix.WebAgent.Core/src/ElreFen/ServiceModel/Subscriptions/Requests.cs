/*
 * ServiceStack DTOs for subscriptions and purchases: assign and unassign seats, start an
 * application trial, create and cancel subscriptions, list payment cards and place a one-off
 * purchase order. Every request carries a JWT token. Most responses report a success flag and an
 * error message.
 */
using ServiceStack;
using ElreFen.ServiceModel.Data;
using System.Collections.Generic;

namespace ElreFen.ServiceModel.Subscriptions
{
    [Route("/AssignSubscriptionSeat")]
    public class AssignSubscriptionSeatRequest : IReturn<AssignSubscriptionSeatResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual int UserId { get; set; }

        /// <summary>
        /// Both ids are needed to say which user gets which seat.
        /// </summary>
        public virtual int SeatId { get; set; }
    }

    public class AssignSubscriptionSeatResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }

    [Route("/Trial/Start")]
    public class BeginTrialRequest : IReturn<BeginTrialResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        /// <summary>
        /// The trial is chosen by application name, not by ApplicationId; the response returns the
        /// created TrialPeriod.
        /// </summary>
        public virtual string ApplicationName { get; set; }
    }

    public class BeginTrialResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }

        public virtual TrialPeriod Trial { get; set; }
    }

    [Route("/Billing/CancelSubscription")]
    public class CancelSubscriptionRequest : IReturn<CancelSubscriptionResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string SubscriptionId { get; set; }
    }

    public class CancelSubscriptionResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }

    [Route("/PaymentCards")]
    public class PaymentCardsRequest : IReturn<PaymentCardsResponse>
    {
        public virtual string JwtRequestToken { get; set; }
    }

    public class PaymentCardsResponse
    {
        public virtual List<PaymentCard> PaymentCards { get; set; }

        /// <summary>
        /// Starts empty, so a caller with no cards gets an empty list rather than null.
        /// </summary>
        public PaymentCardsResponse()
        {
            PaymentCards = new List<PaymentCard>();
        }
    }

    [Route("/PurchaseOrder")]
    public class PurchaseOrderRequest : IReturn<PurchaseOrderResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        /// <summary>
        /// Named PaymentSourceId, unlike the PaymentMethodId used by the subscribe and card
        /// requests.
        /// </summary>
        public virtual string PaymentSourceId { get; set; }

        public virtual string ProductSku { get; set; }
    }

    public class PurchaseOrderResponse
    {
        public virtual bool Success { get; set; }

        /// <summary>
        /// Returns the charge identifier; unlike the other responses, this one has no error message
        /// field.
        /// </summary>
        public virtual string ChargeId { get; set; }
    }

    [Route("/Billing/CreateSubscription")]
    public class SubscribeRequest : IReturn<SubscribeResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        /// <summary>
        /// Tells the service whether to give the new seat to the calling user; SubscribeResponse
        /// returns that seat.
        /// </summary>
        public virtual bool AssignToCallingUser { get; set; }

        public virtual string PlanId { get; set; }

        public virtual string PaymentMethodId { get; set; }
    }

    public class SubscribeResponse
    {
        public virtual SubscriptionSeat SubscriptionSeat { get; set; }

        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Unassigning reuses AssignSubscriptionSeatResponse, so both seat operations share one
    /// response shape.
    /// </summary>
    [Route("/UnassignSubscriptionSeat")]
    public class UnassignSubscriptionSeatRequest : IReturn<AssignSubscriptionSeatResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        /// <summary>
        /// Only the seat id is needed, since a seat holds at most one UserId.
        /// </summary>
        public virtual int SeatId { get; set; }
    }
}
