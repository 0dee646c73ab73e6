/*
 * ServiceStack DTOs that let a user update their own locale preferences, or their profile name and
 * email. Each returns a success flag and an error message. The locale fields mirror the preference
 * properties on User.
 */
using ServiceStack;

namespace ElreFen.ServiceModel.UserSettings
{
    [Route("/SetLocalePreferences")]
    public class SetLocalePreferencesRequest : IReturn<SetLocalePreferencesResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string Language { get; set; }

        public virtual string DecimalSeparator { get; set; }

        /// <summary>
        /// Units are plain strings; this type defines no allowed values.
        /// </summary>
        public virtual string PressureUnit { get; set; }

        public virtual string TemperatureUnit { get; set; }
    }

    public class SetLocalePreferencesResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }

    [Route("/UpdateUserProfile")]
    public class UpdateUserProfileRequest : IReturn<UpdateUserProfileResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string Name { get; set; }

        public virtual string Email { get; set; }
    }

    public class UpdateUserProfileResponse
    {
        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }
}
