/*
 * Holds one lookup result; ToString joins trimmed country and area, leaving out one marker area
 * text.
 */
namespace Galbenia.Web.Common
{
	/// <summary>
	/// IP地理位置
	/// </summary>
	public class IPLocation
	{
		public string Country;
		public string Area;

		override public string ToString()
		{
			string str = Country.Trim();
			if (Area != " CZ88.NET")
			{
				str += " " + Area.Trim();
			}
			return str;
		}
	}
}
