using System.Collections;

namespace Galbenia.Web.Script
{
	/// <summary>
	/// 字段名到值的映射
	/// </summary>
	public class HashObject : Hashtable
	{
	}
}
