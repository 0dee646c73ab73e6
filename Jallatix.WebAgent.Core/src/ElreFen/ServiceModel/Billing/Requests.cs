/*
 * Three ServiceStack request and response pairs for payment cards, routed at /Cards/Attach,
 * /Cards/Remove and /Cards/SetDefault. Each request carries a JWT token and a payment method id.
 * Attaching can also mark the card as default, and it returns the attached PaymentCard. Removing a
 * card and setting the default each return a success flag and an error message.
 */
using ServiceStack;

namespace ElreFen.ServiceModel.Billing
{
    [Route("/Cards/Attach")]
    public class AttachPaymentCardRequest : IReturn<AttachPaymentCardResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string PaymentMethodId { get; set; }

        public virtual bool SetAsDefault { get; set; }
    }

    public class AttachPaymentCardResponse
    {
        public virtual bool Success { get; set; }

        public virtual PaymentCard Card { get; set; }
    }

    [Route("/Cards/Remove")]
    public class RemovePaymentCardRequest : IReturn<RemovePaymentCardResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string PaymentMethodId { get; set; }
    }

    public class RemovePaymentCardResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }

    [Route("/Cards/SetDefault")]
    public class SetDefaultCardRequest : IReturn<SetDefaultCardResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string PaymentMethodId { get; set; }
    }

    public class SetDefaultCardResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }
}
