namespace Galbenia.Web.Common
{
	/// <summary>
	/// Sql日志行
	/// </summary>
	public class SqlLogItem
	{
	}
}
