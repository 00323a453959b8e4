/*
 * Holds a user name with authorized and expiry times as long values.
 */
namespace LorraRex.Bean
{
	class AuthData
	{
		public string user_name
		{
			get;
			set;
		}
		public long authorizedTime
		{
			get;
			set;
		}
		public long expireTime
		{
			get;
			set;
		}
	}
}
