/*
 * Keeps an online-session table and a peak-user statistic in a separate log database, and creates
 * the log tables other logging code writes into. LogModuleDDL holds process-wide switches and
 * counters plus helpers that run create and index statements only for absent tables.
 * OnlineUserPlatformManager prepares the stat and online tables lazily in CheckInit; Login inserts
 * or refreshes a session row, Logout deletes it, and both recount rows into onlineUser. Database
 * errors are logged rather than thrown, and repeated database-service failures turn the feature
 * off.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Web.SessionState;
using Galbenia.Logging;
using Galbenia.Web.Script;

namespace Galbenia.Web.Common
{
	/// <summary>
	/// 登录日志管理类DDL辅助
	/// </summary>
	internal static class LogModuleDDL
	{
		/// <summary>
		/// Incremented through Interlocked by CheckDbUsed from every platform-manager method;
		/// nothing here resets it.
		/// </summary>
		internal static int ErrorCount = 0;

		/// <summary>
		/// Threshold for ErrorCount; with the default 30, the 31st counted failure turns
		/// IsOnlineDatabaseOk off.
		/// </summary>
		internal static int MaxErrorCount = Configuration.AppSettings.GetInt("LogModule.MaxErrorCount", 30);
		/// <summary>
		/// Applied to every DbHelper built by CreateLogDbHelper; the default is 20.
		/// </summary>
		internal static int CommandTimeout = Configuration.AppSettings.GetInt("LogModule.CommandTimeout", 20);

		/// <summary>
		/// Checked first by each platform-manager operation; it is set false on a missing
		/// connection string or too many database-service failures, and nothing here sets it back
		/// to true.
		/// </summary>
		internal static bool IsOnlineDatabaseOk = true;

		/// <summary>
		/// 是否开启了在线用户管理
		/// </summary>
		public static bool HasOnlineTable
		{
			get { return hasOnlineTable; }
		}
		/// <summary>
		/// Set by OnlineUserManager.Init and CheckCreateOnlineTable, and only ever set to true in
		/// this code.
		/// </summary>
		internal static bool hasOnlineTable = false;

		/// <summary>
		/// 检查创建Stat表，可能会开启连接池事务
		/// </summary>
		/// <param name="db"></param>
		public static void CheckCreateStatTable(DbHelper db)
		{
			// The statement is MySQL syntax (AUTO_INCREMENT, KEY); the name index serves lookups
			// such as name='MaxOnlineUser'.
			CheckCreateTable(db, "stat", new string[] { 
				@"create table stat (
                                            id int unsigned not null AUTO_INCREMENT primary key,      
                                            name varchar(100) not null,
                                            value varchar(200) not null,
                                            dateTime datetime not null,
                                            KEY name (name)
                                            )" });
		}

		/// <summary>
		/// 检查创建online表，可能会开启连接池事务
		/// </summary>
		/// <param name="db"></param>
		public static bool CheckCreateOnlineTable(DbHelper db)
		{
			// Raised before the check, so it is true even if the existence check or create throws.
			hasOnlineTable = true;
			// Memory-engine rows are lost when the MySQL server restarts, so sessions start from
			// an empty table afterwards; the result reports whether the table already existed.
			return CheckCreateTable(db, "online",
				@"create table online (
                                                      sessionId varchar(30) not null,
                                                      profileId bigint unsigned not null default 0,
                                                      userId bigint unsigned not null default 0,
                                                      ipAddress varchar(45),
                                                      loginTime dateTime not null,
                                                      activeTime dateTime not null,                             
                                                      PRIMARY KEY (`sessionId`),                             
                                                      KEY `activeTime` (`activeTime`)       
                                                    ) engine=Memory");
		}

		/// <summary>
		/// 检查创建表，可能会开启连接池事务
		/// </summary>
		internal static bool CheckCreateTable(DbHelper db, string tableName, params string[] createSqls)
		{
			// Returns true when the table was already there and false when it was just created.
			// Statements run in array order, with the create first and index statements after it;
			// if a later statement fails, the table now exists, so a later call runs none of them.
			bool hasTable = db.TableExists(tableName);
			if (!hasTable)
			{
				foreach (string sql in createSqls)
				{
					db.ExecuteNonQuerySQL(sql);
				}
			}
			return hasTable;
		}

		/// <summary>
		/// 检查创建日志的表
		/// </summary>
		/// <param name="db"></param>
		internal static void CheckCreateLogTables(DbHelper db)
		{
			// Only MySql and Sql2000 are handled; any other DbType throws NotImplementedException.
			if (db.DbType == Script.DbType.MySql)
			{
				CheckCreateMySqlLogTables(db);
			}
			else if (db.DbType == Script.DbType.Sql2000)
			{
				CheckCreateSql2000LogTables(db);
			}
			else
			{
				throw new NotImplementedException();
			}
		}

		private static void CheckCreateMySqlLogTables(DbHelper db)
		{
			// Column names and types here differ from the SQL 2000 set; for example,
			// networkelapsed and clientelapsed appear only here, so code inserting rows must match
			// the database type.
			CheckCreateTable(db, "webLog",
				@"create table webLog (
                id int unsigned primary key auto_increment, 
                requestguid bigint(20) unsigned DEFAULT NULL        comment '请求ID',
                productname varchar(50)                             comment '产品名称',
                productdbname varchar(50)                           comment '产品业务数据库名称',
                companyname varchar(50)                             comment '公司名称',
                employeename varchar(50)                            comment '操作员名称',
                profileId bigint unsigned default 0                 comment '帐套ID',
                loginUserId bigint unsigned default 0               comment '登录用户ID',
                server varchar(50) DEFAULT NULL                     comment '服务器主机名',                                  
                requestbytes int(10) unsigned DEFAULT NULL          comment '客户端请求字节数',                 
                responsebytes int(10) unsigned DEFAULT NULL         comment '服务器返回字节数',                
                type tinyint                                        comment '0=页面,1=资源,2=方法,3=错误, 10、11=分页查询',
                status int                                          comment 'HTTP返回值',
                dateTime datetime                                   comment '日期时间',
                millisecond int(6)                                  comment '日期时间对应的毫秒',
                elapsed int unsigned                                comment '执行时间',
                businessElapsed int unsigned                        comment '业务代码执行时间',
               `networkelapsed` int unsigned                        comment '网络请求耗时t = 发出请求到接收响应的时间',       
               `clientelapsed` int unsigned                         comment '网络请求耗时+脚本+渲染总耗时 = 客户端总耗时',    
                domain varchar(200)                                 comment '服务器域名',
                url varchar(200)                                    comment '地址',
                params varchar(1000)                                comment '参数',
                referrer varchar(200)                               comment '引用地址',
                ipAddress varchar(15)                               comment 'IP',
                ipLocation varchar(100)                             comment 'IP位置',
                browser varchar(200)                                comment '浏览器'
                )",
					"alter table webLog add index (dateTime),add index(requestguid)");

			// The row count column is rowCount here but _rowCount in SQL 2000, and type also lists
			// 1 and 3 for transaction logs.
			CheckCreateTable(db, "sqlLog",
				@"create table sqlLog ( 
                id int unsigned primary key auto_increment,             
                requestguid bigint(20) unsigned DEFAULT NULL            comment '请求ID',
                productname varchar(50)                                 comment '产品名称',
                productdbname varchar(50)                               comment '产品业务数据库名称',
                companyname varchar(50)                                 comment '公司名称',
                employeename varchar(50)                                comment '操作员名称',
                profileId bigint unsigned default 0                     comment '帐套ID',
                loginUserId bigint unsigned default 0                   comment '登录用户ID',
                type tinyint                                            comment '0页面，1事务日志，2远程方法，3事务日志仅1条sql的',
                dateTime dateTime                                       comment '日期时间',
                elapsed int unsigned                                    comment '总共费时，单位毫秒',
                domain varchar(200)                                     comment '服务器域名',
                url varchar(200)                                        comment '页面地址',
                stack text                                              comment '调用堆栈',
                params varchar(1000)                                    comment '页面参数',
                ipAddress varchar(15)                                   comment 'IP',
                _sql text                                               comment 'SQL',
                _sql_normalized varchar(4000)                           comment 'SQL归一化处理（运维管理）',
                executeElapsed int unsigned                             comment '执行SQL费时',
                fetchElapsed int unsigned                               comment '取数据费时',
                rowCount int                                            comment '数据行数，或影响行数，或ExecuteScalerSQL返回值',
                error varchar(400)                                      comment '错误'
                )",
						"alter table sqlLog add index (dateTime),add index(requestguid)");

			// Exists only in the MySQL set and is indexed by userid.
			CheckCreateTable(db, "explainlog",
				@"create table `explainlog` (
                id int unsigned primary key auto_increment,  
                selecttype varchar(200)  ,                    
                tablename varchar(200),                  
                _type varchar(200) ,                    
                possiblekeys varchar(200),                
                _key varchar(200),                      
                keylen varchar(200),                  
                ref varchar(200),        
                _rows varchar(20),         
                extra varchar(200),                        
                userid varchar(200) ,  
                _sql varchar(2000) 
                )",
						"alter table `explainlog` add index (userid)");

			// profileid and loginuserid are varchar here, while webLog and sqlLog use unsigned
			// bigint for the same ids.
			CheckCreateTable(db, "carpalog",
				@"create table carpalog(
	            id int unsigned primary key auto_increment,    
                requestguid bigint(20) unsigned DEFAULT NULL    comment '请求ID',
                productname varchar(50)                         comment '产品名称',
                productdbname varchar(50)                       comment '产品业务数据库名称',
                companyname varchar(50)                         comment '公司名称',
                employeename varchar(50)                        comment '操作员名称',
                profileid varchar(100)                          comment '帐套id',
	            loginuserid varchar(100)                        comment '登录用户id',
	            type varchar(20)                                comment '0=debug,1=info,2=warn,3=error,4=fatal,5=token',
                datetime datetime                               comment '日期时间',
	            content text                                    comment '日志内容',
                exception text                                  comment '异常信息',
                ipaddress varchar(15)                           comment 'IP',
	            isdebugenabled tinyint                          comment '是否启用调试输出',
	            isinfoenabled tinyint                           comment '是否启用信息输出',
	            iswarnenabled tinyint                           comment '是否启用警告输出',
	            iserrorenabled tinyint                          comment '是否启用错误输出',
	            isfatalenabled tinyint                          comment '是否启用致命输出'
                )",
				"create index dateTime on carpalog(dateTime)");

			// Rows link to webLog by requestguid, which is indexed for that join.
			CheckCreateTable(db, "clientlog",
				@" CREATE TABLE `clientlog` (                                                                                                       
                `id` int(10) unsigned NOT NULL AUTO_INCREMENT COMMENT 'id',                                                                    
                `requestguid` bigint(20) unsigned DEFAULT NULL COMMENT '请求ID',                                                             
                `networkelapsed` int(10) DEFAULT NULL COMMENT '网络请求耗时t = 发出请求到接收响应的时间',                    
                `clientelapsed` int(10) DEFAULT NULL COMMENT '页面请求+脚本+渲染总耗时 = 创建请求到页面渲染完成时间',  
                PRIMARY KEY (`id`),                                                                                                            
                 KEY `requestguid` (`requestguid`)                                                                                              
                )");
		}

		private static void CheckCreateSql2000LogTables(DbHelper db)
		{
			// type, status, dateTime, endDateTime, elapsed, businessElapsed, readNetworkElapsed
			// and url are not null, so inserts must supply all of them.
			CheckCreateTable(db, "webLog",
				@"create table webLog ( /* Web日志 */
                id int not null identity(1,1) primary key,          /* ID */
                productname varchar(50),                       /* 产品名称 */
                productdbname varchar(50),                     /* 产品业务数据库名称 */
                companyname varchar(50),                        /* 公司名称 */
                employeename varchar(50),                       /* 操作员名称 */
                profileId varchar(100),                        /* 帐套ID */
                loginUserId varchar(100),                      /* 登录用户ID */
                type tinyint not null,                         /* 0=页面,1=资源,2=方法,3=错误 */
                status int not null,                           /* HTTP返回值 */
		        server varchar(50),                            /* 服务器主机名 */          
		        requestbytes int default 0,		               /* 客户端请求字节数 */
                responsebytes int default 0,                   /* 服务器返回字节数 */
                requestguid bigint default 0,                  /* 请求ID */
                dateTime dateTime not null,                    /* 日期时间 */
		        millisecond int default 0,                     /* 日期时间对应的毫秒 */
                endDateTime dateTime not null,                 /* 结束日期时间 */
                elapsed int not null,                          /* 执行时间 */
                businessElapsed int not null,                  /* 业务代码执行时间 */
                readNetworkElapsed int not null,               /* 读取网络数据时间 */
                url varchar(200) not null,                     /* 地址 */
                params varchar(1000),                          /* 参数 */
  	            domain varchar(200),                           /* 服务器域名 */
                referrer varchar(200),                         /* 引用地址 */
                ipAddress varchar(15),                         /* IP */
                ipLocation varchar(100),                       /* IP位置 */
                browser varchar(200),                          /* 浏览器 */
                formGuid varchar(50) default 0                 /*页面guid*/
                )",
				"create index dateTime on weblog(dateTime)");

			// params, _sql and the connect, execute and fetch timing columns are not null here,
			// unlike the MySQL table.
			CheckCreateTable(db, "sqlLog",
				@"create table sqlLog ( /* Sql日志 */
                id int not null identity(1,1) primary key,           /* ID */
                productname varchar(50),                        /* 产品名称 */
                productdbname varchar(50),                      /* 产品业务数据库名称 */
                companyname varchar(50),                        /* 公司名称 */
                employeename varchar(50),                       /* 操作员名称 */
                requestguid bigint not null default 0,            /* 请求ID */
                profileId varchar(100),                         /* 帐套ID */
                loginUserId varchar(100),                       /* 登录用户ID */
                type tinyint not null,                          /* 0页面，2远程方法 */
                dateTime dateTime not null,                     /* 日期时间 */
                elapsed int not null,                           /* 总共费时，单位毫秒 */
		        domain varchar(200),                            /* 服务器域名 */
                url varchar(200) not null,                      /* 页面地址 */
                stack text ,                                    /* 调用堆栈 */
                params varchar(1000) not null,                  /* 页面参数 */
                ipAddress varchar(15),                          /* IP */
                _sql text not null,                             /* SQL */
		        _sql_normalized varchar(4000),                  /* SQL归一化处理（运维管理)*/
                procedureName varchar(100),                     /* 存储过程名称 */
                connectElapsed int not null,                    /* 连接费时 */
                executeElapsed int not null,                    /* 执行SQL费时 */
                fetchElapsed int not null,                      /* 取数据费时 */
                _rowCount int not null,                         /* 数据行数，或影响行数，或ExecuteScalerSQL返回值 */
                error varchar(400)                             /* 错误 */
                )",
				"create index dateTime on sqlLog(dateTime)");

			// Same columns as the MySQL carpalog, but requestguid defaults to 0 and type and
			// datetime are required.
			CheckCreateTable(db, "carpalog",
				@"create table carpalog( /*Carpalog.txt对应的数据表*/
	            id int not null identity primary key,           /* id */
                requestguid bigint not null default 0,
                productname varchar(50), 			            /* 产品名称' */
                productdbname varchar(50),                      /* 产品业务数据库名称*/
                companyname varchar(50),                        /* 公司名称*/
                employeename varchar(50),                       /* 操作员名称*/
                profileid varchar(100),                         /* 帐套id*/
	            loginuserid varchar(100),                       /* 登录用户id*/
	            type varchar(20) not null,                      /* 0=debug,1=info,2=warn,3=error,4=fatal,5=token'*/
                datetime dateTime not null,                     /* 日期时间'*/
	            content text,                                   /* 日志内容'*/
                exception text,                                 /* 异常信息'*/
                ipaddress varchar(15),                          /* IP'*/
	            isdebugenabled tinyint,                         /* 是否启用调试输出'*/
	            isinfoenabled tinyint,                          /* 是否启用信息输出'*/
	            iswarnenabled tinyint,                          /* 是否启用警告输出'*/
	            iserrorenabled tinyint,                         /* 是否启用错误输出'*/
	            isfatalenabled tinyint                          /* 是否启用致命输出*/
                )",
				"create index dateTime on carpalog(dateTime)"
			);

			// Defaults both timings to 0 and indexes requestguid like the MySQL version.
			CheckCreateTable(db, "clientlog",
			@"CREATE TABLE clientlog (      	/*Carpa客户端请求数据*/                                      
                 id int not null identity primary key,         
                 requestguid bigint not null default 0,   			            /* 请求ID */
                 networkelapsed int default 0, 					                /* 网络请求耗时t = 发出请求到接收响应的时间 */
                 clientelapsed int default 0 					                /* 页面请求+脚本+渲染总耗时 = 创建请求到页面渲染完成时间 */                           
             )",
			"create index requestguid on clientlog(requestguid)"
			);
		}
	}

	/// <summary>
	/// 使用平台自带的online数据表进行在线用户管理
	/// </summary>
	internal class OnlineUserPlatformManager : IOnlineUserManager
	{
		/// <summary>
		/// 在线用户人数
		/// </summary>
		public int OnlineUser
		{
			// Cached count, refreshed from count(*) at init, Login insert and Logout; rows removed
			// by ClearTimeOut show up only at the next refresh.
			get { return onlineUser; }
		}
		/// <summary>
		/// 最大在线用户人数
		/// </summary>
		public int MaxOnlineUser
		{
			// Loaded from the stat row in CheckInit and raised in Login; it reads 0 until
			// CheckInit has run.
			get { return maxOnlineUser; }
		}

		private DbHelper CreateLogDbHelper()
		{
			// LogQueue.ConnectionString is read on every call, so each operation opens its own
			// helper.
			string logDbConn = LogQueue.ConnectionString;
			if (string.IsNullOrEmpty(logDbConn))
			{//没有配置日志库
				// Both switches are turned off before throwing, so later Login and Logout return
				// early, and UpdateActiveTime and ClearTimeOut stop at the IsOnlineDatabaseOk
				// check.
				LogModuleDDL.IsOnlineDatabaseOk = false;
				Settings.OnlineUserManager = false;
				throw new Exception("没有配置日志数据库连接字符串 LogModule.DbConn");
			}
			// Callers wrap the new helper in using, so each operation disposes its own connection.
			return new DbHelper(logDbConn, false, false)
			{
				CommandTimeout = LogModuleDDL.CommandTimeout,
				IsLoggingSql = false
			};
		}
		/// <summary>
		/// Set only after every CheckInit step succeeds; a failure leaves it false, so the next
		/// call repeats the whole sequence.
		/// </summary>
		private bool inited;
		private int onlineUser;
		private int maxOnlineUser;

		private void AddMaxOnlineUser(DbHelper db, int value)
		{
			// The value is an int, so the text built here is always a plain number.
			db.ExecuteNonQuerySQL("insert into stat(name,value,dateTime) values('MaxOnlineUser'," + value + ",Now())");
		}

		/// <summary>
		/// initLock serializes CheckInit; maxOnlineUserLock serializes the peak compare-and-update
		/// in Login.
		/// </summary>
		private object initLock = new object();
		private object maxOnlineUserLock = new object();

		private void CheckInit()
		{
			// First check avoids taking the lock once initialized; the second inside the lock
			// stops a waiting thread from repeating the work.
			if (inited) return;

			lock (initLock)
			{
				if (inited) return;

				using (DbHelper db = CreateLogDbHelper())
				{
					// The stat table is created first because the next steps read and write it.
					LogModuleDDL.CheckCreateStatTable(db);
					// Removes sessions idle more than 1200 seconds (20 minutes); ClearTimeOut uses
					// its own connection and logs failures, so they do not stop this sequence.
					ClearTimeOut(1200);
					// Only one row carries the name MaxOnlineUser, because Login renames the old
					// one before inserting a new peak; with no row, a 0 row is inserted and
					// maxOnlineUser stays 0.
					DataRow row = db.ExecuteFirstRowSQL("select value,dateTime from stat where name='MaxOnlineUser'");
					if (row != null)
					{
						maxOnlineUser = Convert.ToInt32(row["value"]);
					}
					else
					{
						AddMaxOnlineUser(db, 0);
					}

					// Recounts only when the table already existed; a just-created table is empty,
					// matching onlineUser's default 0.
					if (LogModuleDDL.CheckCreateOnlineTable(db))
					{
						RefreshOnlineUser(db);
					}
					inited = true;
				}
			}
		}

		private void RefreshOnlineUser(DbHelper db)
		{
			// Counts every row in the table, including sessions registered by other processes
			// sharing the database.
			onlineUser = db.ExecuteIntSQL("select count(*) from online");
		}

		public void Init()
		{
			CheckInit();
		}

		/// <summary>
		/// Convenience overload outside the interface; an empty profile id becomes "0" in the
		/// four-argument Login.
		/// </summary>
		public void Login(HttpSessionState session, ulong userId, string ipAddress)
		{
			Login(session, "", userId, ipAddress);
		}

		public void Login(HttpSessionState session, string profileId, ulong userId, string ipAddress)
		{
			// Unlike UpdateActiveTime and ClearTimeOut, registration also stops when
			// Settings.OnlineUserManager is off.
			if (!LogModuleDDL.IsOnlineDatabaseOk || !Settings.OnlineUserManager)
			{
				return;
			}
			if (profileId == "")
			{//没有帐套ID，写入profileId列的默认值0
				// The profileId column is an unsigned bigint defaulting to 0, so an empty string
				// is replaced with "0".
				profileId = "0";
			}
			try
			{
				// Runs before any online query so the stat and online tables exist; its exceptions
				// are caught and logged below.
				CheckInit();
				using (DbHelper db = CreateLogDbHelper())
				{
					string sessionId = session.SessionID;
					db.AddParameter("sessionId", sessionId);
					// A null result means no row for this session yet, so it is inserted;
					// otherwise the existing row is updated.
					object o = db.ExecuteScalerSQL("select sessionId from online where sessionId=@sessionId");
					if (o == null)
					{
						HashObject ht = new HashObject();
						ht["sessionId"] = sessionId;
						ht["profileId"] = profileId;
						ht["userId"] = userId;
						ht["ipAddress"] = ipAddress;
						ht["loginTime"] = DateTime.Now;
						// A new session starts with identical login and active times.
						ht["activeTime"] = DateTime.Now;

						db.Insert("online", ht);
						// The row count is queried again instead of incremented, so the value
						// includes rows added by other processes.
						RefreshOnlineUser(db);

						lock (maxOnlineUserLock)
						{
							// Example: maxOnlineUser 10 and a recount of 11 rename the old stat
							// row to a fresh cuid, keeping it as history, then insert a row with
							// 11 and set the field to 11.
							if (onlineUser > maxOnlineUser)
							{
								maxOnlineUser = onlineUser;
								db.AddParameter("newName", DbHelper.NewCuid().ToString());
								db.ExecuteNonQuerySQL("update stat set name=@newName where name='MaxOnlineUser'");
								AddMaxOnlineUser(db, onlineUser);
							}
						}
					}
					else
					{
						HashObject ht = new HashObject();
						ht["sessionId"] = sessionId;
						ht["profileId"] = profileId.ToString();
						ht["userId"] = userId;
						ht["ipAddress"] = ipAddress;
						ht["activeTime"] = DateTime.Now;

						// loginTime is not among the values on this path, and the count is not
						// recomputed because no row was added.
						db.Update("online", "sessionId", ht);
					}
				}
			}
			catch (Exception ex)
			{
				// Counts database-service failures before logging; other errors are only logged.
				CheckDbUsed(ex);
				Log.Error("登记在线用户出错", ex);
			}
		}

		public void Logout(HttpSessionState session)
		{
			if (!LogModuleDDL.IsOnlineDatabaseOk || !Settings.OnlineUserManager)
			{
				return;
			}
			try
			{
				CheckInit();
				using (DbHelper db = CreateLogDbHelper())
				{
					string sessionId = session.SessionID;
					db.AddParameter("sessionId", sessionId);
					// Deletes by session id; the recount then reflects the removal and any other
					// processes' changes.
					db.ExecuteNonQuerySQL("delete from online where sessionId=@sessionId");
					RefreshOnlineUser(db);
				}
			}
			catch (Exception ex)
			{
				CheckDbUsed(ex);
				Log.Error("登记退出用户出错", ex);
			}
		}

		public void UpdateActiveTime(string sessionId)
		{
			// Checks only IsOnlineDatabaseOk and skips CheckInit, so any error from a missing
			// table goes to the catch block.
			if (!LogModuleDDL.IsOnlineDatabaseOk)
			{
				return;
			}
			try
			{
				using (DbHelper db = CreateLogDbHelper())
				{
					db.AddParameter("sessionId", sessionId);
					// activeTime is set from the database server's clock, while Login stores
					// DateTime.Now from the web server.
					db.ExecuteNonQuerySQL("update online set activeTime=now() where sessionId=@sessionId");
				}
			}
			catch (Exception ex)
			{
				CheckDbUsed(ex);
				Log.Error("更新用户操作出错", ex);
			}
		}
		public void ClearTimeOut(int time)
		{
			if (!LogModuleDDL.IsOnlineDatabaseOk)
			{
				return;
			}
			try
			{
				using (DbHelper db = CreateLogDbHelper())
				{
					// time is in seconds, so 1200 removes rows whose activeTime is more than 20
					// minutes before now(); onlineUser is not recomputed here.
					db.ExecuteNonQuerySQL("delete from online where activeTime < DATE_SUB(now(), INTERVAL " + time + " second)");
				}
			}
			catch (Exception ex)
			{
				CheckDbUsed(ex);
				Log.Error("清除超时用户出错", ex);
			}
		}

		private void CheckDbUsed(Exception e)
		{
			// Only messages containing this text count toward disabling the feature.
			if (!e.Message.Contains("数据库服务"))
			{
				return;
			}
			// Interlocked makes each concurrent failure count once; with the default limit, the
			// 31st counted failure sets IsOnlineDatabaseOk false for the rest of the process.
			if (Interlocked.Increment(ref LogModuleDDL.ErrorCount) > LogModuleDDL.MaxErrorCount)
			{
				LogModuleDDL.IsOnlineDatabaseOk = false;
			}
		}
	}
}//endnamespace
