using UnityEngine;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JaldaRix
{
	/// <summary>
	/// Wraps one native device-manager handle from the "liveplay" library and tracks separate test
	/// states for the speaker and the microphone. Most public wrappers check the handle first and
	/// return -1 with an error log when it is zero.
	/// </summary>
	public class DeviceManager : MonoBehaviour
	{
		/// <summary>
		/// A two-state gate shared by both test flows. PlaySpeakerTest/PlayAudioTest require Idle
		/// and move to StartTest, and the matching Stop methods require StartTest and move back to
		/// Idle.
		/// </summary>
		public enum enDeviceState
		{
			Idle,
			StartTest,
		}

		/// <summary>
		/// Set by GetInstance and cleared in OnDestroy, so the next GetInstance after destruction
		/// adds a fresh component.
		/// </summary>
		private static DeviceManager _instance;

		private IntPtr _player;
		/// <summary>
		/// Creates the native handle lazily on first read and applies the default audio format
		/// right after. If creation returns zero, _player stays zero and every later read tries to
		/// create it again.
		/// </summary>
		private IntPtr player
		{
			get
			{
				if (_player == IntPtr.Zero)
				{
					_player = DALRATRA_CreateDeviceMagage();
					if (_player != IntPtr.Zero) {
						// _player is assigned before this call, so the player read inside
						// SetAudioFormat returns the stored handle instead of re-entering
						// creation.
						SetAudioFormat();
					}
				}

				return _player;
			}
		}

		/// <summary>
		/// Speaker test state. It is private, while the microphone state below is a public field
		/// that other code can read and write directly.
		/// </summary>
		private enDeviceState _speakerState;
		public enDeviceState _audioState;

		[DllImport("liveplay")]
		private static extern IntPtr DALRATRA_CreateDeviceMagage();

		[DllImport("liveplay")]
		private static extern int DALRATRA_DestroyDeviceMagage( IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_PlaySpeaker(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_PlayAudio(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_GetSpeakerVolume(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_GetAudioVolume(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_StopSpeaker( IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_StopAudio(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetSpeakerDeviceVolume(IntPtr player, int volume);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_GetSpeakerDeviceVolume(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetAudioDeviceVolume(IntPtr player, int volume);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_GetAudioDeviceVolume(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetAudioFormat(IntPtr player, ushort usPreferredSamplesPerSec, ushort usPreferredBitsPerSample, ushort usPreferredChannels);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetAudioDeviceMute(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetAudioDeviceUnmute(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetSpeakerDeviceMute(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetSpeakerDeviceUnmute(IntPtr player);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetSpeakerDeviceIndex(IntPtr player, int index);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetAudioDeviceIndex(IntPtr player, int index);

		/// <summary>
		/// Returns a pointer to one native string, with its byte length in strLen. getString only
		/// uses that length on its fallback decoding path.
		/// </summary>
		[DllImport("liveplay")]
		private static extern IntPtr DALRATRA_DevMg_GetAudioDevice(IntPtr player, out int strLen);

		[DllImport("liveplay")]
		private static extern IntPtr DALRATRA_DevMg_GetSpeakerDevice(IntPtr player, out int strLen);

		/// <summary>
		/// These three imports take no handle, so their wrappers never trigger lazy creation of the
		/// native manager.
		/// </summary>
		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetEchoCancelEnable(bool enable);

		[DllImport("liveplay")]
		private static extern int DALRATRA_DevMg_SetDenoiseEnable(bool enable);

		[DllImport("liveplay")]
		private static extern int GetNetByteCount();

		/// <summary>
		/// On the first call, or after OnDestroy has cleared _instance, this creates the component
		/// through Libs.Managers.SingletonManager.AddComponent. Otherwise it returns the cached
		/// instance.
		/// </summary>
		public static DeviceManager GetInstance()
		{
			if (_instance == null)
			{
				_instance = Libs.Managers.SingletonManager.AddComponent<DeviceManager>();
			}

			return _instance;
		}

		/// <summary>
		/// Forwards the native byte counter directly. No handle check is done because the native
		/// call takes no handle.
		/// </summary>
		public int GetVideoNetByteCount()
		{
			return GetNetByteCount();
		}

		/// <summary>
		/// Defaults are 44100 Hz, 16 bits per sample and 2 channels. Its only caller is the player
		/// getter, right after a handle is created, so the defaults are what every new handle gets.
		/// </summary>
		private void SetAudioFormat(ushort usPreferredSamplesPerSec = 44100, ushort usPreferredBitsPerSample = 16, ushort usPreferredChannels = 2)
		{
			DALRATRA_DevMg_SetAudioFormat(player, usPreferredSamplesPerSec, usPreferredBitsPerSample, usPreferredChannels);
		}
		/// <summary>
		/// The native side returns all device names as one ';'-separated string, which is split
		/// into an array: "A;B" becomes ["A","B"]. A trailing ';' would add an empty last element,
		/// as String.Split keeps empty entries. A zero handle or a zero list pointer yields an
		/// empty array.
		/// </summary>
		public string[] GetAudioDevices()
		{
			Libs.Utils.Log.Info("GetAudioDevices  00");
			if(player != IntPtr.Zero)
			{
				Int32 strLen;
				IntPtr p = DALRATRA_DevMg_GetAudioDevice(player, out strLen);
				if(p != IntPtr.Zero)
				{
					return getString(p, strLen).Split(new char[]{';'});
				}
				else
				{
					Libs.Utils.Log.Error(this, "无法获取设备列表");
				}
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取麦克风,设备创建失败");
			}
			return new string[]{};
		}

		/// <summary>
		/// Same flow as GetAudioDevices, but it uses the native speaker list.
		/// </summary>
		public string[] GetSpeakerDevices()
		{
			if(player != IntPtr.Zero)
			{
				Int32 strLen;
				IntPtr p = DALRATRA_DevMg_GetSpeakerDevice(player, out strLen);
				if(p != IntPtr.Zero)
				{
					return getString(p, strLen).Split(new char[]{';'});
				}
				else
				{
					Libs.Utils.Log.Error(this, "无法获取设备列表");
				}
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取麦克风,设备创建失败");
			}
			return new string[]{};
		}

		/// <summary>
		/// First reads the pointer as a null-terminated ANSI string. Only if that yields null does
		/// it copy strLen raw bytes, convert them from gb2312 to UTF-8 and decode them. A zero
		/// pointer returns "" and the length is ignored.
		/// </summary>
		private string getString(IntPtr strPtr, int strLen)
		{
			if(strPtr != IntPtr.Zero){
				var text = Marshal.PtrToStringAnsi(strPtr);
				// Marshal.Copy below reads exactly strLen bytes from the native buffer, so strLen
				// must not exceed what the native side allocated.
				Byte[] gbkBytes = new Byte[strLen];

				if (text == null) {
					Marshal.Copy(strPtr, gbkBytes, 0, strLen);
					try
					{
						// GetEncoding throws if gb2312 is unavailable on the runtime. The catch
						// below only logs the message and rethrows, so the exception reaches the
						// caller of GetAudioDevices/GetSpeakerDevices.
						byte[] utf8Bytes = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding("gb2312"), System.Text.Encoding.UTF8, gbkBytes);
						text = Encoding.UTF8.GetString(utf8Bytes);
					}
					catch(System.Exception e)
					{
						Libs.Utils.Log.Info("System.Exception", e.Message);
						throw;
					}
				}
				Libs.Utils.Log.Info("C++ GetDevices :", text);
				return text;
			}
			return "";
		}

		/// <summary>
		/// The state switches to StartTest before the native start call, whose return value is not
		/// used. A second call while a test runs is rejected by the Idle check.
		/// </summary>
		public void PlaySpeakerTest()
		{
			if(_speakerState != enDeviceState.Idle)
			{
				Libs.Utils.Log.Error(this, "当前不是Idle状态，无法开始扬声器测试");
				return;
			}

			if(player != IntPtr.Zero)
			{
				_speakerState = enDeviceState.StartTest;
				DALRATRA_DevMg_PlaySpeaker(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取设备管理器，开启扬声器测试失败");
			}
		}

		/// <summary>
		/// Only allowed after PlaySpeakerTest has set StartTest. The state returns to Idle before
		/// the native stop call.
		/// </summary>
		public void StopSpeakerTest()
		{
			if( _speakerState != enDeviceState.StartTest) {
				Libs.Utils.Log.Error(this, "当前并没有开始扬声器测试，无法停止");
				return;
			}

			if(player != IntPtr.Zero)
			{
				_speakerState = enDeviceState.Idle;
				DALRATRA_DevMg_StopSpeaker(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取设备管理器，停止扬声器测试失败");
			}
		}

		/// <summary>
		/// Mirrors PlaySpeakerTest for the microphone, using _audioState as its gate.
		/// </summary>
		public void PlayAudioTest()
		{
			if(_audioState != enDeviceState.Idle)
			{
				Libs.Utils.Log.Error(this, "当前不是Idle状态，无法开启麦克风测试");
				return;
			}

			if(player != IntPtr.Zero)
			{
				_audioState = enDeviceState.StartTest;
				DALRATRA_DevMg_PlayAudio(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取设备管理器，开启麦克风测试失败");
			}
		}

		/// <summary>
		/// Mirrors StopSpeakerTest for the microphone and puts _audioState back to Idle.
		/// </summary>
		public void StopAudioTest()
		{
			if(_audioState != enDeviceState.StartTest)
			{
				Libs.Utils.Log.Error(this, "当前不是麦克风测试状态，无法停止");
				return;
			}

			if(player != IntPtr.Zero)
			{
				_audioState = enDeviceState.Idle;
				DALRATRA_DevMg_StopAudio(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取设备管理器，停止麦克风测试失败");
			}
		}

		/// <summary>
		/// Returns -2 when no speaker test is running, -1 when the handle is unavailable, and
		/// otherwise the native value. Callers can tell the two failure cases apart by these codes.
		/// </summary>
		public int GetSpeakerTestVolume()
		{
			if(_speakerState != enDeviceState.StartTest)
			{
				Libs.Utils.Log.Error(this, "当前不是扬声器测试状态，无法获得测试音量");
				return -2;
			}

			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_GetSpeakerVolume(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取设备管理器，循环获取扬声器测试音量失败");
				return -1;
			}
		}

		/// <summary>
		/// Same return scheme as GetSpeakerTestVolume: -2 when no microphone test is running, -1
		/// when there is no handle.
		/// </summary>
		public int GetAudioTestVolume()
		{
			if(_audioState != enDeviceState.StartTest)
			{
				Libs.Utils.Log.Error(this, "当前不是麦克风测试状态，无法获得测试音量");
				return -2;
			}

			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_GetAudioVolume(player);
			}
			else
			{

				Libs.Utils.Log.Error(this, "无法获取设备管理器，循环获取麦克风测试音量失败");
				return -1;
			}
		}
		/// <summary>
		/// Returns 0 whenever a handle exists and discards the native result, unlike the mute and
		/// index wrappers below, which pass the native code through.
		/// </summary>
		public int SetSpeakerDeviceVolume(int volume)
		{
			if(player != IntPtr.Zero)
			{
				DALRATRA_DevMg_SetSpeakerDeviceVolume(player,volume);
				return 0;
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取设备管理器，设置扬声器设备声音失败");
				return -1;
			}
		}

		/// <summary>
		/// Returns the native value directly, so a -1 from the native side looks the same as the
		/// missing-handle -1.
		/// </summary>
		public int GetSpeakerDeviceVolume()
		{
			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_GetSpeakerDeviceVolume(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取设备管理器，获取扬声器设备声音失败");
				return -1;
			}
		}
		/// <summary>
		/// Same shape as SetSpeakerDeviceVolume: 0 whenever a handle exists, -1 otherwise.
		/// </summary>
		public int SetAudioDeviceVolume(int volume)
		{
			if(player != IntPtr.Zero)
			{
				DALRATRA_DevMg_SetAudioDeviceVolume(player, volume);
				return 0;
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取设备管理器，设置麦克风设备音量失败");
				return -1;
			}
		}

		public int GetAudioDeviceVolume()
		{
			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_GetAudioDeviceVolume(player);
			}
			else
			{


				Libs.Utils.Log.Error(this, "无法获取设备管理器，获取麦克风设备音量失败");
				return -1;
			}
		}
		/// <summary>
		/// The mute and unmute wrappers pass the native return code through unchanged and use -1
		/// only when there is no handle.
		/// </summary>
		public int SetAudioDeviceMute()
		{
			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_SetAudioDeviceMute(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获得设备管理器，麦克风静音设置失败");
				return -1;
			}
		}

		public int SetAudioDeviceUnmute()
		{
			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_SetAudioDeviceUnmute(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获得设备管理器，麦克风非静音设置失败");
				return -1;
			}
		}
		public int SetSpeakerDeviceMute()
		{
			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_SetSpeakerDeviceMute(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获得设备管理器，扬声器静音设置失败");
				return -1;
			}
		}

		public int SetSpeakerDeviceUnmute()
		{
			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_SetSpeakerDeviceUnmute(player);
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获得设备管理器，扬声器非静音设置失败");
				return -1;
			}
		}

		/// <summary>
		/// Passes the index and the native return code through unchanged. No range check is done on
		/// the managed side.
		/// </summary>
		public int SetAudioDeviceIndex(int index)
		{
			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_SetAudioDeviceIndex(player, index);
			}
			else
			{


				Libs.Utils.Log.Error(this, "无法获得设备管理器，设置麦克风索引失败");
				return -1;
			}
		}
		public int SetSpeakerDeviceIndex(int index )
		{
			if(player != IntPtr.Zero)
			{
				return DALRATRA_DevMg_SetSpeakerDeviceIndex(player, index);
			}
			else
			{


				Libs.Utils.Log.Error(this, "无法获得设备管理器，设置扬声器索引失败");
				return -1;
			}
		}

		/// <summary>
		/// No handle is read here, so toggling echo cancellation or denoise works without creating
		/// the native manager.
		/// </summary>
		public void SetEchoCancelEnable( bool enable )
		{
			DALRATRA_DevMg_SetEchoCancelEnable(enable);
		}

		public void SetDenoiseEnable( bool enable )
		{
			DALRATRA_DevMg_SetDenoiseEnable(enable);
		}

		/// <summary>
		/// Running tests are stopped before the handle is destroyed, since the handle is not used
		/// after destruction. Both fields are then cleared, so GetInstance will build a new
		/// component.
		/// </summary>
		public void OnDestroy()
		{
			if(_audioState == enDeviceState.StartTest)
			{
				DALRATRA_DevMg_StopAudio( player );
			}
			if(_speakerState == enDeviceState.StartTest)
			{
				DALRATRA_DevMg_StopSpeaker( player );
			}
			if(player != IntPtr.Zero)
			{
				DALRATRA_DestroyDeviceMagage( player );
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取设备管理器，初始化失败");
			}

			_player = IntPtr.Zero;
			_instance = null;
		}

	}
}

namespace JalneRa 
{
	/// <summary>
	/// Wraps a native audio-only player with a small state machine. StartPlay moves from Idle to
	/// Preparing, the native PlaySuccess callback moves to Playing, and StopPlay or any failure
	/// callback returns to Idle.
	/// </summary>
	public class Audio : MonoBehaviour
	{
		/// GAudio回调。
		///
		/// @param[in] statusCode 状态码
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate void JalneRaCallback(int statusCode);

		private static Audio _instance;

		private IntPtr _player;
		/// <summary>
		/// Lazily creates the native player and passes _msgCb as its callback. _msgCb is built in
		/// Awake, so the handle should only be read after Awake has run. A zero result is retried
		/// on every read.
		/// </summary>
		private IntPtr player
		{
			get
			{
				if (_player == IntPtr.Zero)
				{
					_player = DALRATRA_OnlyAudioCreatePlayer(_msgCb);
				}

				return _player;
			}
		}

		private StateEnum _currentState;
		private String _userName = "";
		private String _roomID = "";
		private String _uuid = "";
		/// <summary>
		/// Holds the delegate passed to native code for the component's lifetime. Native code keeps
		/// only a function pointer, so this reference is what keeps the delegate from being garbage
		/// collected.
		/// </summary>
		private JalneRaCallback _msgCb;
		/// <summary>
		/// Written only by the callback handlers and never reset by StartPlay, so it keeps the last
		/// recorded error until another one overwrites it.
		/// </summary>
		private ErrorEnum _errorCode;

		#region 状态变化
		public StateEnum currentState
		{
			get { return _currentState; }
		}
		/// <summary>
		/// Raised by setCurrentState with (sender, old state, new state), and only when the state
		/// actually changes.
		/// </summary>
		public event Libs.Core.Listener<Audio, StateEnum, StateEnum> onStateChanged;

		#endregion

		#region 错误码

		public ErrorEnum errorCode
		{
			get{ return _errorCode;}
		}
		#endregion

		[DllImport("liveplay")]
		private static extern IntPtr DALRATRA_OnlyAudioCreatePlayer(JalneRaCallback msgCb);

		[DllImport("liveplay")]
		private static extern int DALRATRA_OnlyAudioSetUserName( IntPtr player, String userName );

		[DllImport("liveplay")]
		private static extern int DALRATRA_OnlyAudioSetRoomId( IntPtr player, String roomID );

		[DllImport("liveplay")]
		private static extern int DALRATRA_OnlyAudioSetUuId( IntPtr player, String uuid );

		#region 获取设备
		[DllImport("liveplay")]
		[return: MarshalAs(UnmanagedType.SysInt)]
		private static extern IntPtr DALRATRA_OnlyAudioGetAudioDevice(IntPtr player, out Int32 deviceLen);

		[DllImport("liveplay")]
		private static extern int DALRATRA_OnlyAudioSetAudioDeviceIndex( IntPtr player, int deviceID );

		#endregion
		[DllImport("liveplay")]
		private static extern int DALRATRA_OnlyAudioSetAudioFormat( IntPtr player, ushort usPreferredSamplesPerSec, ushort usPreferredBitsPerSample, ushort usPreferredChannels);

		[DllImport("liveplay")]
		private static extern int DALRATRA_OnlyAudioStartPlay( IntPtr player );

		[DllImport("liveplay")]
		private static extern int DALRATRA_OnlyAudioStopPlay( IntPtr player );

		[DllImport("liveplay")]
		private static extern int DALRATRA_OnlyAudioDestroyPlayer( IntPtr player );

		[DllImport("liveplay")]
		private static extern IntPtr DALRATRA_OnlyAudioGetAudioProcess(IntPtr player, out Int32 deviceLen);

		[DllImport("liveplay")]
		private static extern int DALRATRA_OnlyAudioSetAudioProcessIndex( IntPtr player, int index );
		
		/// <summary>
		/// Same singleton pattern as DeviceManager.GetInstance: create on the first call or after
		/// OnDestroy, otherwise return the cached instance.
		/// </summary>
		public static Audio GetInstance()
		{
			if (_instance == null)
			{
				_instance = Libs.Managers.SingletonManager.AddComponent<Audio>();
			}

			return _instance;
		}

		#region Unity

		/// <summary>
		/// Must run before the first player read, because creating the native player needs _msgCb.
		/// </summary>
		private void Awake()
		{
			_currentState = StateEnum.Idle;
			_msgCb = new JalneRaCallback(this.__onMsg);
		}

		private void Start()
		{
		}
		/// <summary>
		/// Selects the capture device by index and then sets the format, with defaults of 44100 Hz,
		/// 16 bits and 2 channels. Reading player here may create the native player.
		/// </summary>
		public void SetAudioDevice(int deviceID
			,ushort usPreferredSamplesPerSec = 44100
			, ushort usPreferredBitsPerSample = 16
			, ushort usPreferredChannels = 2)
		{
			if (player == IntPtr.Zero)
			{
				Libs.Utils.Log.Error(this, "无法设置麦克风,设备创建失败");
				return;
			}
			DALRATRA_OnlyAudioSetAudioDeviceIndex(player, deviceID);
			DALRATRA_OnlyAudioSetAudioFormat(player, usPreferredSamplesPerSec, usPreferredBitsPerSample, usPreferredChannels);
		}

		/// <summary>
		/// Splits the native ';'-separated device string into names and returns an empty array if
		/// the handle or the pointer is zero.
		/// </summary>
		public string[] GetAudioDevices()
		{
			if(player != IntPtr.Zero)
			{
				Int32 deviceLen;
				IntPtr p = DALRATRA_OnlyAudioGetAudioDevice(player, out deviceLen);
				if(p != IntPtr.Zero)
				{
					return getString(p, deviceLen).Split(new char[]{';'});
				}
				else
				{
					Libs.Utils.Log.Error(this, "无法获取麦克风列表");
				}
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获取麦克风,设备创建失败");
			}
			return new string[]{};
		}

		/// <summary>
		/// Same split scheme as GetAudioDevices, applied to the native process list. The raw string
		/// is logged before splitting.
		/// </summary>
		public string[] GetMusicPlayerList()
		{
			if(player != IntPtr.Zero)
			{
				Int32 deviceLen;
				IntPtr p = DALRATRA_OnlyAudioGetAudioProcess(player, out deviceLen);
				if(p != IntPtr.Zero)
				{
					String strResult = getString(p, deviceLen);
					Libs.Utils.Log.Info(this, "获得得播放器列表：" , strResult);
					return strResult.Split(new char[]{';'});
				}
				else
				{
					Libs.Utils.Log.Error(this, "无法获得音乐播放器列表");
				}
			}
			else
			{
				Libs.Utils.Log.Error(this, "无法获得音乐播放器列表，设备创建失败");
			}
			return new string[]{};
		}

		/// <summary>
		/// Forwards the index to native code. The native return value is not used.
		/// </summary>
		public void SetMusicPlayerIndex( int index )
		{
			if (player == IntPtr.Zero)
			{
				Libs.Utils.Log.Error(this, "无法设置音乐播放器索引,设备创建失败");
				return;
			}
			Libs.Utils.Log.Info(this, "设置混音软件所引：", index);

			DALRATRA_OnlyAudioSetAudioProcessIndex(player , index);
		}

		/// <summary>
		/// Same decoding as DeviceManager.getString: ANSI first, then a gb2312-to-UTF-8 conversion
		/// of strLen bytes only if the ANSI read gave null.
		/// </summary>
		private string getString(IntPtr strPtr, int strLen)
		{
			if(strPtr != IntPtr.Zero){
				var text = Marshal.PtrToStringAnsi(strPtr);
				Byte[] gbkBytes = new Byte[strLen];
				if (text == null) {
					Marshal.Copy(strPtr, gbkBytes, 0, strLen);
					try
					{
						byte[] utf8Bytes = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding("gb2312"), System.Text.Encoding.UTF8, gbkBytes);
						text = Encoding.UTF8.GetString(utf8Bytes);
					}
					catch(System.Exception e)
					{
						Libs.Utils.Log.Info("System.Exception", e.Message);
						throw;
					}
				}
				Libs.Utils.Log.Info("C++ GetDevices :", text);
				return text;
			}
			return "";
		}

		/// <summary>
		/// These three values are stored only on the managed side and sent to native code inside
		/// StartPlay. Changes therefore take effect on the next StartPlay from Idle.
		/// </summary>
		public string userName
		{
			get { return _userName; }
			set { _userName = value; }
		}

		public string roomID
		{
			get { return _roomID; }
			set { _roomID = value; }
		}

		public string uuid
		{
			get { return _uuid; }
			set { _uuid = value; }
		}

		/// <summary>
		/// A request for the current state only logs an error and fires no event. For example, a
		/// failure callback arriving while already Idle leaves the state untouched.
		/// </summary>
		private void setCurrentState(StateEnum targetState)
		{
			if (_currentState != targetState)
			{
				StateEnum oldState = _currentState;

				Libs.Utils.Log.Info(this, "状态切换", _currentState, "-->", targetState);
				_currentState = targetState;

				if(onStateChanged != null)
				{
					onStateChanged(this, oldState, _currentState);
				}
			}
			else
			{
				Libs.Utils.Log.Error(this, "相同状态切换", _currentState, targetState);
			}
		}

		/// <summary>
		/// Called from native code, possibly on a thread other than the main one. Every code is
		/// dispatched to the main thread before changing state.
		/// </summary>
		private void __onMsg(int statusCode)
		{
			Libs.Utils.Log.Info("JalneRa.Audio.__onMsg", "采集端状态回调", statusCode);
			// PlaySuccess moves to Playing, PlayFailed moves to Idle, and Error_Playing records a
			// network error before moving to Idle. Every other code falls into the last branch.
			if (statusCode == (int)StatusCodeEnum.PlaySuccess)
			{
				Libs.Threads.ThreadBridge.ExecuteAtMainThread(() =>
				{
					Libs.Utils.Log.Info(this, "开始连麦", StateEnum.Playing);
					setCurrentState(StateEnum.Playing);
				});
			}
			else if (statusCode == (int)StatusCodeEnum.PlayFailed)
			{
				Libs.Threads.ThreadBridge.ExecuteAtMainThread(() =>
				{
					Libs.Utils.Log.Info(this, "连麦失败", StateEnum.Idle);
					setCurrentState(StateEnum.Idle);
				});
			}
			else if (statusCode == (int)StatusCodeEnum.Error_Playing)
			{
				Libs.Threads.ThreadBridge.ExecuteAtMainThread(() =>
				{
					_errorCode = ErrorEnum.Err_Playing_NetworkIssue;
					Libs.Utils.Log.Error(this, "收到GAudio因为网络原因断开的事件");
					setCurrentState(StateEnum.Idle);
				});
			}
			else
			{
				// Any code not matched above ends in Idle. _errorCode changes only for the three
				// codes tested here; otherwise it keeps its previous value.
				Libs.Threads.ThreadBridge.ExecuteAtMainThread(() =>
				{
					if (statusCode == (int)StatusCodeEnum.Event_On_Unknown_Exc)
					{
						_errorCode = ErrorEnum.Err_Unknown;
					}
					if (statusCode == (int)StatusCodeEnum.Error_Found_Audio_Device)
					{
						_errorCode = ErrorEnum.Err_Found_Audio_Device;
					}
					if (statusCode == (int)StatusCodeEnum.Error_Open_Audio_Device)
					{
						_errorCode = ErrorEnum.Err_Open_Audio_Device;
					}
					Libs.Utils.Log.Error(this, "JalneRa, error:" + errorCode);
					setCurrentState(StateEnum.Idle);
				});
			}
		}

		/// <summary>
		/// Returns 0 when there is no handle or the state is not Idle, and 1 once native start
		/// accepts. A negative native code is returned as-is with the state unchanged. For example,
		/// a native -3 returns -3 and the state stays Idle.
		/// </summary>
		public int StartPlay()
		{
			if (player == IntPtr.Zero)
			{
				Libs.Utils.Log.Error(this, "设备初始化失败");
				return 0;
			}
			if (_currentState == StateEnum.Idle)
			{
				// Name, room and uuid are pushed before the native start so the session uses the
				// latest managed values.
				DALRATRA_OnlyAudioSetUserName(player, _userName);
				DALRATRA_OnlyAudioSetRoomId(player, _roomID);
				DALRATRA_OnlyAudioSetUuId(player, _uuid);
				int iSDKReturn = DALRATRA_OnlyAudioStartPlay(player);
				if (iSDKReturn >= 0)
				{
					Libs.Utils.Log.Info(this, "正在准备连麦", StateEnum.Preparing);
					// Playing is not set here. It arrives later through the PlaySuccess callback
					// on the main thread.
					setCurrentState(StateEnum.Preparing);
					return 1;
				}
				else
				{
					Libs.Utils.Log.Error(this, "开启连麦失败，返回码: ", iSDKReturn);
					return iSDKReturn;
				}
			}
			else
			{
				Libs.Utils.Log.Error(this, "当前不是Idel,无法开启音频", _currentState);
				return 0;
			}
		}

		/// <summary>
		/// Allowed only from Playing, so a call while Preparing returns 0. On native success the
		/// state goes to Idle directly, without waiting for a callback.
		/// </summary>
		public int StopPlay()
		{
			if (player == IntPtr.Zero)
			{
				Libs.Utils.Log.Error(this, "设备初始化失败");
				return 0;
			}
			if(_currentState == StateEnum.Playing)
			{
				int iSDKReturn = DALRATRA_OnlyAudioStopPlay(player);
				if (iSDKReturn >= 0)
				{
					Libs.Utils.Log.Info(this, "下麦成功", StateEnum.Idle);

					setCurrentState(StateEnum.Idle);
					return 1;
				}
				else
				{
					Libs.Utils.Log.Error(this, "下麦失败，返回码: ", iSDKReturn);
					return iSDKReturn;
				}
			}
			else
			{
				Libs.Utils.Log.Error(this, "当前不在采集,停止采集失败" , _currentState);
				return 0;
			}
		}

		/// <summary>
		/// Stops playback in any non-Idle state, Preparing included, then destroys the native
		/// player. Both fields are then cleared so GetInstance can create a new component.
		/// </summary>
		private void OnDestroy()
		{
			if (_currentState != StateEnum.Idle && player != IntPtr.Zero)
			{
				DALRATRA_OnlyAudioStopPlay(player);
			}

			if (player != IntPtr.Zero)
			{
				DALRATRA_OnlyAudioDestroyPlayer(player);
			}

			_player = IntPtr.Zero;
			_instance = null;
		}

		#endregion
	}
}
