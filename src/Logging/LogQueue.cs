/*
 * Holds the log database connection string, which the static constructor reads from appSettings
 * once, on first use.
 */
using System.Configuration;

namespace Galbenia.Logging
{
	/// <summary>
	/// 日志数据库设置
	/// </summary>
	public static class LogQueue
	{
		static LogQueue()
		{
			// An absent key leaves this null, and the internal setter lets other code replace it
			// later.
			ConnectionString = ConfigurationManager.AppSettings["LogModule.DbConn"];
		}

		/// <summary>
		/// 日志数据库连接字符串，取自appSettings的LogModule.DbConn；没有配置时为空
		/// </summary>
		public static string ConnectionString { get; internal set; }
	}
}
