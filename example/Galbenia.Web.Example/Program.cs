using System;
using Galbenia.Web.Common;

namespace Galbenia.Web.Example
{
	/// <summary>
	/// 示例：查询命令行给出的IP地址所在地区
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			foreach (string ip in args)
			{
				Console.WriteLine(ip + ": " + IPSearcher.GetIPLocation(ip));
			}
		}
	}
}
