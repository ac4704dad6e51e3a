/*
 * Checks IPSearcher's lookups against different record layouts of its data file and against
 * addresses that fall outside every stored range or are malformed.
 */
using Galbenia.Web.Common;
using Xunit;

namespace Galbenia.Web.Tests
{
	public class IPSearcherTests
	{
		[Fact]
		public void EachRecordLayoutGivesItsPlace()
		{
			// 第一条记录的起始地址；国家和地区直接写在记录中
			Assert.Equal("中国 福建省", IPSearcher.GetIPLocation("1.0.1.0"));
			// 0x01重定向，地区再经0x02重定向；二分查找正好命中起始地址
			Assert.Equal("中国 北京市", IPSearcher.GetIPLocation("36.96.0.0"));
			// 0x01重定向到以0x02开头的位置，地区偏移为0
			Assert.Equal("中国 未知地区", IPSearcher.GetIPLocation("58.20.0.1"));
			// 0x02重定向，地区在记录+8处；" CZ88.NET"不输出
			IPLocation location = IPSearcher.SearchIPLocation("203.0.113.69");
			// The raw area text stays on Area, but ToString leaves it out and gives only the first
			// part.
			Assert.Equal(" CZ88.NET", location.Area);
			Assert.Equal("IANA保留地址", location.ToString());
		}

		[Theory]
		[InlineData("1.0.0.255")]
		[InlineData("100.1.1.1")]
		[InlineData("203.0.114.0")]
		[InlineData("1.2.3")]
		public void AddressOutsideTheRangesGivesUnknown(string ip)
		{
			// 第一段之下、两段之间、最后一段之上、格式不对
			Assert.Equal("未知国家 未知地区", IPSearcher.GetIPLocation(ip));
		}
	}
}
