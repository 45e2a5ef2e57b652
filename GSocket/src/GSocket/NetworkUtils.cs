/*
 * Shared network settings for a socket client (connection-type codes, timeouts, host and port
 * lists), plus UTF-8 string/byte conversion and a millisecond Unix-epoch clock.
 */
using System;
using System.Text;
using Libs.Utils;
using UnityEngine;

namespace GSocket {
    public class NetworkUtils {
        public const int VERSION = 1;
        public const string DEFAULT_GT_KEY = "REPLACE_WITH_GT_KEY";
        public const string TEST_USER_ID = "12345";
        public const string TEST_MECHINE_CODE = "test_machine_code";
        public const string PUBLIC_GROUP_ID = "183479";
        public const int CONN_TYPE_PROXY = 0;
        public const int CONN_TYPE_DIR = 1;
        public const int DEFAULT_TIMEOUT = 20000;
        public const int MSG_BROADCAST = 2;
        public const long PROTOCOL_STAT_TIMEOUT = 10000;//协议统计超时时间10秒
        public const int MAX_PROTOCOL_TIMEOUT = 3;//同一个协议超时的个数


		/// <summary>
		/// Plain static arrays, not readonly, so other code can reassign or edit them.
		/// </summary>
		public static string[] HOSTS = new string[] { "192.168.1.201" };


        public static int[] PORTS = { 8000 };

        /**字符串转字节数组 */
        public static byte[] GetBytes(string value) {
            return Encoding.UTF8.GetBytes(value);
        }

        /**字节数组转字符串 */
        public static string GetString(Byte[] value) {
            // A null array is logged and mapped to an empty string instead of being passed to
            // Encoding.GetString.
            if (value == null) {
                Log.Error("NetworkUtils GetString 值为空，返回空字符串");
                return "";
            }
            return Encoding.UTF8.GetString(value);
        }

        //获取当前时间戳(毫秒)
        public static long GetCurrentMS() {
            // Gives milliseconds since 1970-01-01 UTC; Convert.ToInt64 rounds the fractional
            // double to the nearest value, so 1.6 becomes 2.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
        }
    }
}
