/*
 * Drops the five log tables and lets CheckCreateLogTables recreate them on the MySQL test
 * database. It checks that each table exists, then runs the call again to show that a second call
 * does no harm.
 */
using Galbenia.Web.Common;
using Galbenia.Web.Script;
using Xunit;

namespace Galbenia.Web.Tests
{
	public class LogModuleDDLTests
	{
		[Fact]
		public void CheckCreateLogTablesCreatesTheMySqlTablesOnce()
		{
			string[] tables = { "webLog", "sqlLog", "explainlog", "carpalog", "clientlog" };
			TestDb.Drop(tables);
			using (DbHelper db = TestDb.Open())
			{
				Assert.Equal(DbType.MySql, db.DbType);
				LogModuleDDL.CheckCreateLogTables(db);
				foreach (string table in tables)
				{
					Assert.True(db.TableExists(table), table);
				}
				// 表已存在时不再执行DDL，否则create table会报表已存在
				LogModuleDDL.CheckCreateLogTables(db);
			}
		}
	}
}
