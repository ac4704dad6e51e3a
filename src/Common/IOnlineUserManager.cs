using System.Web.SessionState;
using Galbenia.Logging;
using Galbenia.Web.Script;

namespace Galbenia.Web.Common
{
	/// <summary>
	/// 在线用户管理接口
	/// </summary>
	public interface IOnlineUserManager
	{
		/// <summary>
		/// 在线用户人数；需要调用
		/// </summary>
		int OnlineUser { get; }
		/// <summary>
		/// 最大在线用户人数；需要调用
		/// </summary>
		int MaxOnlineUser { get; }
		/// <summary>
		/// 初始化
		/// </summary>
		void Init();
		/// <summary>
		/// 登记在线用户
		/// </summary>
		void Login(HttpSessionState session, string profileId, ulong userId, string ipAddress);
		/// <summary>
		/// 退出登陆
		/// </summary>
		void Logout(HttpSessionState session);
		/// <summary>
		/// 更新用户的操作时间
		/// </summary>
		/// <param name="sessionId"></param>
		void UpdateActiveTime(string sessionId);

		/// <summary>
		/// 清除超时用户
		/// </summary>
		/// <param name="time">超时时间 单位/秒</param>
		void ClearTimeOut(int time);
	}
}
