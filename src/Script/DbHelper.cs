/*
 * Wraps one database connection, choosing SQL Server or MySQL from the connection string, with an
 * optional transaction that Dispose commits. AddParameter stores values in a shared table until
 * the next command is built, and building it takes and clears them. Each Execute method logs the
 * failed SQL before rethrowing; the scalar and int reads are built on ExecuteFirstRowSQL, and
 * Insert, Update and TableExists fill parameters before they run.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Galbenia.Logging;
using MySqlConnector;

namespace Galbenia.Web.Script
{
	/// <summary>
	/// 数据库访问辅助类，一个实例使用一个连接
	/// </summary>
	public class DbHelper : IDisposable
	{
		private DbConnection connection;
		private DbTransaction transaction;
		private bool fieldNameToLower;
		/// <summary>
		/// Pending parameters for the next command only; a name set twice keeps its last value.
		/// </summary>
		private HashObject parameters = new HashObject();

		/// <summary>
		/// 打开连接；连接字符串含Initial Catalog时为Sql2000，否则为MySql
		/// </summary>
		public DbHelper(string connectionString, bool beginTransaction, bool fieldNameToLower)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			// The string is parsed here only for its keys, so one that uses Database= instead of
			// Initial Catalog, as the tests' MySQL string does, goes to MySqlConnection.
			if (builder.ContainsKey("Initial Catalog"))
			{
				DbType = DbType.Sql2000;
				connection = new SqlConnection(connectionString);
			}
			else
			{
				DbType = DbType.MySql;
				connection = new MySqlConnection(connectionString);
			}
			try
			{
				connection.Open();
			}
			catch (DbException ex)
			{
				// Only a failed Open is caught here; the connection is released before the wrapped
				// exception is thrown.
				connection.Dispose();
				throw new Exception("数据库服务未开启或连接出错", ex);
			}
			if (beginTransaction)
			{
				// CreateCommand attaches this transaction to every command, and nothing is
				// committed until Dispose.
				transaction = connection.BeginTransaction();
			}
			this.fieldNameToLower = fieldNameToLower;
			CommandTimeout = 30;
			IsLoggingSql = true;
		}

		/// <summary>
		/// 数据库类型
		/// </summary>
		public DbType DbType { get; private set; }

		/// <summary>
		/// 命令超时时间 单位/秒
		/// </summary>
		public int CommandTimeout { get; set; }

		/// <summary>
		/// SQL执行出错时是否记录SQL日志
		/// </summary>
		public bool IsLoggingSql { get; set; }

		/// <summary>
		/// 添加下一条SQL的参数@name
		/// </summary>
		public void AddParameter(string name, object value)
		{
			parameters[name] = value;
		}

		private DbCommand CreateCommand(string sql)
		{
			DbCommand command = connection.CreateCommand();
			command.CommandText = sql;
			command.CommandTimeout = CommandTimeout;
			command.Transaction = transaction;
			foreach (DictionaryEntry entry in parameters)
			{
				DbParameter parameter = command.CreateParameter();
				// Names are stored without the @, so AddParameter("id", 5) binds @id; a null value
				// becomes DBNull so that it is sent as SQL NULL.
				parameter.ParameterName = "@" + entry.Key;
				parameter.Value = entry.Value;
				if (entry.Value == null)
				{
					parameter.Value = DBNull.Value;
				}
				command.Parameters.Add(parameter);
			}
			// Clearing here ties the parameters to exactly this command, even if running it fails
			// later.
			parameters.Clear();
			return command;
		}

		private void LogSql(string sql, Exception ex)
		{
			if (IsLoggingSql)
			{
				Log.Error("执行SQL出错：" + sql, ex);
			}
		}

		/// <summary>
		/// 执行SQL，返回影响行数
		/// </summary>
		public int ExecuteNonQuerySQL(string sql)
		{
			using (DbCommand command = CreateCommand(sql))
			{
				try
				{
					return command.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					LogSql(sql, ex);
					throw;
				}
			}
		}

		/// <summary>
		/// 执行SQL，返回第一行；没有数据时返回null
		/// </summary>
		public DataRow ExecuteFirstRowSQL(string sql)
		{
			// The whole result set is loaded even though only the first row is returned.
			DataTable table = new DataTable();
			using (DbCommand command = CreateCommand(sql))
			{
				try
				{
					using (DbDataReader reader = command.ExecuteReader())
					{
						table.Load(reader);
					}
				}
				catch (Exception ex)
				{
					LogSql(sql, ex);
					throw;
				}
			}
			if (fieldNameToLower)
			{
				foreach (DataColumn column in table.Columns)
				{
					column.ColumnName = column.ColumnName.ToLower();
				}
			}
			if (table.Rows.Count == 0)
			{
				return null;
			}
			return table.Rows[0];
		}

		/// <summary>
		/// 执行SQL，返回第一行第一列；没有数据时返回null
		/// </summary>
		public object ExecuteScalerSQL(string sql)
		{
			DataRow row = ExecuteFirstRowSQL(sql);
			if (row == null)
			{
				return null;
			}
			// A NULL in the first column comes back as DBNull.Value, not as null.
			return row[0];
		}

		/// <summary>
		/// 执行SQL，返回第一行第一列的整数值
		/// </summary>
		public int ExecuteIntSQL(string sql)
		{
			// No row gives Convert.ToInt32(null), which is 0. A NULL column gives DBNull, which
			// Convert cannot turn into an int.
			return Convert.ToInt32(ExecuteScalerSQL(sql));
		}

		/// <summary>
		/// 当前数据库中是否有这个表
		/// </summary>
		public bool TableExists(string tableName)
		{
			AddParameter("tableName", tableName);
			if (DbType == DbType.MySql)
			{
				return ExecuteIntSQL("select count(*) from information_schema.tables where table_schema=database() and table_name=@tableName") > 0;
			}
			return ExecuteIntSQL("select count(*) from sysobjects where xtype='U' and name=@tableName") > 0;
		}

		/// <summary>
		/// 插入一行，字段值作为参数
		/// </summary>
		public int Insert(string tableName, HashObject data)
		{
			string fields = "";
			string values = "";
			foreach (DictionaryEntry entry in data)
			{
				AddParameter((string)entry.Key, entry.Value);
				fields += "," + entry.Key;
				values += ",@" + entry.Key;
			}
			// Each name gets a leading comma that Substring(1) drops, so keys a and b give (a,b)
			// values (@a,@b) in Hashtable order; empty data makes Substring throw.
			return ExecuteNonQuerySQL("insert into " + tableName + " (" + fields.Substring(1) + ") values (" + values.Substring(1) + ")");
		}

		/// <summary>
		/// 按主键字段更新一行，字段值作为参数
		/// </summary>
		public int Update(string tableName, string keyField, HashObject data)
		{
			string sets = "";
			foreach (DictionaryEntry entry in data)
			{
				AddParameter((string)entry.Key, entry.Value);
				// The key's value is bound as a parameter but left out of the set list, so key id
				// with data {id, name} gives set name=@name where id=@id.
				if (!keyField.Equals(entry.Key))
				{
					sets += "," + entry.Key + "=@" + entry.Key;
				}
			}
			return ExecuteNonQuerySQL("update " + tableName + " set " + sets.Substring(1) + " where " + keyField + "=@" + keyField);
		}

		/// <summary>
		/// 生成新的唯一ID
		/// </summary>
		public static Guid NewCuid()
		{
			return Guid.NewGuid();
		}

		/// <summary>
		/// 提交事务并关闭连接
		/// </summary>
		public void Dispose()
		{
			// The commit happens only if the constructor began a transaction.
			if (transaction != null)
			{
				transaction.Commit();
			}
			connection.Dispose();
		}
	}
}
