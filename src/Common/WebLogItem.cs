namespace Galbenia.Web.Common
{
	/// <summary>
	/// Web日志行
	/// </summary>
	public class WebLogItem
	{
	}
}
