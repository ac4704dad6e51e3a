/*
 * Static entry point that forwards every online-user call to a single IOnlineUserManager instance.
 * The instance starts as OnlineUserPlatformManager and can be replaced through
 * RegisterCustomOnlineUserManager.
 */
using System;
using System.Web.SessionState;

namespace Galbenia.Web.Common
{
	/// <summary>
	/// 在线用户管理服务
	/// </summary>
	public static class OnlineUserManager
	{
		static OnlineUserManager()
		{
			CustomOnlineUserManager = new OnlineUserPlatformManager();
		}

		/// <summary>
		/// 设置一个自定义的在线用户管理类
		/// </summary>
		public static void RegisterCustomOnlineUserManager(IOnlineUserManager onlineUserManager)
		{
			if (onlineUserManager == null)
			{
				throw new Exception("在线用户信息管理类不能为null");
			}
			// The replacement applies to all later calls, and rejecting null keeps forwarding from
			// reaching a null instance.
			CustomOnlineUserManager = onlineUserManager;
		}

		internal static IOnlineUserManager CustomOnlineUserManager { get; set; }

		/// <summary>
		/// 在线用户人数
		/// </summary>
		public static int OnlineUser
		{
			get { return CustomOnlineUserManager.OnlineUser; }
		}
		/// <summary>
		/// 最大在线用户人数
		/// </summary>
		public static int MaxOnlineUser
		{
			get { return CustomOnlineUserManager.MaxOnlineUser; }
		}

		/// <summary>
		/// 初始化自定义的在线用户管理类
		/// </summary>
		public static void Init()
		{
			// The flag is set before delegating, so it stays true even when the manager's Init
			// throws.
			LogModuleDDL.hasOnlineTable = true;
			CustomOnlineUserManager.Init();
		}

		/// <summary>
		/// 登记在线用户
		/// </summary>
		public static void Login(HttpSessionState session, ulong userId, string ipAddress)
		{
			// The empty profile id is stored as "0" by the platform manager.
			CustomOnlineUserManager.Login(session, "", userId, ipAddress);
		}

		/// <summary>
		/// 登记在线用户
		/// </summary>
		public static void Login(HttpSessionState session, string profileId, ulong userId, string ipAddress)
		{
			CustomOnlineUserManager.Login(session, profileId, userId, ipAddress);
		}

		/// <summary>
		/// 用户退出登陆，删除online表的记录
		/// </summary>
		/// <param name="session"></param>
		public static void Logout(HttpSessionState session)
		{
			CustomOnlineUserManager.Logout(session);
		}

		/// <summary>
		/// 更新用户的操作时间
		/// </summary>
		/// <param name="sessionId"></param>
		public static void UpdateActiveTime(string sessionId)
		{
			CustomOnlineUserManager.UpdateActiveTime(sessionId);
		}

		/// <summary>
		/// 清除超时用户
		/// </summary>
		/// <param name="time">超时时间 单位/秒</param>
		public static void ClearTimeOut(int time)
		{
			// time is in seconds and passed through unchanged.
			CustomOnlineUserManager.ClearTimeOut(time);
		}
	}
}
