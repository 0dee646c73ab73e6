/*
 * Data entities for an organization and the records it holds for each application, namely
 * subscription seats and trial periods. Seats and trials point back to the organization through
 * OrganizationId. Each one carries both an ApplicationId and an Application object.
 */
using System;
using System.Collections.Generic;

namespace ElreFen.ServiceModel.Data
{
    public class Organization
    {
        public virtual int OrganizationId { get; set; }
        public virtual string Name { get; set; }
        public virtual DateTime CreatedAt { get; set; }
        public virtual List<User> Users { get; set; }
        public virtual List<TrialPeriod> Trials { get; set; }
        public virtual List<SubscriptionSeat> Seats { get; set; }
        public virtual bool IsCustomerService { get; set; }

        /// <summary>
        /// All three collections start empty, so a new Organization can be added to without null
        /// checks.
        /// </summary>
        public Organization()
        {
            Users = new List<User>();
            Trials = new List<TrialPeriod>();
            Seats = new List<SubscriptionSeat>();
        }
    }

    public class SubscriptionSeat
    {
        public virtual int SeatId { get; set; }
        public virtual int OrganizationId { get; set; }
        /// <summary>
        /// Nullable, so a seat can exist with no user assigned to it.
        /// </summary>
        public virtual int? UserId { get; set; }
        public virtual int ApplicationId { get; set; }
        /// <summary>
        /// Duplicates ApplicationId as an object; this type does not keep the two in step.
        /// </summary>
        public virtual Application Application { get; set; }
        public virtual string StripePlanId { get; set; }
        public virtual string TierName { get; set; }

    }

    public class TrialPeriod
    {
        public virtual int TrialId { get; set; }
        public virtual int OrganizationId { get; set; }
        public virtual int ApplicationId { get; set; }
        public virtual Application Application { get; set; }
        public virtual DateTime StartsAt { get; set; }
        /// <summary>
        /// Together with StartsAt this bounds the trial; this type does not enforce that EndsAt
        /// comes after StartsAt.
        /// </summary>
        public virtual DateTime EndsAt { get; set; }
    }
}
