using Galbenia.Logging;
using Galbenia.Web.Script;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galbenia.Web.Tests
{
	/// <summary>
	/// 测试数据库（App.config的LogModule.DbConn）
	/// </summary>
	internal static class TestDb
	{
		public static DbHelper Open()
		{
			return new DbHelper(LogQueue.ConnectionString, false, false);
		}

		public static void Drop(params string[] tables)
		{
			using (DbHelper db = Open())
			{
				foreach (string table in tables)
				{
					db.ExecuteNonQuerySQL("drop table if exists " + table);
				}
			}
		}
	}
}
