/*
 * Reads integer settings from appSettings and falls back to a default.
 */
using System.Configuration;

namespace Galbenia.Web.Configuration
{
	/// <summary>
	/// appSettings配置读取
	/// </summary>
	public static class AppSettings
	{
		/// <summary>
		/// 读取整数配置，没有配置或不是整数时返回默认值
		/// </summary>
		public static int GetInt(string name, int defaultValue)
		{
			int value;
			// A missing key gives null, which TryParse rejects, and it also rejects values such as
			// "3.5" or "abc".
			if (int.TryParse(ConfigurationManager.AppSettings[name], out value))
			{
				return value;
			}
			return defaultValue;
		}
	}
}
