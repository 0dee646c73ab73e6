/*
 * Request with an optional name, answered by a message and a success flag.
 */
using Jallatix.WebAgent.Objects.Response;
using ServiceStack;

namespace Jallatix.WebAgent.Objects.Request
{
	public class ErrorLog : IReturn<ErrorLogResponse>
	{
		public string? Name { get; set; }
	}
}
