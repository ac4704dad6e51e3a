using Galbenia.Web.Common;
using Galbenia.Web.Script;

namespace Galbenia.Web.Extensions.Logging
{
	/// <summary>
	/// web日志输出管理接口
	/// </summary>
	public interface IWeblogManager
	{
		/// <summary>
		/// 是否需要记录log
		/// </summary>
		bool IsRun();

		/// <summary>
		/// 是否开启输出Mysql数据库
		/// </summary>
		bool IsWriteMySql { get; }

		/// <summary>
		/// 记录Web日志行
		/// </summary>
		void WriteWebLog(WebLogItem item);

		/// <summary>
		/// 记录js前端日志行
		/// </summary>
		void WriteClientLog(ClientLogItem clientLogItem);
	}
}
