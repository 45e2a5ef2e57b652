/*
 * Drives a native live-stream player through a small Idle/Preparing/Playing state machine whose
 * changes are announced by onStateChanged. Play moves Idle to Preparing, waits for the frame end,
 * then runs SSCL_Initial on a worker thread. The result is posted to startPlay on the main thread,
 * which creates the texture, registers its native pointer, calls SSCL_Play and starts a per-frame
 * plugin-event coroutine. Playing is reached only when the native callback __onMsg reports
 * EVENT_PLAYING. ChangeURL follows the same worker-and-dispatch path from Playing, and Stop and
 * OnDestroy release the texture and quit the native session.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Libs.Core;
using Libs.Managers;
using Libs.Threads;
using Libs.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace GPlayer {
	/**
	 * 原生播放器封装 
	 */
	public class Player : MonoBehaviour {
		private static Player _instance;

		/// <summary>
		/// Set to Idle in Awake and to Preparing by Play or ChangeURL. It becomes Playing only from
		/// the native EVENT_PLAYING callback and returns to Idle on stop or failure.
		/// </summary>
		private StateEnum _currentState;

		/// <summary>
		/// Held in a field so the delegate handed to SSCL_Initial stays referenced while the
		/// component lives.
		/// </summary>
		private GPlayerCallback _msgCb;

		private string _url; //播放地址
		private int    _width; // 播放器宽度
		private int    _height; // 播放器高度

		/// <summary>
		/// Created in startPlay at _width x _height; Stop, OnDestroy and the failure paths destroy
		/// it.
		/// </summary>
		private Texture2D _tex;

		private MeshRenderer _mesh;

		private RawImage _rawImage;

		/// <summary>
		/// Reset to None at the start of startPlay and rePlay, set by failures and read through
		/// errorCode.
		/// </summary>
		private enErrorCode _errorCode;

		public event Listener<Player, StateEnum, StateEnum> onStateChanged;
		
		public event Listener<Player, enErrorCode> onPlayerError;

		/// <summary>
		/// 播放器消息回调
		/// </summary>
		/// <param name="statusCode"></param>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void GPlayerCallback(int statusCode);

		[DllImport("liveplay", EntryPoint = "SSCL_Initial")]
		private static extern int SSCL_Initial(string url, GPlayerCallback msgCb);

		[DllImport("liveplay", EntryPoint = "SSCL_Play")]
		private static extern int SSCL_Play();

		[DllImport("liveplay", EntryPoint = "SSCL_ChangeUrl")]
		private static extern int SSCL_ChangeUrl(string url);

		[DllImport("liveplay", EntryPoint = "SetTextureFromUnity")]
		private static extern void SetTextureFromUnity(IntPtr pTex);

		[DllImport("liveplay", EntryPoint = "SSCL_SetAudioVolume")]
		private static extern void SSCL_SetAudioVolume(int volume);

		[DllImport("liveplay", EntryPoint = "SSCL_Quit")]
		private static extern void SSCL_Quit();

		[DllImport("liveplay", EntryPoint = "SSCL_SetHightRendCut")]
		private static extern void SSCL_SetHightRendCut(int topLen, int bottomLen);

		/// <summary>
		/// Created lazily via SingletonManager; OnDestroy clears _instance, so the next call adds a
		/// fresh component.
		/// </summary>
		public static Player GetInstance() {
			if (_instance == null) {
				_instance = SingletonManager.AddComponent<Player>();
			}

			return _instance;
		}

		private void Awake() {
			_currentState = StateEnum.Idle;
			_msgCb = __onMsg;
		}

		/// <summary>
		/// Only a real change fires onStateChanged with (old, new). Requesting the current state
		/// again logs an error and fires nothing.
		/// </summary>
		private void setCurrentState(StateEnum targetState) {
			if (_currentState != targetState) {
				StateEnum oldState = _currentState;

				Log.Info(this, "状态切换", _currentState, "-->", targetState);
				_currentState = targetState;


				if (onStateChanged != null) {
					onStateChanged(this, oldState, _currentState);
				}
			}
			else {
				Log.Error(this, "相同状态切换", _currentState, targetState);
			}
		}

		/// <summary>
		/// Unlike setCurrentState, this always raises onPlayerError, even when the code is
		/// unchanged.
		/// </summary>
		private void setCurrentErrorCode(enErrorCode code) {
			_errorCode = code;

			if (onPlayerError != null) {
				onPlayerError(this, _errorCode);
			}
		}

		void Start() {
		}

		public MeshRenderer mesh {
			get => _mesh;
			// Clears the old renderer only if it still shows this player's texture, so textures
			// set elsewhere are left alone. The new renderer gets _tex at once, which may be null
			// before the first successful startPlay.
			set {
				if (_mesh != value && _mesh != null &&
					_mesh.material.mainTexture == _tex) {
					_mesh.material.mainTexture = null;
				}

				_mesh = value;
				if (_mesh != null) {
					_mesh.material.mainTexture = _tex;
				}
			}
		}

		public RawImage rawImage {
			get => _rawImage;
			// Uses the same swap rule as mesh, applied to a UI RawImage.
			set {
				if (_rawImage != value && _rawImage != null &&
					_rawImage.texture == _tex) {
					_rawImage.texture = null;
				}

				_rawImage = value;
				if (_rawImage != null) {
					_rawImage.texture = _tex;
				}
			}
		}

		public string url => _url;

		public StateEnum currentState => _currentState;
		
		public enErrorCode errorCode => _errorCode;

		/// <summary>
		/// 设置高清角色显示范围，即裁剪区域
		/// </summary>
		/// <param name="topLen"></param>
		/// <param name="bottomLen"></param>
		public void SetPlayerCut(int topLen, int bottomLen) {
			SSCL_SetHightRendCut(topLen, bottomLen);
		}

		public void SetAudioVolume(int value) {
			SSCL_SetAudioVolume(value);
		}

		/// <summary>
		/// Accepted only from Idle. The size feeds the texture made later in startPlay; for
		/// example, Play(u) gives a 640x480 RGBA32 texture.
		/// </summary>
		public void Play(string url, int width = 640, int height = 480) {
			if (string.IsNullOrEmpty(url)) {
				Log.Error(this, "url错误，无法播放视频", url);
				return;
			}

			if (_currentState == StateEnum.Idle) {
				_url = url;
				_width = width;
				_height = height;

				setCurrentState(StateEnum.Preparing);

				// Cleared here so that startPlay can tell whether a Stop arrived before it ran.
				isStopped = false;

				// The url is passed so the coroutine can check that no later ChangeURL replaced it
				// and no Stop reset the state.
				StartCoroutine(playCoroutine(_url));
			}
			else {
				Log.Error(this, "当前不是Idle状态，无法播放视频", _currentState);
			}
		}

		IEnumerator playCoroutine(string url) {
			yield return new WaitForEndOfFrame();

			//目标与播放器当前状态都需要时准备模式，且播放器指向的url与传递进来的url一样才表示播放器当前指向同样的url
			if (_currentState == StateEnum.Preparing && _url == url) {
				// The handle is kept so Stop can abort the thread while SSCL_Initial blocks.
				currPlayThread = Loom.StartSingleThread((arg) => {
					string initUrl = (string)arg;
					int    ret = SSCL_Initial(initUrl, _msgCb);
					
					Log.Info("GPlayer.Player 初始化Url:",initUrl);
					Log.Info("GPlayer.Player", "初始化播放完成", ret);

					// Rechecked after the blocking init because Stop or ChangeURL may have run
					// meanwhile. On a mismatch the session is quit and Stop runs on the main
					// thread.
					if (_currentState == StateEnum.Preparing && _url == initUrl) {
						Loom.DispatchToMainThread(startPlay, ret);
					}
					else {
						SSCL_Quit();
						ThreadBridge.ExecuteAtMainThread(() => Stop(enErrorCode.PlayFaild));
						Log.Error("GPlayer.Player", "播放器当前状态不对或者播放地址前后不一致", _currentState, initUrl,
							_url);
					}
				}, url);
			}
		}

		/// <summary>
		/// Set by Stop and the failure paths and cleared by Play; startPlay reads it to drop an
		/// init result that arrives after a stop.
		/// </summary>
		private bool isStopped;
		
		private System.Threading.Thread currPlayThread;
		private System.Threading.Thread currChangeUrlThread;

		/// <summary>
		/// Runs on the main thread with the SSCL_Initial result; isStopped catches a Stop that
		/// arrived after init succeeded but before this dispatch.
		/// </summary>
		private void startPlay(object statusCode) {
			int status = (int)statusCode;
			_errorCode = enErrorCode.None;
			//0是成功
			if (status == 0 && !isStopped) {
				// The texture has no mipmaps; Apply uploads it so GetNativeTexturePtr refers to a
				// created GPU texture before the plugin receives it.
				_tex = new Texture2D(_width, _height, TextureFormat.RGBA32, false);
				_tex.filterMode = FilterMode.Bilinear;
				_tex.Apply();

				SetTextureFromUnity(_tex.GetNativeTexturePtr());

				Log.Info("GPlayer.Player", "初始化播放完成", _tex.GetNativeTexturePtr());

				// A -1 from SSCL_Play undoes everything so far: the texture is destroyed,
				// coroutines are stopped, the session is quit, and the state returns to Idle.
				if (SSCL_Play() == -1) {
					if (_tex != null) {
						Destroy(_tex);
					}

					StopCoroutine("CallPluginAtEndOfFrames");
					StopAllCoroutines();
					//解init
					SSCL_Quit();

					isStopped = true;

					Log.Error(this, "Player 为NULL了，这个时候直接停止播放");

					_errorCode = enErrorCode.PlayFaild;
					
					// _errorCode is written directly, so onPlayerError does not fire; listeners
					// read errorCode inside the onStateChanged handler.
					setCurrentState(StateEnum.Idle);
					return;
				}

				// Attaches the texture to any targets set before playing; later assignments go
				// through the mesh and rawImage setters.
				if (_mesh != null) {
					_mesh.material.mainTexture = _tex;
				}

				if (_rawImage != null) {
					_rawImage.texture = _tex;
				}

				// Stopping before starting keeps exactly one CallPluginAtEndOfFrames loop running.
				try {
					StopCoroutine("CallPluginAtEndOfFrames");
					StopAllCoroutines();
					StartCoroutine("CallPluginAtEndOfFrames");
				}
				catch (Exception e) {
					Log.Error(this,"开启渲染触发协程时出现异常，跳到视频失败UI",e);
					if (_tex != null) {
						Destroy(_tex);
					}

					//解init
					SSCL_Quit();

					isStopped = true;
					
					_errorCode = enErrorCode.PlayFaild;
					
					setCurrentState(StateEnum.Idle);
					
					StopCoroutine("CallPluginAtEndOfFrames");
					StopAllCoroutines();
				}
				
				// The state stays Preparing here until __onMsg reports EVENT_PLAYING.
				Log.Info(this, "播放成功，正在播放");
			}
			else {
				//解init
				Log.Error(this, "播放失败", status);
				_errorCode = enErrorCode.PlayFaild;
				SSCL_Quit();
				setCurrentState(StateEnum.Idle);
			}
		}

		/// <summary>
		/// Loops until stopped, issuing the plugin event once per frame after rendering so the
		/// native code runs on the render thread.
		/// </summary>
		IEnumerator CallPluginAtEndOfFrames() {
			while (true) {
				// Wait until all frame rendering is done
				yield return new WaitForEndOfFrame();
				// Issue a plugin event with arbitrary integer identifier.
				GL.IssuePluginEvent(2);
			}
		}

		/// <summary>
		/// Accepted only from Playing. It records the new url, drops back to Preparing and switches
		/// the stream on a worker thread, keeping the existing texture and render loop.
		/// </summary>
		public void ChangeURL(string url) {
			if (string.IsNullOrEmpty(url)) {
				Log.Error(this, "url错误，无法播放视频", url);
				return;
			}

			if (_currentState == StateEnum.Playing) {
				_url = url;

				Log.Info(this, "切换url");
				setCurrentState(StateEnum.Preparing);
				StartCoroutine(changeCoroutine(_url));
			}
			else {
				Log.Error(this, "无法切换URL", _currentState);
			}
		}

		IEnumerator changeCoroutine(string url) {
			yield return new WaitForEndOfFrame();

			//目标与播放器当前状态都需要时准备模式，且播放器指向的url与传递进来的url一样才表示播放器当前指向同样的url
			if (_currentState == StateEnum.Preparing && _url == url) {
				currChangeUrlThread = Loom.StartSingleThread((arg) => {
					string preUrl    = (string)arg;
					int    changeRet = SSCL_ChangeUrl(url);
					// This is the same recheck as in playCoroutine; on success the result goes to
					// rePlay.
					if (_currentState == StateEnum.Preparing && _url == preUrl) {
						Loom.DispatchToMainThread(rePlay, changeRet);
					}
					else {
						SSCL_Quit();
						ThreadBridge.ExecuteAtMainThread(() => Stop(enErrorCode.PlayFaild));
						Log.Error("GPlayer.Player", "播放器当前状态不对或者切换播放地址前后不一致", _currentState, preUrl,
							_url);
					}
				}, url);
			}
		}

		/// <summary>
		/// On success the state stays Preparing until EVENT_PLAYING arrives. On failure the session
		/// is quit and the state returns to Idle with PlayFaild.
		/// </summary>
		private void rePlay(object statusCode) {
			int status = (int)statusCode;
			_errorCode = enErrorCode.None;
			if (status == 0) {
				Log.Info(this, "切换URL成功");
			}
			else {
				Log.Error(this, "切换URL播放失败:状态码", status);
				SSCL_Quit();
				_errorCode = enErrorCode.PlayFaild;
				setCurrentState(StateEnum.Idle);
			}
		}


		/// <summary>
		/// Works from any non-Idle state. Resources are freed and the threads aborted before eCode
		/// is recorded and the state set to Idle, so onStateChanged listeners see the new
		/// errorCode; the default None marks a normal stop.
		/// </summary>
		public void Stop(enErrorCode eCode=enErrorCode.None) {
			if (_currentState != StateEnum.Idle) {
				if (_tex != null) {
					Destroy(_tex);
				}

				//解init
				SSCL_Quit();

				isStopped = true;

				if (currPlayThread != null) {
					currPlayThread.Abort();
				}

				if (currChangeUrlThread != null) {
					currChangeUrlThread.Abort();
				}

				Log.Info(this, "停止播放成功");
				_errorCode = eCode;
				setCurrentState(StateEnum.Idle);
				
				StopCoroutine("CallPluginAtEndOfFrames");
				StopAllCoroutines();
			}
			else {
				Log.Error(this, "当前不是播放状态，无法停止视频", _currentState);
			}
		}

		/// <summary>
		/// Called by native code through _msgCb and never changes state directly. Each branch
		/// requires a non-Idle state, and work is posted to the main thread. The stop branches
		/// check Idle again there because a Stop may run in between.
		/// </summary>
		private void __onMsg(int statusCode) {
			//1: #define CACHE_EMPTY_SUCCESS		1// 流断了 正常处理
			//2: #define CACHE_EMPTY_FAILED		2//正常启播 正常处理
			//3: #define CACHE_FULL_SUCCESS		3// 启播过程中再次出现缓冲区满场景，需要外部重初始化 正常处理
			//4: #define CACHE_FULL_FAILED		4//网络正常情况下，正常出现失败---播放端内部崩溃 需要针对性处理
			//5: #define OPENAUDIO_FAILED		5//网络正常情况下，正常出现失败---音频设备失败
			//6: #define GETVIDEODESC_FAILED		6//网络正常情况下，正常出现失败---获取视频流源失败
			Log.Info("GPlayer.Player.__onMsg", "播放端状态回调", statusCode, "currentState:", _currentState);

			//2: #define CACHE_EMPTY_FAILED		2//正常启播 正常处理
			if (statusCode == (int)StatusCodeEnum.EVENT_PLAYING && _currentState != StateEnum.Idle) {
				ThreadBridge.ExecuteAtMainThread(() => {
					if (_currentState != StateEnum.Idle) {
						setCurrentState(StateEnum.Playing);
					}
				});
			}

			//3: #define CACHE_FULL_SUCCESS		3// 启播过程中再次出现缓冲区满场景，需要外部重初始化 正常处理
			if (statusCode == (int)StatusCodeEnum.EVENT_NOSTREAM && _currentState != StateEnum.Idle) {
				// A lost stream while active becomes a full Stop with PlayFaild.
				ThreadBridge.ExecuteAtMainThread(() => {
					if (_currentState != StateEnum.Idle) {
						Log.Error(this, "正在播放时由于网络原因视频流断掉了");
						Stop(enErrorCode.PlayFaild);
					}
					else {
						Log.Error(this, "GPlayer不应该执行到这里A");
					}
				});
			}

			//4: #define CACHE_FULL_FAILED		4//网络正常情况下，正常出现失败---播放端内部崩溃 需要针对性处理
			if (statusCode == (int)StatusCodeEnum.EVENT_ERROR_STREAM_FORMAT && _currentState != StateEnum.Idle) //由于主线程上有其他对playerMesh赋值，偶现问题此处播放器已经是空
			{
				ThreadBridge.ExecuteAtMainThread(() => {
					if (_currentState != StateEnum.Idle) {
						Log.Error(this, "调用SSCL_Play的时候失败");
						Stop(enErrorCode.PlayFaild);
					}
					else {
						Log.Error(this, "GPlayer不应该执行到这里B");
					}
				});
			}
			//5: #define OPENAUDIO_FAILED		5//网络正常情况下，正常出现失败---音频设备失败
			if (statusCode == (int)StatusCodeEnum.EVENT_ERROR_AUDIO_DEVICE && _currentState != StateEnum.Idle) {
				// Audio-device and media-info errors only raise onPlayerError; state and playback
				// are left unchanged.
				ThreadBridge.ExecuteAtMainThread(() => {
					Log.Error(this, "打开声卡失败");
					setCurrentErrorCode(enErrorCode.AudioDeviceFaild);
				});
			}
			//6: #define GETVIDEODESC_FAILED		6//网络正常情况下，正常出现失败---获取视频流源失败
			if (statusCode == (int)StatusCodeEnum.EVENT_ERROR_MEDIA_INFO && _currentState != StateEnum.Idle) {
				ThreadBridge.ExecuteAtMainThread(() => {
					Log.Error(this, "获取视频信息信息");
					setCurrentErrorCode(enErrorCode.GetVideoInfoFaild);
				});
			}
		}

		/// <summary>
		/// Resources are released only if a session may be active. No state change or events are
		/// raised, and _instance is cleared for the next GetInstance.
		/// </summary>
		void OnDestroy() {
			if (_currentState != StateEnum.Idle) {
				if (_tex != null) {
					Destroy(_tex);
				}

				StopCoroutine("CallPluginAtEndOfFrames");

				SSCL_Quit();
			}

			StopAllCoroutines();
			_mesh = null;
			_rawImage = null;
			_instance = null;
		}
	}
}
