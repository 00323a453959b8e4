/*
 * Declares an internal class whose one static method takes an integer and assigns zero to its own
 * by-value copy of it.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using log4net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Web;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;

namespace LetstalkCalendar
{
	class Module1
	{
		/// <summary>
		/// These flags keep the JIT from inlining or optimizing the method, so the call and its
		/// body stay in place at run time.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
		internal static void t10(int a)
		{
			a = 0 * 2;
		}
	}
}
