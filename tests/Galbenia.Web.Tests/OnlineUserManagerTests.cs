/*
 * Exercises the static OnlineUserManager against the test database: counting and the peak,
 * updating on a repeat login, timeout cleanup, handing calls to a registered manager, and
 * switching tracking off when the database is missing or unreachable. Each test starts and ends
 * with TestDb.Reset, and the stat and online tables are dropped first, so static state from one
 * test cannot reach the next.
 */
using System;
using System.Data;
using System.Web.SessionState;
using Galbenia.Logging;
using Galbenia.Web.Common;
using Galbenia.Web.Script;
using Xunit;

namespace Galbenia.Web.Tests
{
	public class OnlineUserManagerTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so this runs before every test and Dispose
		/// runs after it.
		/// </summary>
		public OnlineUserManagerTests()
		{
			TestDb.Reset();
			TestDb.Drop("stat", "online");
		}

		public void Dispose()
		{
			TestDb.Reset();
		}

		/// <summary>
		/// Reads through a separate connection and returns null when the session has no row.
		/// </summary>
		private static DataRow OnlineRow(HttpSessionState session)
		{
			using (DbHelper db = TestDb.Open())
			{
				db.AddParameter("sessionId", session.SessionID);
				return db.ExecuteFirstRowSQL("select * from online where sessionId=@sessionId");
			}
		}

		[Fact]
		public void LoginLogoutCountUsersAndKeepThePeak()
		{
			OnlineUserManager.Init();
			using (DbHelper db = TestDb.Open())
			{
				Assert.True(db.TableExists("stat"));
				Assert.True(db.TableExists("online"));
			}
			HttpSessionState first = TestDb.NewSession();
			HttpSessionState second = TestDb.NewSession();
			OnlineUserManager.Login(first, 1, "203.0.113.69");
			OnlineUserManager.Login(second, "100", 2, "1.0.1.0");
			Assert.Equal(2, OnlineUserManager.OnlineUser);
			Assert.Equal(2, OnlineUserManager.MaxOnlineUser);
			// The profile id given as the text "100" is stored as a number.
			Assert.Equal(100, Convert.ToInt32(OnlineRow(second)["profileId"]));
			using (DbHelper db = TestDb.Open())
			{
				// 旧的峰值0和1改名保留
				Assert.Equal(2, db.ExecuteIntSQL("select value from stat where name='MaxOnlineUser'"));
				Assert.Equal("0,1", db.ExecuteScalerSQL("select group_concat(value order by id) from stat where name<>'MaxOnlineUser'"));
			}

			// The same session logging in again updates its row instead of adding a user, so the
			// count stays at 2.
			OnlineUserManager.Login(first, "7", 1, "36.96.0.0");
			Assert.Equal(2, OnlineUserManager.OnlineUser);
			DataRow row = OnlineRow(first);
			Assert.Equal("36.96.0.0", row["ipAddress"]);
			Assert.Equal(7, Convert.ToInt32(row["profileId"]));

			OnlineUserManager.Logout(second);
			Assert.Equal(1, OnlineUserManager.OnlineUser);
			Assert.Equal(2, OnlineUserManager.MaxOnlineUser);
			Assert.Null(OnlineRow(second));

			// A fresh instance sees 1 and 2 after Init, so both values come back from the stored
			// rows instead of starting at zero.
			IOnlineUserManager restarted = new OnlineUserPlatformManager();
			restarted.Init();
			Assert.Equal(1, restarted.OnlineUser);
			Assert.Equal(2, restarted.MaxOnlineUser);
		}

		[Fact]
		public void LoginWithoutProfileIdFromIPv6IsTracked()
		{
			// No Init is called and the tables were dropped, so Login has to set tracking up on
			// its own.
			HttpSessionState session = TestDb.NewSession();
			OnlineUserManager.Login(session, 3, "2001:0db8:85a3:0000:0000:8a2e:0370:7334");
			DataRow row = OnlineRow(session);
			Assert.NotNull(row);
			Assert.Equal("2001:0db8:85a3:0000:0000:8a2e:0370:7334", row["ipAddress"]);
			Assert.Equal(0, Convert.ToInt32(row["profileId"]));
		}

