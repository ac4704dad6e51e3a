using Galbenia.Web.Common;
using Galbenia.Web.Script;

namespace Galbenia.Web.Extensions.Logging
{
	/// <summary>
	/// Sql日志输出管理接口
	/// </summary>
	public interface ISqllogManager
	{

		/// <summary>
		/// 记录Sql日志行
		/// </summary>
		void WriteSqlLog(SqlLogItem item);
	}
}
