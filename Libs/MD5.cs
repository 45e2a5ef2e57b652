using System;

namespace Libs.Crypto
{
	public static class MD5
	{
		/// <summary>
		/// A 32-digit MD5 hex string to its 16 raw bytes.
		/// </summary>
		public static byte[] MD5StringToHex(string md5)
		{
			byte[] result = new byte[md5.Length / 2];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = Convert.ToByte(md5.Substring(i * 2, 2), 16);
			}
			return result;
		}
	}
}
