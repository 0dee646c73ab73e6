/*
 * Data entity for a user account, holding identity, owning organization, admin flag and assigned
 * subscription seats. It also holds locale display preferences: language, decimal separator,
 * pressure unit and temperature unit.
 */
using System;
using System.Collections.Generic;

namespace ElreFen.ServiceModel.Data
{
    public class User
    {
        public virtual int UserId { get; set; }
        public virtual int OrganizationId { get; set; }
        public virtual List<SubscriptionSeat> SubscriptionSeats { get; set; }
        public virtual string Username { get; set; }
        public virtual string Name { get; set; }
        public virtual string Email { get; set; }
        public virtual DateTime CreatedAt { get; set; }
        public virtual bool IsAdmin { get; set; }
        public virtual string Language { get; set; }
        public virtual string DecimalSeparator { get; set; }
        public virtual string PressureUnit { get; set; }
        public virtual string TemperatureUnit { get; set; }

        /// <summary>
        /// SubscriptionSeats starts as an empty list, so a user with no seats has an empty
        /// collection.
        /// </summary>
        public User()
        {
            SubscriptionSeats = new List<SubscriptionSeat>();
        }
    }
}
