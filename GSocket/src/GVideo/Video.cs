/*
 * Wraps the native liveplay capture player as one Unity component driven by a small state machine.
 * The player property creates the native player lazily with __onMsg as its status callback.
 * OnStage moves Idle to OnStaging, and the OnStageSuccess status then creates the shared texture
 * and moves to OnStage. From OnStage, StartTest or StartPlay starts native rendering, binds the
 * texture and runs the end-of-frame plugin coroutine; StopTest returns to OnStage and OffStage to
 * Idle. Status callbacks are queued through ThreadBridge.ExecuteAtMainThread before they touch the
 * texture, state or events.
 */
using Libs.Core;
using Libs.Managers;
using Libs.Threads;
using Libs.Utils;
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace GVideo
{
	public class Video : MonoBehaviour
	{
		#region DLL 接口
		/// <summary>
		/// Every entry point except SSKJ_CreatePlayer and SetTextureFromUnity takes the player
		/// handle. Return values of the Set calls and SSKJ_DestroyPlayer are ignored, while for
		/// OnStage, OffStage, StartRend, StopRend and StartPlay a negative value is treated as
		/// failure.
		/// </summary>
		[DllImport("liveplay", EntryPoint = "SSKJ_CreatePlayer")]
		private static extern IntPtr SSKJ_CreatePlayer(GVideoCallback msgCb);

		[DllImport("liveplay", EntryPoint = "SSKJ_SetUserName")]
		private static extern int SSKJ_SetUserName(IntPtr player, string userName);

		[DllImport("liveplay", EntryPoint = "SSKJ_SetRoomId")]
		private static extern int SSKJ_SetRoomId(IntPtr player, string roomID);

		[DllImport("liveplay", EntryPoint = "SSKJ_SetUuId")]
		private static extern int SSKJ_SetUuId(IntPtr player, string uuid);

		/****	视频设备相关接口		*** begin	*/
		[DllImport("liveplay", EntryPoint = "SSKJ_SetVideoDeviceIndex")]
		private static extern int SSKJ_SetVideoDeviceIndex(IntPtr player, int deviceID);

		/// <summary>
		/// 注意：C返回的char*;
		/// string 是对char*的封装,无参数返回
		/// Marshal.PtrToStringAnsi(IntPtr ptr);
		/// </summary>
		[DllImport("liveplay", EntryPoint = "SSKJ_GetVideoDevice")]
		[return: MarshalAs(UnmanagedType.SysInt)]
		private static extern IntPtr SSKJ_GetVideoDevice(IntPtr player, out int strLen);
		/****	视频设备相关接口		****	end	****/

		/****	音频输入相关接口		*** begin	*/
		[DllImport("liveplay", EntryPoint = "SSKJ_SetAudioDeviceIndex")]
		private static extern int SSKJ_SetAudioDeviceIndex(IntPtr player, int deviceID);


		/// <summary>
		/// Read by GetAudioDevices as a pointer plus a byte count, which getString turns into text
		/// that is then split on ';'.
		/// </summary>
		[DllImport("liveplay", EntryPoint = "SSKJ_GetAudioDevice")]
		[return: MarshalAs(UnmanagedType.SysInt)]
		private static extern IntPtr SSKJ_GetAudioDevice(IntPtr player, out int strLen);

		[DllImport("liveplay", EntryPoint = "SSKJ_GetAudioVolume")]
		private static extern int SSKJ_GetAudioVolume(IntPtr player);


		/****	音频输入、输出相关接口	****	end	*/

		/****	音频输出相关接口		*** begin	*/
		[DllImport("liveplay", EntryPoint = "SSKJ_SetSpeakerDeviceIndex")]
		private static extern int SSKJ_SetSpeakerDeviceIndex(IntPtr player, int deviceID);
		/// <summary>
		/// 注意：C返回的char*;
		/// string 是对char*的封装,无参数返回
		/// Marshal.PtrToStringAnsi(IntPtr ptr);
		/// </summary>
		[DllImport("liveplay", EntryPoint = "SSKJ_GetSpeakerDevice")]
		[return: MarshalAs(UnmanagedType.SysInt)]
		private static extern IntPtr SSKJ_GetSpeakerDevice(IntPtr player, out int strLen);

		[DllImport("liveplay", EntryPoint = "SSKJ_GetSpeakerVolume")]
		private static extern int SSKJ_GetSpeakerVolume(IntPtr player);
		/****	音频输出相关接口	****	end	*/

		/****	音频格式 通用*** begin	*/
		/// <summary>
		/// 	_Inout_		unsigned int		&uiPreferredSamplesPerSec,	// 每秒采样数（收流端的 Tinker Player 必须为2的倍数，腾讯后台之前要求为44100）
		///	_Inout_		unsigned int		&uiPreferredBitsPerSample,	// 每(单)声道采样点数据位数
		///	_Inout_		unsigned int		&uiPreferredChannels		// 声道数
		/// </summary>
		[DllImport("liveplay", EntryPoint = "SSKJ_SetAudioFormat")]
		private static extern int SSKJ_SetAudioFormat(IntPtr player,
			ushort usPreferredSamplesPerSec,
			ushort usPreferredBitsPerSample,
			ushort usPreferredChannels);

		/// <summary>
		/// 		_Inout_		unsigned int		&uiPreferredVideoWidth,		// 预采用的视频宽度
		///		_Inout_		unsigned int		&uiPreferredVideoHeight,	// 预采用的视频高度
		///		_Inout_		unsigned int		&uiPreferredFPS,			// 预采用的帧率(fps)
		///		_Inout_		unsigned int		&uiPreferredVideoRate,		// 预采用的码率(kps)
		///		_In_		int					encodeLevel					// 编码偏向，编码偏向不同，PC性能消耗不同
		///																	// 0：高等	(性能消耗高，画质高)
		///																	// 1：中等
		///																	// 2：低等	(性能消耗低，画质差)
		/// </summary>
		[DllImport("liveplay", EntryPoint = "SSKJ_SetVideoFormat")]
		private static extern int SSKJ_SetVideoFormat(IntPtr player,
			   uint uiPreferredVideoWidth,
			   uint uiPreferredVideoHeight,
			   uint uiPreferredVideoFPS,
			   uint uiPreferredVideoRate,
			   int encodeLevel);
		/***	音频格式 通用*****	end	*/

		/****	播放端相关接口	*** begin	*/
		[DllImport("liveplay", EntryPoint = "SSKJ_OnStage")]
		private static extern int SSKJ_OnStage(IntPtr player);

		[DllImport("liveplay", EntryPoint = "SSKJ_OffStage")]
		private static extern int SSKJ_OffStage(IntPtr player);

		[DllImport("liveplay", EntryPoint = "SSKJ_StartRend")]
		private static extern int SSKJ_StartRend(IntPtr player);

		[DllImport("liveplay", EntryPoint = "SSKJ_StopRend")]
		private static extern int SSKJ_StopRend(IntPtr player);

		[DllImport("liveplay", EntryPoint = "SSKJ_StartPlay")]
		private static extern int SSKJ_StartPlay(IntPtr player);

		/// <summary>
		/// Receives the native pointer of the Texture2D created on OnStageSuccess; it takes no
		/// player handle.
		/// </summary>
		[DllImport("liveplay", EntryPoint = "SetTextureFromUnity")]
		private static extern void SetTextureFromUnity(IntPtr pTex);

		[DllImport("liveplay", EntryPoint = "SSKJ_StopPlay")]
		private static extern int SSKJ_StopPlay(IntPtr player);

		[DllImport("liveplay", EntryPoint = "SSKJ_DestroyPlayer")]
		private static extern int SSKJ_DestroyPlayer(IntPtr player);

		/****	播放端相关接口	****	end	****/
		#endregion 

		private static Video _instance;

		/// <summary>
		/// Adds the component through SingletonManager on first use and caches it. Unity's
		/// overloaded == also treats a destroyed component as null, and OnDestroy clears _instance,
		/// so a later call adds a new one.
		/// </summary>
		public static Video GetInstance()
		{
			if (_instance == null)
			{
				_instance = SingletonManager.AddComponent<Video>();
			}
			return _instance;
		}
		/// <summary>
		/// Native handle; it stays IntPtr.Zero until the player getter creates it and becomes zero
		/// again after OnDestroy.
		/// </summary>
		private IntPtr _player;
		private StateEnum _currentState;

		/// <summary>
		/// Holds the delegate handed to native code so it stays reachable for as long as the
		/// component lives. Passing __onMsg directly would leave nothing in managed code keeping
		/// the marshalled callback alive.
		/// </summary>
		private GVideoCallback _msgCb;
		/// <summary>
		/// Size of the texture created on OnStageSuccess. The defaults match SetVideoDevice's, and
		/// only SetVideoDevice changes them.
		/// </summary>
		private int _width = 640;
		private int _height = 480;
		/// <summary>
		/// Shared render target, created on OnStageSuccess and destroyed by OffStage, by the
		/// device-not-found statuses and by OnDestroy.
		/// </summary>
		private Texture2D _tex;
		private MeshRenderer _mesh;
		private RawImage _rawImage;
		private string _userName = "";
		private string _roomID = "";
		private string _uuid = "";
		/// <summary>
		/// Err_Unknown until the first status callback, which resets it to Err_None before mapping
		/// the code.
		/// </summary>
		private ErrorEnum _errorCode = ErrorEnum.Err_Unknown;
		public event Listener<Video, StateEnum, StateEnum> onStateChanged;
		public event Listener<Video, ErrorEnum> onVideoError;
		/// <summary>
		/// The player getter passes _msgCb, so native creation relies on Awake having run first.
		/// </summary>
		private void Awake()
		{
			_currentState = StateEnum.Idle;
			_msgCb = __onMsg;

		}
		private IntPtr player
		{
			get
			{
				Log.Info(this, "Video Get Player");
				// If creation fails, _player stays zero, so every later access tries
				// SSKJ_CreatePlayer again. This includes avaliable and each public method's check.
				if (_player == IntPtr.Zero)
				{
					Log.Info(this, "Video Player is Null... Create it");
					_player = SSKJ_CreatePlayer(_msgCb);
					if (_player == IntPtr.Zero)
					{
						Log.Info(this, "SSKJ_CreatePlayer Faild");
					}
				}
				return _player;
			}
		}

		private void Start()
		{
		}

		public MeshRenderer mesh
		{
			get { return _mesh; }
			set
			{
				// The old renderer is cleared only if it still shows _tex, so a texture assigned
				// to it elsewhere is left alone. The new renderer receives _tex even while it is
				// still null before going on stage.
				if (_mesh != value)
				{
					if (_mesh != null && _mesh.material.mainTexture == _tex)
					{
						_mesh.material.mainTexture = null;
					}
				}
				_mesh = value;
				if (_mesh != null)
				{
					_mesh.material.mainTexture = _tex;
				}
			}
		}

		public RawImage rawImage
		{
			get { return _rawImage; }
			set
			{
				// Same hand-over rule as mesh: the old image is cleared only if it still shows
				// _tex, and the new one gets _tex, possibly null.
				if (_rawImage != value)
				{
					if (_rawImage != null && _rawImage.texture == _tex)
					{
						_rawImage.texture = null;
					}
				}
				_rawImage = value;
				if (_rawImage != null)
				{
					_rawImage.texture = _tex;
				}
			}
		}

		public StateEnum currentState
		{
			get
			{
				return _currentState;
			}
		}

		public ErrorEnum errorCode
		{
			get
			{
				return _errorCode;
			}
		}

		public bool avaliable
		{
			get
			{
				// Reading player here attempts creation, so this check can itself create the
				// native player.
				return player != IntPtr.Zero;
			}
		}

		/// <summary>
		/// 设置视频参数，目前只处理设置视频采集设备和质量
		/// 由于OnStage接口中有默认的视频格式，为了区分普通上麦和极速直播时的视频质量区别，所以提供该接口
		/// </summary>
		public void SetVideoDevice(int deviceID, uint quality, int encodeLevel = 2, uint uiPreferredVideoWidth = 640,
			uint uiPreferredVideoHeight = 480,
			uint uiPreferredVideoFPS = 15)
		{
			if (player != IntPtr.Zero)
			{
				// Width and height are stored for the texture made on the next OnStageSuccess, so
				// the texture only matches when this is called before OnStage. Quality is passed
				// in the video rate slot.
				_width = (int)uiPreferredVideoWidth;
				_height = (int)uiPreferredVideoHeight;
				SSKJ_SetVideoDeviceIndex(player, deviceID);
				SSKJ_SetVideoFormat(player, uiPreferredVideoWidth, uiPreferredVideoHeight, uiPreferredVideoFPS, quality, encodeLevel);
			}
			else
			{
				Log.Error(this, "无法设置视频设备,设备创建失败");
			}
		}

		public void SetVideoQuality(uint quality, int pcPerformance, uint uiPreferredVideoWidth = 640,
			uint uiPreferredVideoHeight = 480,
			uint uiPreferredVideoFPS = 15)
		{
			// Unlike SetVideoDevice, this leaves _width and _height unchanged, so the next texture
			// keeps the earlier size. pcPerformance goes in the encodeLevel slot.
			SSKJ_SetVideoFormat(player, uiPreferredVideoWidth, uiPreferredVideoHeight, uiPreferredVideoFPS, quality, pcPerformance);
		}

		public string[] GetVideoDevices()
		{
			if (player != IntPtr.Zero)
			{
				int iLen;
				IntPtr strPtr = SSKJ_GetVideoDevice(player, out iLen);

				if (strPtr != IntPtr.Zero)
				{
					string devicesStr = getString(strPtr, iLen);
					// Example: a native list "A;B" becomes {"A", "B"}, and a trailing ';' would
					// add an empty last entry.
					return devicesStr.Split(';');


				}
				else
				{
					Log.Error(this, "无法获取设备列表");
				}
			}
			else
			{
				Log.Error(this, "无法获取视频设备,设备创建失败");
			}
			// Failures return an empty array rather than null, so callers can iterate without a
			// check.
			return new string[0];
		}

		/// <summary>
		/// 只有在直播和测试状态下有效
		/// </summary>
		public int GetAudioVolume()
		{
			if (player != IntPtr.Zero)
			{
				return SSKJ_GetAudioVolume(player);
			}
			else
			{
				// Returning 0 with no player makes this indistinguishable from a reading of zero.
				return 0;
			}
		}

		/// <summary>
		///	_Inout_		unsigned int		&uiPreferredSamplesPerSec,	// 每秒采样数（收流端的 Tinker Player 必须为2的倍数，腾讯后台之前要求为44100）
		///	_Inout_		unsigned int		&uiPreferredBitsPerSample,	// 每(单)声道采样点数据位数
		///	_Inout_		unsigned int		&uiPreferredChannels		// 声道数
		/// </summary>
		public void SetAudioDevice(int deviceID,
			ushort usPreferredSamplesPerSec = 44100,
			ushort usPreferredBitsPerSample = 16,
			ushort usPreferredChannels = 2)
		{
			if (player != IntPtr.Zero)
			{
				SSKJ_SetAudioDeviceIndex(player, deviceID);
				// The device index is set before the format, so the format applies to the newly
				// chosen input.
				SSKJ_SetAudioFormat(player, usPreferredSamplesPerSec, usPreferredBitsPerSample, usPreferredChannels);
			}
			else
			{
				Log.Error(this, "无法设置麦克风,设备创建失败");
			}
		}

		public string[] GetAudioDevices()
		{
			Log.Info(this, "GetAudioDevices00");
			if (player != IntPtr.Zero)
			{
				int iLen;
				IntPtr strPtr = SSKJ_GetAudioDevice(player, out iLen);
				if (strPtr != IntPtr.Zero)
				{
					string devicesStr = getString(strPtr, iLen);
					return devicesStr.Split(';');
				}
				else
				{
					Log.Error(this, "无法获取设备列表");
				}
			}
			else
			{
				Log.Error(this, "无法获取麦克风,设备创建失败");
			}
			return new string[0];
		}

		/// <summary>
		/// 只有在直播和测试状态下有效
		/// </summary>
		public int GetSpeakerVolume()
		{
			if (player != IntPtr.Zero)
			{
				return SSKJ_GetSpeakerVolume(player);
			}
			else
			{
				return 0;
			}
		}

		public void SetSpeakerDevice(int deviceID,
			ushort usPreferredSamplesPerSec = 44100,
			ushort usPreferredBitsPerSample = 16,
			ushort usPreferredChannels = 2)
		{
			if (player != IntPtr.Zero)
			{
				SSKJ_SetSpeakerDeviceIndex(player, deviceID);
			}
			else
			{
				Log.Error(this, "无法设置扬声器,设备创建失败");
			}
		}

		public string[] GetSpeakerDevices()
		{
			if (player != IntPtr.Zero)
			{
				int iLen;
				IntPtr strPtr = SSKJ_GetSpeakerDevice(player, out iLen);
				if (strPtr != IntPtr.Zero)
				{
					string devicesStr = getString(strPtr, iLen);
					return devicesStr.Split(';');
				}
				else
				{
					Log.Error(this, "无法获取设备列表");
				}
			}
			else
			{
				Log.Error(this, "无法获取麦克风,设备创建失败");
			}
			return new string[0];
		}

		private string getString(IntPtr strPtr, int strLen)
		{
			// Reads the pointer as an ANSI string ending at the first zero byte. Only when that
			// yields null are strLen raw bytes copied and re-encoded from gb2312 to UTF-8. A
			// conversion exception is logged and rethrown to the caller.
			if (strPtr != IntPtr.Zero)
			{
				//1.获取的字符串转utf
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

		/// <summary>
		/// userName, roomID and uuid are only pushed to native code inside OnStage, so a change
		/// made while on stage takes effect at the next OnStage.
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

		private void setCurrentState(StateEnum targetState)
		{
			// A same-state request only logs and raises nothing. A real change raises
			// onStateChanged with the previous and the new state.
			if (_currentState != targetState)
			{
				var preState = _currentState;
				Log.Info(this, "状态切换", _currentState, "-->", targetState);
				_currentState = targetState;
				if (onStateChanged != null)
				{
					onStateChanged(this, preState, _currentState);
				}
			}
			else
			{
				Log.Error(this, "相同状态切换", _currentState, targetState);
			}

		}


		private void __onMsg(int statusCode)
		{
			Log.Info("GVideo.Video.__onMsg", "采集端状态回调", statusCode);
			// This reset happens on the calling thread before any queued action runs. The error
			// branch below overwrites it only for codes it maps, so an unmapped code is reported
			// to onVideoError as Err_None.
			_errorCode = ErrorEnum.Err_None;
			//上舞台
			if (statusCode == (int)StatusCodeEnum.OnStageSuccess)
			{
				// Texture creation, GetNativeTexturePtr and SetTextureFromUnity run inside the
				// queued action because they are Unity main-thread APIs.
				ThreadBridge.ExecuteAtMainThread(new Action(delegate
				{
					_tex = new Texture2D(_width, _height, TextureFormat.ARGB32, false);
					_tex.filterMode = FilterMode.Bilinear;
					_tex.Apply();
					SetTextureFromUnity(_tex.GetNativeTexturePtr());

					Log.Info(this, "上舞台成功,创建材质成功", StateEnum.OnStage);
					setCurrentState(StateEnum.OnStage);
				}), null);
			}
			//上舞台失败
			else if (statusCode == (int)StatusCodeEnum.OnStageFailed)
			{
				ThreadBridge.ExecuteAtMainThread(new Action(delegate
				{
					Log.Error(this, "上舞台失败", StateEnum.Idle);
					// The state change is raised before _errorCode is set, so onStateChanged
					// handlers read Err_None here while onVideoError receives Err_Drop_OnStage.
					setCurrentState(StateEnum.Idle);
					_errorCode = ErrorEnum.Err_Drop_OnStage;
					if (onVideoError != null)
					{
						onVideoError(this, _errorCode);
					}
				}), null);
			}
			//设备出错
			else
			{

				ThreadBridge.ExecuteAtMainThread(new Action(delegate
				{
					Log.Error("准备调用OffStage");
					// For statuses other than the two not-found-device codes, OffStage runs if a
					// player exists. It acts only in Playing, OnStage or OnTesting and moves to
					// Idle itself, so the final setCurrentState(Idle) just logs a same-state
					// error. A status arriving in OnStaging makes OffStage refuse, and the final
					// call moves OnStaging to Idle.
					if (statusCode != (int)StatusCodeEnum.Err_Found_Audio_Device && statusCode != (int)StatusCodeEnum.Err_Found_Video_Device)
					{
						//做一次OffStage
						if (_player != IntPtr.Zero)
						{
							Log.Error(this, "收到GVideo上报错误码，这里强行调用一次下舞台");
							OffStage();
						}
						else
						{
							Log.Error(this, "Create Video Player 失败,无需调用下舞台");
						}
					}
					else
					{
						Log.Error(this, "好吧，GVideo上报的错误码是没有找到音视频设备，不要再去调用下舞台了，会形成死循环的");
						// The frame loop and texture that OffStage would release are released here.
						StopCoroutine("CallPluginAtEndOfFrames");
						Object.Destroy(_tex);
						_tex = null;
					}

					//每次收到视频打开失败之后，调用一次当前状态切换。从Playing-Idle,
					//并且强行再调用一次OffStage
					if (statusCode == (int)StatusCodeEnum.Thread_Err_Audio_Encoder)
					{
						_errorCode = ErrorEnum.Err_Audio_Encoder;
					}
					if (statusCode == (int)StatusCodeEnum.Thread_Err_Flv_Muxer)
					{
						_errorCode = ErrorEnum.Err_Flv_Muxer;
					}
					if (statusCode == (int)StatusCodeEnum.Thread_Err_Video_Encoder)
					{
						_errorCode = ErrorEnum.Err_Video_Encoder;
					}
					//播放过程中掉线
					if (statusCode == (int)StatusCodeEnum.Thread_Err_Playing)
					{
						_errorCode = ErrorEnum.Err_Drop_Playing;
					}
					if (statusCode == (int)StatusCodeEnum.Thread_Err_OnStage)
					{
						_errorCode = ErrorEnum.Err_Drop_OnStage;
					}

					//没有找到音频设备
					if (statusCode == (int)StatusCodeEnum.Err_Found_Audio_Device)
					{
						_errorCode = ErrorEnum.Err_Found_Audio_Device;
					}
					//没有找到视频设备
					if (statusCode == (int)StatusCodeEnum.Err_Found_Video_Device)
					{
						_errorCode = ErrorEnum.Err_Found_Video_Device;
					}
					//打开音频设备失败
					if (statusCode == (int)StatusCodeEnum.Err_Open_Audio_Device)
					{
						_errorCode = ErrorEnum.Err_Open_Audio_Device;
					}
					//打开视频设备失败
					if (statusCode == (int)StatusCodeEnum.Err_Open_Video_Device)
					{
						_errorCode = ErrorEnum.Err_Open_Video_Device;
					}
					if (statusCode == (int)StatusCodeEnum.Err_Lost_Video_Device)
					{
						_errorCode = ErrorEnum.Err_Lost_Video_Device;
					}
					if (statusCode == (int)StatusCodeEnum.Err_Lost_Audio_Device)
					{
						_errorCode = ErrorEnum.Err_Lost_Audio_Device;
					}
					if (statusCode == (int)StatusCodeEnum.Event_On_Unknown_Exc)
					{
						_errorCode = ErrorEnum.Err_Unknown;
					}
					Log.Error(this, "采集出错, error: " + errorCode);
					// Error listeners run before the final state change, except when OffStage
					// above has already moved to Idle.
					if (onVideoError != null)
					{
						onVideoError(this, _errorCode);
					}

					setCurrentState(StateEnum.Idle);

				}), null);
			}
		}
		/// <summary>
		/// 必须持续性每帧调用
		/// 停止后不需要调用
		/// </summary>
		private IEnumerator CallPluginAtEndOfFrames()
		{
			// Runs until StopCoroutine("CallPluginAtEndOfFrames"); Unity stops a coroutine by name
			// only when it was started by name, so both sides use the string. Each pass waits for
			// the end of the frame and then issues plugin event 1 to the native plugin.
			while (true)
			{
				yield return new WaitForEndOfFrame();
				GL.IssuePluginEvent(1);
			}
		}
		public int OnStage()
		{

			// Returns 1 when the request is accepted, 0 when there is no player or the state is
			// not Idle, and the negative native code otherwise. Reaching OnStage waits for the
			// OnStageSuccess status.
			if (player == IntPtr.Zero)
			{
				Log.Error(this, "无法上舞台，设备初始化失败");
				return 0;
			}
			if (_currentState == StateEnum.Idle)
			{
				Log.Info(this, "准备上舞台");
				// Identity values are pushed on every OnStage, before SSKJ_OnStage, so the native
				// side gets the current property values.
				SSKJ_SetUserName(player, _userName);
				SSKJ_SetRoomId(player, _roomID);
				SSKJ_SetUuId(player, _uuid);
				int result = SSKJ_OnStage(player);
				if (result >= 0)
				{
					Log.Info(this, "正在上舞台", StateEnum.OnStaging);
					setCurrentState(StateEnum.OnStaging);
					return 1;
				}
				else
				{
					Log.Error(this, "上舞台失败，返回码: ", result);
					return result;
				}
			}
			else
			{
				Log.Error(this, "当前不是Idle状态，无法上舞台", _currentState);
				Log.Info(this, "怎么会执行到这里呢？");
				return 0;
			}
		}

		public int StartTest()
		{
			if (player == IntPtr.Zero)
			{
				Log.Error(this, "无法测试，设备初始化失败");
				return 0;
			}
			// Only accepted from OnStage, so testing and playing exclude each other; leaving
			// OnTesting goes through StopTest or OffStage.
			if (_currentState == StateEnum.OnStage)
			{
				int result = SSKJ_StartRend(player);
				if (result >= 0)
				{
					if (_mesh != null)
					{
						_mesh.material.mainTexture = _tex;
					}
					if (_rawImage != null)
					{
						_rawImage.texture = _tex;
					}
					StartCoroutine("CallPluginAtEndOfFrames");
					Log.Info(this, "正在测试设备", StateEnum.OnTesting);
					setCurrentState(StateEnum.OnTesting);
					return 1;
				}
				else
				{
					Log.Error(this, "启动测试设备失败，返回码: ", result);
					return result;
				}
			}
			else
			{
				Log.Error(this, "当前不在舞台上，无法测试设备", _currentState);
				return 0;
			}

		}
		/// <summary>
		/// 测试 有音视频选择情况
		/// </summary>
		public int StopTest()
		{
			if (player == IntPtr.Zero)
			{
				Log.Error(this, "无法测试，设备初始化失败");
				return 0;
			}
			if (_currentState == StateEnum.OnTesting)
			{
				int result = SSKJ_StopRend(player);
				if (result >= 0)
				{
					// The texture stays bound and alive; only the per-frame plugin event stops
					// until StartTest or StartPlay runs again.
					StopCoroutine("CallPluginAtEndOfFrames");
					Log.Info(this, "停止测试设备", StateEnum.OnStage);
					setCurrentState(StateEnum.OnStage);
					return 1;
				}
				else
				{
					Log.Error(this, "停止测试设备失败，返回码: ", result);
					return result;
				}
			}
			else
			{
				Log.Error(this, "当前不是测试状态", _currentState);
				return 0;
			}

		}

		/// <summary>
		/// 正式直播流 有音视频选择情况
		/// </summary>
		public int StartPlay()
		{
			if (player == IntPtr.Zero)
			{
				Log.Error(this, "无法采集，设备初始化失败");
				return 0;
			}
			// Same precondition and return codes as StartTest. The coroutine started here is
			// stopped only by OffStage, the device-not-found statuses or OnDestroy.
			if (_currentState == StateEnum.OnStage)
			{
				int result = SSKJ_StartPlay(player);
				if (result >= 0)
				{
					Log.Info(this, "调用了StartPlay,直播开始采集");
					if (_mesh != null)
					{
						_mesh.material.mainTexture = _tex;
					}
					if (_rawImage != null)
					{

						_rawImage.texture = _tex;
					}
					StartCoroutine("CallPluginAtEndOfFrames");
					Log.Info(this, "开始采集", StateEnum.Playing);
					setCurrentState(StateEnum.Playing);
					return 1;
				}
				else
				{
					Log.Error(this, "开启采集失败，返回码: ", result);
					return result;
				}
			}
			else
			{
				Log.Error(this, "当前不在舞台上,开启采集失败", _currentState);
				return 0;
			}
		}

		public int OffStage()
		{
			if (player == IntPtr.Zero)
			{
				Log.Error(this, "无法下舞台，设备初始化失败");
				return 0;
			}
			// OnStaging and Idle are refused, so a pending OnStage cannot be cancelled here and
			// must wait for the OnStageSuccess or OnStageFailed status.
			if (_currentState == StateEnum.Playing || _currentState == StateEnum.OnStage || _currentState == StateEnum.OnTesting)
			{
				int result = SSKJ_OffStage(_player);
				if (result >= 0)
				{
					if (_currentState == StateEnum.Playing)
					{
						StopCoroutine("CallPluginAtEndOfFrames");
					}
					if (_tex != null)
					{
						Object.Destroy(_tex);
					}
					_tex = null;
					// This unconditional stop also covers OnTesting, where the Playing-only stop
					// above does not run.
					StopCoroutine("CallPluginAtEndOfFrames");


					Log.Info(this, "下舞台成功", StateEnum.Idle);
					setCurrentState(StateEnum.Idle);
					return 1;
				}
				else
				{
					Log.Error(this, "下舞台失败，返回码: ", result);
					return result;
				}
			}
			else
			{
				Log.Error(this, "当前不在采集也不在舞台上，下舞台失败", _currentState);
				return 0;
			}
		}
		private void OnDestroy()
		{


			// Same native teardown as OffStage but without the state change or events, since the
			// component is going away.
			if (_currentState == StateEnum.Playing || _currentState == StateEnum.OnStage || _currentState == StateEnum.OnTesting)
			{
				SSKJ_OffStage(player);
				StopCoroutine("CallPluginAtEndOfFrames");
				Object.Destroy(_tex);
				_tex = null;

			}
			// Reading player goes through the lazy getter, so with no native player yet, one is
			// created here and then destroyed.
			if (player != IntPtr.Zero)
			{
				SSKJ_DestroyPlayer(player);
			}
			_player = IntPtr.Zero;
			_mesh = null;
			_rawImage = null;
			// Cleared so that GetInstance adds a fresh component next time.
			_instance = null;
		}

		/// <summary>
		/// Declared Cdecl for the marshaller. The single int is the status that __onMsg compares
		/// against StatusCodeEnum.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void GVideoCallback(int statusCode);


	}

}
