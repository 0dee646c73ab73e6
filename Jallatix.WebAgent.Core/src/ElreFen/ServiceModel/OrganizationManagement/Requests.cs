/*
 * ServiceStack DTOs for managing an organization's membership: create or join an organization,
 * invite, remove or promote users by email, and regenerate the access code. Creating and joining
 * share RegistrationResponse, which returns the resulting user and organization. Invite, remove
 * and set-admin share UserManagementResponse, which has only a success flag and an error message.
 */
using ServiceStack;
using ElreFen.ServiceModel.Data;

namespace ElreFen.ServiceModel.OrganizationManagement
{
    [Route("/CreateOrganization")]
    public class CreateOrganizationRequest : IReturn<RegistrationResponse>
    {
        public virtual string JwtRequestToken { get; set; }        
        public virtual string OrganizationName { get; set; }
    }

    [Route("/InviteUser")]
    public class InviteUserToOrganizationRequest : IReturn<UserManagementResponse>
    {
        public virtual string JwtRequestToken { get; set; }
        /// <summary>
        /// Invite, remove and set-admin address the target user by email, not by numeric id.
        /// </summary>
        public virtual string UserEmail { get; set; }
    }

    [Route("/JoinOrganization")]
    public class JoinOrganizationRequest : IReturn<RegistrationResponse>
    {
        public virtual string JwtRequestToken { get; set; }
        public virtual string JoinOrganizationCode { get; set; }
    }

    [Route("/RegenerateAccessCode")]
    public class RegenerateAccessCodeRequest : IReturn<RegenerateAccessCodeResponse>
    {
        /// <summary>
        /// Carries only the token; the request does not name an organization.
        /// </summary>
        public virtual string JwtRequestToken { get; set; }
    }

    public class RegenerateAccessCodeResponse
    {
        public virtual string AccessCode { get; set; }

        public virtual bool Success { get; set; }

        public virtual string ErrorMessage { get; set; }
    }

    public class RegistrationResponse
    {
        public virtual bool Success { get; set; }
        public virtual string ErrorMessage { get; set; }
        public virtual User User { get; set; }
        public virtual Organization Organization { get; set; }
    }

    [Route("/RemoveUser")]
    public class RemoveUserRequest : IReturn<UserManagementResponse>
    {
        public virtual string JwtRequestToken { get; set; }

        public virtual string UserEmail { get; set; }
    }

    [Route("/SetUserAdmin")]
    public class SetUserAdminRequest : IReturn<UserManagementResponse>
    {
        public virtual string JwtRequestToken { get; set; }
        public virtual string UserEmail { get; set; }
        /// <summary>
        /// Carries the value to set, so the same request can grant or revoke admin rights.
        /// </summary>
        public virtual bool IsAdmin { get; set; }
    }

    public class UserManagementResponse
    {
        public virtual bool Success { get; set; }
        public virtual string ErrorMessage { get; set; }
    }
}
