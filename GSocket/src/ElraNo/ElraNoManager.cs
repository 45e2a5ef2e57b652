/*
 * Wraps a native login library, loaded as "VelneLorAPI", in a lazily created Unity singleton
 * component. Init builds a DLL path from the current user's registry and passes its UTF-8 bytes to
 * the native initializer, and UnInit releases it. The query methods call native functions and turn
 * the returned char pointers into strings through getString. getString reads ANSI text first and
 * otherwise converts a fixed-length gb2312 buffer to UTF-8.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Libs;
using Libs.Managers;
using Libs.Utils;
using Microsoft.Win32;
using UnityEngine;

namespace ElraNo
{
	public class ElraNoManager : MonoBehaviour
	{
		[DllImport("VelneLorAPI")]
		private static extern int bfapi_coinitialize(byte[] com_path, int len);

		[DllImport("VelneLorAPI")]
		private static extern void bfapi_couninitialize();

		[DllImport("VelneLorAPI")]
		private static extern bool bfapi_is_login();

		[DllImport("VelneLorAPI")]
		private static extern bool bfapi_is_velnelor_user();

		[DllImport("VelneLorAPI")]
		private static extern IntPtr bfapi_get_user_id();

		[DllImport("VelneLorAPI")]
		private static extern IntPtr bfapi_get_mac_addr(out int ret);

		[DllImport("VelneLorAPI")]
		private static extern IntPtr bfapi_get_guid(out int ret);

		[DllImport("VelneLorAPI")]
		private static extern IntPtr bfapi_get_user_name();

		[DllImport("VelneLorAPI")]
		private static extern IntPtr bfapi_get_user_name_ret(out int size);

		private static ElraNoManager _instance;

		public static ElraNoManager GetInstance()
		{
			if (_instance == null)
			{
				_instance = SingletonManager.AddComponent<ElraNoManager>();
			}
			return _instance;
		}

		/// <summary>
		/// Reads HKCU\SOFTWARE\Velnelor\AxPlayer "Path" and appends vip.dll; returns empty when a
		/// key or the value is missing.
		/// </summary>
		private string GetVipDllPath()
		{
			RegistryKey velnelorKey = Registry.CurrentUser.OpenSubKey("SOFTWARE").OpenSubKey("Velnelor");
			if (velnelorKey == null)
			{
				Log.Error(this, "VelneLor Open Faild");
				return "";
			}
			RegistryKey axPlayerKey = velnelorKey.OpenSubKey("AxPlayer");
			if (axPlayerKey == null)
			{
				Log.Error(this, "AXPlayer Open Faild");
				return "";
			}
			string path = (string)axPlayerKey.GetValue("Path");
			// A null or empty Path is returned unchanged, so callers see null or "" rather than a
			// bare "\vip.dll". A Path of D:\Player gives D:\Player\vip.dll.
			if (string.IsNullOrEmpty(path))
			{
				return path;
			}
			return path + "\\vip.dll";
		}

		public int Init()
		{
			string vipDllPath = GetVipDllPath();
			// A missing path returns -1, the same code as a missing file below, so callers cannot
			// tell the two cases apart.
			if (string.IsNullOrEmpty(vipDllPath))
			{
				return -1;
			}
			// The native side gets the UTF-8 byte count, not the character count. These differ for
			// non-ASCII paths, which is why both lengths are logged.
			byte[] bytes = Encoding.UTF8.GetBytes(vipDllPath);
			Log.Info(this, "VIPDLLPATH:", vipDllPath, "length:", vipDllPath.Length);
			Log.Info(this, "vipdllBytesArrayLength:", bytes.Length);
			if (FileUtils.FileExists(vipDllPath))
			{
				return bfapi_coinitialize(bytes, bytes.Length);
			}
			return -1;
		}

		public void UnInit()
		{
			Log.Info(this, "UnInit Function");
			bfapi_couninitialize();
		}

		public bool IsLogin()
		{
			return bfapi_is_login();
		}

		public bool IsVelneLorUser()
		{
			return bfapi_is_velnelor_user();
		}

		public string GetUserID()
		{
			IntPtr userIdPtr = bfapi_get_user_id();
			string userId = "";
			if (userIdPtr != IntPtr.Zero)
			{
				userId = getString(userIdPtr, 100);
			}
			// IDs shorter than 10 characters are reported as empty. This includes the "" left by a
			// null pointer, and also a value such as "12345".
			if (userId.Length < 10)
			{
				return string.Empty;
			}
			return userId;
		}

		public string GetUserName()
		{
			int size = 0;
			IntPtr userNamePtr = bfapi_get_user_name_ret(out size);
			string result = "";
			// The fallback buffer length is one less than the reported size, so a reported 8
			// passes 7 bytes to getString.
			size--;
			if (userNamePtr != IntPtr.Zero)
			{
				result = getString(userNamePtr, size);
			}
			return result;
		}

		public string GetUID()
		{
			int ret = -1;
			IntPtr guidPtr = bfapi_get_guid(out ret);
			// A value is returned only when the native call reports 0 and gives a non-null
			// pointer. The -1 above is overwritten by the out parameter.
			if (ret == 0)
			{
				if (guidPtr != IntPtr.Zero)
				{
					string uid = getString(guidPtr, 100);
					Log.Info(this, "uid:", uid);
					if (!string.IsNullOrEmpty(uid))
					{
						// Drops the first and last characters, so "{ABC}" becomes "ABC".
						uid = uid.Substring(1, uid.Length - 2);
						return uid;
					}
				}
				return string.Empty;
			}
			return string.Empty;
		}

		/// <summary>
		/// Text up to the terminator is read as ANSI. strLen matters only when that read yields
		/// null: exactly strLen bytes are then copied and converted from gb2312. A conversion error
		/// is logged and rethrown to the caller.
		/// </summary>
		private string getString(IntPtr strPtr, int strLen)
		{
			if (strPtr != IntPtr.Zero)
			{
				string text = Marshal.PtrToStringAnsi(strPtr);
				byte[] gbkBytes = new byte[strLen];
				if (text == null)
				{
					Marshal.Copy(strPtr, gbkBytes, 0, strLen);
					try
					{
						byte[] utf8Bytes = Encoding.Convert(Encoding.GetEncoding("gb2312"), Encoding.UTF8, gbkBytes);
						text = Encoding.UTF8.GetString(utf8Bytes);
					}
					catch (Exception ex)
					{
						Log.Info("System.Exception", ex.Message);
						throw;
					}
				}
				Log.Info("C++ GetDevices :", text);
				return text;
			}
			return "";
		}
	}
}
