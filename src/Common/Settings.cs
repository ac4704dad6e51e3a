namespace Galbenia.Web.Common
{
	/// <summary>
	/// 平台开关设置
	/// </summary>
	public static class Settings
	{
		/// <summary>
		/// 是否开启在线用户管理；没有配置日志数据库时关闭
		/// </summary>
		public static bool OnlineUserManager = true;
	}
}
