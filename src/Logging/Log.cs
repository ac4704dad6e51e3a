/*
 * Sends the error text and the exception's full string form to Trace, so it appears only where
 * listeners are configured.
 */
using System;
using System.Diagnostics;

namespace Galbenia.Logging
{
	/// <summary>
	/// 日志输出，通过Trace写给宿主的跟踪侦听器
	/// </summary>
	public static class Log
	{
		/// <summary>
		/// 记录错误信息和异常
		/// </summary>
		public static void Error(string message, Exception exception)
		{
			Trace.TraceError(message + Environment.NewLine + exception);
		}
	}
}
