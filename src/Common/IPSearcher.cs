/*
 * Resolves dotted IPv4 strings to country and area text from a GBK-encoded lookup table held in
 * memory after being unpacked from an embedded zip resource. The static constructor loads the
 * buffer and reads the index bounds from its header. SearchIPLocation checks a synchronized cache
 * first. On a miss, DoSearchIPLocation parses the address, LocateIP binary-searches the 7-byte
 * index records, and GetIPLocation follows redirect bytes to read the country and area strings.
 * Any address that cannot be parsed or found yields the unknown country and area texts.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace Galbenia.Web.Common
{
	/// <summary>
	/// IP数据管理
	/// </summary>
	public static class IPSearcher
	{

		/// <summary>
		/// Where a string would start, a byte of 1 or 2 means a 3-byte pointer follows instead of
		/// text.
		/// </summary>
		private const byte REDIRECT_MODE_1 = 0x01;
		private const byte REDIRECT_MODE_2 = 0x02;
		/// <summary>
		/// Each index record is a 4-byte start address followed by a 3-byte offset of its data
		/// record.
		/// </summary>
		private const int IP_RECORD_LENGTH = 7;
		private const string cUnknownCountry = "未知国家";
		private const string cUnknownArea = "未知地区";

		private static Encoding GBKEncoding = Encoding.GetEncoding("GBK");
		/// <summary>
		/// Filled once by LoadData and only read afterwards, by offset, from every lookup method.
		/// </summary>
		private static byte[] buffer = null;
		/// <summary>
		/// Byte offsets of the first and last index records, taken from the header's first two
		/// little-endian words.
		/// </summary>
		private static long ipBegin;
		private static long ipEnd;
		/// <summary>
		/// Keyed by the exact input string, and unknown results are cached too; two threads missing
		/// at once both search and store equal values.
		/// </summary>
		private static Hashtable cache = Hashtable.Synchronized(new Hashtable());

		static IPSearcher()
		{
			// LoadData must run before the header reads because ReadLong4 indexes buffer; an
			// exception here makes any later use of the class fail with
			// TypeInitializationException.
			LoadData();
			ipBegin = ReadLong4(0);
			ipEnd = ReadLong4(4);
		}

		private static void LoadData()
		{
			Stream compressedData = Assembly.GetExecutingAssembly().GetManifestResourceStream("Galbenia.Web.Extensions.Resources.IP.dat.zip");
			using (compressedData)
			{
				using (ZipInputStream s = new ZipInputStream(compressedData))
				{
					ZipEntry entry = s.GetNextEntry();
					if (entry != null)
					{
						buffer = new byte[entry.Size];
						// Only the first zip entry is used, and one Read call must return its full
						// size or InvalidDataException is thrown.
						if (s.Read(buffer, 0, buffer.Length) != entry.Size)
						{//错
							throw new InvalidDataException();
						}
						return;
					}
				}
			}
			// Reached only when the archive has no entry.
			throw new InvalidDataException();
		}

		private static IPLocation DoSearchIPLocation(string ip)
		{
			IPLocation li = null;
			if (!string.IsNullOrEmpty(ip))
			{
				string[] ss = ip.Split('.');
				if (ss.Length == 4)
				{
					byte[] bs = new byte[4];
					for (int i = 0; i < bs.Length; i++)
					{
						// Each part is masked to its low byte, so "300" becomes 44; a non-numeric
						// part throws from int.Parse.
						bs[i] = (byte)(int.Parse(ss[i]) & 0xff);
					}
					// LocateIP returns -1 for addresses below the first range or past the end of
					// the matched range.
					long offset = LocateIP(bs);
					if (offset != -1)
					{
						li = GetIPLocation(offset);
					}
				}
			}
			if (li == null)
			{
				li = new IPLocation();
				li.Area = cUnknownArea;
				li.Country = cUnknownCountry;
			}
			return li;
		}

		/// <summary>
		/// 获得IP所在地区
		/// </summary>
		public static string GetIPLocation(string ip)
		{
			return SearchIPLocation(ip).ToString();
		}

		/// <summary>
		/// 获得ＩＰ所在地区对象
		/// </summary>
		public static IPLocation SearchIPLocation(string ip)
		{
			IPLocation li = (IPLocation)cache[ip];
			if (li == null)
			{
				li = DoSearchIPLocation(ip);
				cache[ip] = li;
			}
			return li;
		}

		/// <summary>
		/// Offset points at a data record's 4-byte end address; the byte after it selects the
		/// layout for the country string.
		/// </summary>
		private static IPLocation GetIPLocation(long offset)
		{
			IPLocation loc = new IPLocation();

			// Skip 4 bytes IP
			long pos = offset + 4;
			byte op = buffer[pos++];

			if (op == REDIRECT_MODE_1)
			{
				// Redirect Mode 1
				long offset2 = ReadLong3(pos);
				op = buffer[offset2];

				if (op == REDIRECT_MODE_2)
				{
					// Redirect Mode 2
					loc.Country = ReadString(ReadLong3(offset2 + 1));
					// Skips the mode-2 byte and its 3-byte pointer at offset2, so area data starts
					// 4 bytes later.
					pos = offset2 + 4;
				}
				else
				{
					// Mode 01/02 org + other
					int bytes;
					loc.Country = ReadString(offset2, out bytes);
					pos = offset2 + bytes + 1;
				}
				loc.Area = ReadArea(pos);
			}
			else if (op == REDIRECT_MODE_2)
			{
				// Redirect Mode 2
				loc.Country = ReadString(ReadLong3(pos));
				// offset + 8 skips the end address, the mode byte and the 3-byte country pointer.
				loc.Area = ReadArea(offset + 8);
			}
			else
			{
				// Mode 01 org + area
				pos--;
				// pos has been moved back onto the byte just read, because that byte was the first
				// character of an inline country string.
				int bytes;
				loc.Country = ReadString(pos, out bytes);
				loc.Area = ReadArea(pos + bytes + 1);
			}
			return loc;
		}

		private static string ReadArea(long offset)
		{
			byte b = buffer[offset];
			if (b == REDIRECT_MODE_1 || b == REDIRECT_MODE_2)
			{
				long areaOffset = ReadLong3(offset + 1);
				// A zero pointer marks an absent area.
				if (areaOffset == 0)
					return cUnknownArea;
				else
					return ReadString(areaOffset);
			}
			else
				return ReadString(offset);
		}

		private static string ReadString(long offset)
		{
			int bytes;
			return ReadString(offset, out bytes);
		}

		private static string ReadString(long offset, out int bytes)
		{
			Byte[] temp = new Byte[256];
			// Copies bytes until a zero byte; bytes excludes the terminator, which is why callers
			// add 1 to step past it.
			for (bytes = 0; (temp[bytes] = buffer[offset + bytes]) != 0; )
				bytes++;
			if (bytes > 0)
				return GBKEncoding.GetString(temp, 0, bytes);
			else
				return string.Empty;
		}

		private static long LocateIP(byte[] ip)
		{
			long offset = 0;
			int r;
			byte[] beginIP = new byte[4];
			ReadIP(ipBegin, beginIP);
			//compare ip with ipBegin
			r = CompareIP(ip, beginIP);
			if (r == 0)
			{
				// The first record's start address matched exactly.
				return ReadLong3(ipBegin + 4);
			}
			else if (r < 0)
			{
				return -1;
			}

			// Binary search for ip
			long left = ipBegin;
			long right = ipEnd;
			// For example, with left 0 and right 14, the midpoint is 7; with left 0 and right 7,
			// halving gives 0 records and is forced to 1, so the midpoint equals right and either
			// branch ends the loop.
			while (left < right)
			{
				offset = GetMiddleOffset(left, right);
				ReadIP(offset, beginIP);
				r = CompareIP(ip, beginIP);
				if (r > 0)
				{
					left = offset;
				}
				else if (r < 0)
				{
					// The midpoint can equal right only when GetMiddleOffset forces a one-record
					// step. Shrinking right by one record keeps the loop ending.
					if (offset == right)
					{
						right -= IP_RECORD_LENGTH;
						offset = right;
					}
					else
					{
						right = offset;
					}
				}
				else
				{
					return ReadLong3(offset + 4);
				}
			}

			// got the record: beginIP <= ip < endIP
			offset = ReadLong3(offset + 4);
			// offset now holds a data record, whose first 4 bytes are its range end, so ip ≤ end
			// is a hit.
			ReadIP(offset, beginIP);
			r = CompareIP(ip, beginIP);
			if (r <= 0)
			{
				return offset;
			}
			return -1;
		}

		internal static void Dump()
		{
			int start = Environment.TickCount;
			int records = 0;
			StringBuilder sb = new StringBuilder();
			byte[] ip = new byte[4];
			// Writes one "address: location" line per index record to IP.txt, prints failing
			// records and skips them, then prints the elapsed milliseconds and the count.
			for (long pos = ipBegin; pos < ipEnd; pos += IP_RECORD_LENGTH)
			{
				ReadIP(pos, ip);
				string strIP = IP2Str(ip);
				try
				{
					string loc = GetIPLocation(ReadLong3(pos + 4)).ToString();
					sb.Append(strIP).Append(": ").AppendLine(loc);
					records++;
				}
				catch (Exception ex)
				{
					Console.WriteLine(strIP + " " + ex.Message);
				}
			}

			Console.WriteLine("费时：" + (Environment.TickCount - start));
			Console.WriteLine("有效记录数：" + records);
			File.WriteAllText("IP.txt", sb.ToString(), Encoding.Default);
		}

		internal static void TestSpeed()
		{
			int start = Environment.TickCount;
			// Uses one fixed address, so every call after the first is served from the cache.
			for (int i = 0; i < 100000; i++)
			{
				GetIPLocation("203.0.113.69");
			}
			Console.WriteLine("费时：" + (Environment.TickCount - start));
		}

		private static string IP2Str(byte[] b4)
		{
			string[] b4str = new string[4];
			for (int i = 0; i < b4str.Length; i++)
			{
				b4str[i] = b4[i].ToString();
			}
			return string.Join(".", b4str);
		}

		private static uint IP2Int(byte[] b4)
		{
			// Builds a value with b4[0] as the least significant byte.
			return b4[0] | ((uint)(b4[1]) << 8) | ((uint)b4[2] << 16) | ((uint)b4[3] << 24);
		}

		// Read IP4bytes from buffer
		private static void ReadIP(long offset, byte[] ip)
		{
			// We need to reverse the bytes
			for (int i = 0; i < 4; i++)
			{
				// For example, stored bytes 04 03 02 01 give {1,2,3,4}, most significant byte
				// first, matching dotted order.
				ip[i] = buffer[offset + 3 - i];
			}
		}

		/// <summary>
		/// Compares bytes most significant first, so the result follows numeric address order.
		/// </summary>
		private static int CompareIP(byte[] ip, byte[] beginIP)
		{
			for (int i = 0; i < 4; i++)
			{
				int r = CompareByte(ip[i], beginIP[i]);
				if (r != 0)
					return r;
			}
			return 0;
		}

		private static int CompareByte(byte byte1, byte byte2)
		{
			if (byte1 > byte2)
				return 1;
			else if (byte1 == byte2)
				return 0;
			else
				return -1;
		}

		private static long ReadLong4(long offset)
		{
			// Little-endian unsigned 32-bit read, giving 0 to 4294967295.
			return 0L |
				(uint)(buffer[offset + 0] & 0xFF) |
				((buffer[offset + 1] << 8) & 0xFF00) |
				((buffer[offset + 2] << 16) & 0xFF0000) |
				((buffer[offset + 3] << 24) & 0xFF000000);
		}

		private static long ReadLong3(long offset)
		{
			// Little-endian 24-bit read; bytes 10 20 30 give 0x302010.
			return 0L |
				(uint)(buffer[offset + 0] & 0xFF) |
				((buffer[offset + 1] << 8) & 0xFF00) |
				((buffer[offset + 2] << 16) & 0xFF0000);
		}

		private static long GetMiddleOffset(long begin, long end)
		{
			// Halves the whole records between begin and end, with at least one step so the search
			// always moves.
			long records = (end - begin) / IP_RECORD_LENGTH;
			records >>= 1;
			if (records == 0)
				records = 1;
			return begin + records * IP_RECORD_LENGTH;
		}
	}
}
