/*
 * Exposes a fixed authentication version string as a static read-only value.
 */
namespace LorraRex.Api.Net
{
	class ApiConstant
	{
		public static readonly string AUTH_VERSION = "2.0.0";
	}
}
