/*
 * Wraps a native HID library in a single Unity component. Init runs HID_INIT only once and stores
 * the managed callback. Play sends a one-byte command from a worker thread and passes that
 * callback along. The native status returned through _onCallback is reposted to the main thread,
 * where it raises onStatus. CheckHardWareAvaliable calls the native check synchronously, and only
 * a return of zero counts as available.
 */
using System;
using System.Runtime.InteropServices;
using Libs.Core;
using Libs.Managers;
using Libs.Threads;
using Libs.Utils;
using UnityEngine;

namespace GHardware {
	public class Hardware : MonoBehaviour {
		private static Hardware _instance;

		private bool        _init;

		public event Listener<Hardware, int> onStatus;
		
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate void GHardwareCallback(int statusCode);

		[DllImport("MyDll", EntryPoint = "HID_INIT")]
		private static extern int HID_INIT();

		[DllImport("MyDll", EntryPoint = "HIDSendData")]
		private static extern int HIDSendData(byte data, GHardwareCallback callback);

		[DllImport("MyDll", EntryPoint = "HardWareCheck")]
		private static extern int HardWareCheck(byte data);

		public static Hardware GetInstance() {
			if (_instance == null) {
				_instance = SingletonManager.AddComponent<Hardware>();
			}

			return _instance;
		}

		private GHardwareCallback _callback;

		public int Init() {
			if (!_init) {
				Log.Info(this, "初始化硬件，这里只会执行一次");
				_init = true;
				// Kept in a field so the delegate given to native code stays referenced; until
				// Init runs it is null, so Play would pass a null callback.
				_callback = _onCallback;
				return HID_INIT();
			}
			Log.Info(this, "硬件已经初始化过，无需再次初始化");
			return -1;
		}

		public void Play(int actID) {
			Log.Info(this, "HID_SendData");
			Loom.StartSingleThread((arg) => {
				// Convert.ToByte throws for actID outside 0..255, and that exception is raised on
				// the worker thread.
				HIDSendData(Convert.ToByte(actID), _callback);
			}, actID);
		}

		private void _onCallback(int statusCode) {
			ThreadBridge.ExecuteAtMainThread(() => {
				if (onStatus != null) {
					onStatus(this, statusCode);
				}
			});
		}

		public bool CheckHardWareAvaliable (int deviceID) {
			Log.Info(this, "检查硬件");
			int retCode = HardWareCheck(Convert.ToByte(deviceID));
			Log.Info(this, "硬件检查返回值：", retCode);
			if (retCode != 0) //硬件检测失败
			{
				return false;
			}
			return true;
		}
	}
}
