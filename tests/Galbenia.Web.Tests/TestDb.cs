/*
 * Shared test helpers: connections to the configured log database, table drops, ASP.NET-style
 * sessions, and Reset, which restores the static switches that tests change. The assembly
 * attribute turns off parallel runs because all tests share that static state and one database.
 */
using System.IO;
using System.Web;
using System.Web.SessionState;
using Galbenia.Logging;
using Galbenia.Web.Common;
using Galbenia.Web.Script;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galbenia.Web.Tests
{
	/// <summary>
	/// 测试数据库（App.config的LogModule.DbConn）和测试共用的静态状态
	/// </summary>
	internal static class TestDb
	{
		/// <summary>
		/// Both values are captured when the class is first used, before any test overwrites them,
		/// so Reset can put them back.
		/// </summary>
		public static readonly string ConnectionString = LogQueue.ConnectionString;
		private static readonly int maxErrorCount = LogModuleDDL.MaxErrorCount;

		public static DbHelper Open()
		{
			return new DbHelper(ConnectionString, false, false);
		}

		public static void Drop(params string[] tables)
		{
			using (DbHelper db = Open())
			{
				foreach (string table in tables)
				{
					db.ExecuteNonQuerySQL("drop table if exists " + table);
				}
			}
		}

		/// <summary>
		/// 恢复测试改过的静态开关，换上新的平台在线用户管理类
		/// </summary>
		public static void Reset()
		{
			LogQueue.ConnectionString = ConnectionString;
			Settings.OnlineUserManager = true;
			LogModuleDDL.IsOnlineDatabaseOk = true;
			LogModuleDDL.ErrorCount = 0;
			LogModuleDDL.MaxErrorCount = maxErrorCount;
			// Registering a new platform manager means no custom manager or earlier instance stays
			// in place.
			OnlineUserManager.RegisterCustomOnlineUserManager(new OnlineUserPlatformManager());
		}

		/// <summary>
		/// 像ASP.NET处理请求时那样建立会话，每次使用新的会话ID
		/// </summary>
		public static HttpSessionState NewSession()
		{
			HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
			string sessionId = new SessionIDManager().CreateSessionID(context);
			// The session has timeout 20, is marked new, uses cookies, runs in process and is
			// writable; adding it to the context makes context.Session return it.
			SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(sessionId, new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			return context.Session;
		}
	}
}
