namespace Galbenia.Web.Common
{
	/// <summary>
	/// js前端日志行
	/// </summary>
	public class ClientLogItem
	{
	}
}
