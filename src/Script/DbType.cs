namespace Galbenia.Web.Script
{
	/// <summary>
	/// 数据库类型
	/// </summary>
	public enum DbType
	{
		MySql,
		Sql2000
	}
}
