/*
 * Request carrying an application name; it declares no typed response, only plain IReturn.
 */
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request;

public class UserAppData : IReturn
{
    public string ApplicationName { get; set; }

}