		[Fact]
		public void ClearTimeOutRemovesOnlyIdleSessions()
		{
			HttpSessionState idle = TestDb.NewSession();
			HttpSessionState active = TestDb.NewSession();
			OnlineUserManager.Login(idle, 1, "1.0.1.0");
			OnlineUserManager.Login(active, 2, "1.0.1.0");
			using (DbHelper db = TestDb.Open())
			{
				// Backdates every row by one hour and then refreshes only the active session, so a
				// 600 limit, which is below the one-hour gap, removes just the idle one.
				db.ExecuteNonQuerySQL("update online set activeTime=DATE_SUB(now(), INTERVAL 1 hour)");
			}
			OnlineUserManager.UpdateActiveTime(active.SessionID);
			OnlineUserManager.ClearTimeOut(600);
			Assert.Null(OnlineRow(idle));
			Assert.NotNull(OnlineRow(active));
		}

		[Fact]
		public void RegisteredManagerReceivesTheCalls()
		{
			Assert.Throws<Exception>(() => OnlineUserManager.RegisterCustomOnlineUserManager(null));
			RecordingManager custom = new RecordingManager();
			OnlineUserManager.RegisterCustomOnlineUserManager(custom);
			HttpSessionState session = TestDb.NewSession();
			OnlineUserManager.Init();
			OnlineUserManager.Login(session, 1, "1.0.1.0");
			OnlineUserManager.Logout(session);
			OnlineUserManager.UpdateActiveTime("s");
			OnlineUserManager.ClearTimeOut(5);
			// Every static call was handed to the custom manager; the overload without a profile
			// id passes none, which shows as the empty slot.
			Assert.Equal("Init;Login(,1,1.0.1.0);Logout;UpdateActiveTime(s);ClearTimeOut(5);", custom.Calls);
			using (DbHelper db = TestDb.Open())
			{
				// The platform manager never ran, so no online table was created.
				Assert.False(db.TableExists("online"));
			}
		}

		[Fact]
		public void NoConnectionStringTurnsTrackingOff()
		{
			LogQueue.ConnectionString = "";
			Exception ex = Assert.Throws<Exception>(() => OnlineUserManager.Init());
			Assert.Contains("LogModule.DbConn", ex.Message);
			// The failed Init also switches both flags off, and that is what keeps later calls
			// away from the database.
			Assert.False(Settings.OnlineUserManager);
			Assert.False(LogModuleDDL.IsOnlineDatabaseOk);

			// 即使又配置了数据库，Login也不再初始化和写入
			LogQueue.ConnectionString = TestDb.ConnectionString;
			OnlineUserManager.Login(TestDb.NewSession(), 1, "1.0.1.0");
			using (DbHelper db = TestDb.Open())
			{
				Assert.False(db.TableExists("online"));
			}
		}

		[Fact]
		public void UnreachableServerTurnsTrackingOffPastMaxErrorCount()
		{
			LogQueue.ConnectionString = "Server=localhost;Port=1;Database=galbenia_test;Uid=galbenia;Pwd=galbenia";
			// With a limit of 2, the first two failing logins keep the database marked usable. The
			// third passes the limit and turns it off, and the fourth no longer tries, so
			// ErrorCount stops at 3.
			LogModuleDDL.MaxErrorCount = 2;
			HttpSessionState session = TestDb.NewSession();
			OnlineUserManager.Login(session, 1, "1.0.1.0");
			OnlineUserManager.Login(session, 1, "1.0.1.0");
			Assert.True(LogModuleDDL.IsOnlineDatabaseOk);
			OnlineUserManager.Login(session, 1, "1.0.1.0");
			Assert.False(LogModuleDDL.IsOnlineDatabaseOk);
			OnlineUserManager.Login(session, 1, "1.0.1.0");
			Assert.Equal(3, LogModuleDDL.ErrorCount);
		}

		/// <summary>
		/// A stub manager that appends each call and its arguments to Calls and reports zero
		/// counts.
		/// </summary>
		private class RecordingManager : IOnlineUserManager
		{
			public string Calls = "";

			public int OnlineUser
			{
				get { return 0; }
			}

			public int MaxOnlineUser
			{
				get { return 0; }
			}

			public void Init()
			{
				Calls += "Init;";
			}

			public void Login(HttpSessionState session, string profileId, ulong userId, string ipAddress)
			{
				Calls += "Login(" + profileId + "," + userId + "," + ipAddress + ");";
			}

			public void Logout(HttpSessionState session)
			{
				Calls += "Logout;";
			}

			public void UpdateActiveTime(string sessionId)
			{
				Calls += "UpdateActiveTime(" + sessionId + ");";
			}

			public void ClearTimeOut(int time)
			{
				Calls += "ClearTimeOut(" + time + ");";
			}
		}
	}
}
