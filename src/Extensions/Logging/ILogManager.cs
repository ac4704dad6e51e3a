using Galbenia.Web.Script;

namespace Galbenia.Web.Extensions.Logging
{
	/// <summary>
	/// 日志输出接口，将日志数据记录到数据库
	/// </summary>
	public interface ILogManager
	{
		/// <summary>
		/// 记录Sql日志行
		/// </summary>
		void WriteSqlLog(HashObject data);

		/// <summary>
		/// 记录Web日志行
		/// </summary>
		void WriteWebLog(HashObject data);
	}

}
