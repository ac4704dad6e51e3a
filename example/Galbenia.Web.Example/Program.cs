/*
 * Looks up the region of each command-line IP address, then drives the online-user tracker through
 * a fixed sequence of logins and a logout, printing the online count and the peak after each step.
 * NewSession builds each session the way ASP.NET would, so every session carries its own ID.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Galbenia.Web.Common;

namespace Galbenia.Web.Example
{
	/// <summary>
	/// 示例：查询命令行给出的IP地址所在地区，再在App.config的日志数据库中登记在线用户
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			foreach (string ip in args)
			{
				Console.WriteLine(ip + ": " + IPSearcher.GetIPLocation(ip));
			}

			OnlineUserManager.Init();
			Print("Init");
			HttpSessionState first = NewSession();
			HttpSessionState second = NewSession();
			OnlineUserManager.Login(first, 1, "203.0.113.69");
			Print("Login " + first.SessionID);
			// The profile id goes in as text here. The later login of the first session reuses its
			// ID, so it is a repeat login, which the tests expect to leave the count unchanged.
			OnlineUserManager.Login(second, "100", 2, "1.0.1.0");
			Print("Login " + second.SessionID + " profileId 100");
			OnlineUserManager.Login(first, 1, "203.0.113.69");
			Print("Login " + first.SessionID + " again");
			OnlineUserManager.Logout(second);
			Print("Logout " + second.SessionID);
		}

		private static void Print(string step)
		{
			Console.WriteLine(step + ": OnlineUser " + OnlineUserManager.OnlineUser + ", MaxOnlineUser " + OnlineUserManager.MaxOnlineUser);
		}

		/// <summary>
		/// 像ASP.NET处理请求时那样建立会话，每次使用新的会话ID
		/// </summary>
		private static HttpSessionState NewSession()
		{
			HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
			// CreateSessionID makes a fresh random ID on each call, so the two sessions never
			// share one.
			string sessionId = new SessionIDManager().CreateSessionID(context);
			SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(sessionId, new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			return context.Session;
		}
	}
}
