/*
 * A Unity singleton drives a native audio-only stream player through the states Idle, Preparing
 * and Playing. Play schedules a coroutine that waits to the end of the frame, then initializes the
 * native player on a worker thread via Loom and dispatches the result back to the main thread.
 * There, startPlay either starts playback or quits. ChangeURL switches streams by going from
 * Playing through Preparing, while Stop and OnDestroy quit and return to Idle. _url and
 * _currentState are read by the worker and coroutines to discard requests that a later call has
 * superseded.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using JalneRa;
using Libs;
using Libs.Core;
using Libs.Managers;
using Libs.Threads;
using Libs.Utils;
using UnityEngine;

namespace JalneRaPlayer
{
	public class AudioPlayer : MonoBehaviour
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void JalneRaPlayerCallback(int statusCode);

		private static AudioPlayer _instance;

		private StateEnum _currentState;

		/// <summary>
		/// The callback is held in a field so the delegate handed to native code stays referenced
		/// for this object's lifetime. A delegate created inline at the call could be
		/// garbage-collected while native code still holds its pointer.
		/// </summary>
		private JalneRaPlayerCallback _msgCb;

		private string _url;

		public string url => _url;

		public StateEnum currentState => _currentState;

		/// <summary>
		/// Receives the sender, the old state and the new state. It is raised only when the state
		/// actually changes.
		/// </summary>
		public event Listener<AudioPlayer, StateEnum, StateEnum> onStateChanged;

		public event Listener<AudioPlayer, VolumeMode> onVolumeModeChange;

		[DllImport("liveplay")]
		private static extern int SSCL_AudioOnly_Initial(string url, JalneRaPlayerCallback msgCb);

		[DllImport("liveplay")]
		private static extern int SSCL_AudioOnly_Play();

		[DllImport("liveplay", EntryPoint = "SSCL_AudioOnly_ChangeUrl")]
		private static extern int SSCL_AudioOnly_ChangeUrl(string url);

		[DllImport("liveplay", EntryPoint = "SSCL_AudioOnly_SetAudioVolume")]
		private static extern int SSCL_AudioOnly_SetAudioVolume(int volume);

		[DllImport("liveplay")]
		private static extern int SSCL_AudioOnly_Quit();

		public void SetAudioPlayerVolume(int value)
		{
			SSCL_AudioOnly_SetAudioVolume(value);
		}

		public static AudioPlayer GetInstance()
		{
			if (_instance == null)
			{
				_instance = SingletonManager.AddComponent<AudioPlayer>();
			}
			return _instance;
		}

		private void Awake()
		{
			_currentState = StateEnum.Idle;
			_msgCb = __onMsg;
		}

		private void setCurrentState(StateEnum targetState)
		{
			// Requests to move to the current state are logged and raise no event.
			if (_currentState != targetState)
			{
				StateEnum oldState = _currentState;
				Log.Info(this, "状态切换", _currentState, "->", targetState);
				_currentState = targetState;
				if (this.onStateChanged != null)
				{
					this.onStateChanged(this, oldState, _currentState);
				}
			}
			else
			{
				Log.Error(this, "相同的状态切换", _currentState, targetState);
			}
		}

		public void Play(string url)
		{
			if (string.IsNullOrEmpty(url))
			{
				Log.Error(this, "url错误，无法播放音频", url);
				return;
			}
			// Only Idle accepts a new URL. While Preparing or Playing the request is rejected, so
			// ChangeURL is the way to switch streams.
			if (_currentState == StateEnum.Idle)
			{
				_url = url;
				setCurrentState(StateEnum.Preparing);
				StartCoroutine(playCoroutine(_url));
			}
			else
			{
				Log.Error(this, "当前不是Idle状态，无放播放音频", _currentState);
			}
		}

		private IEnumerator playCoroutine(string url)
		{
			yield return new WaitForEndOfFrame();
			// By the end of the frame, Stop or another request may have changed the state or URL.
			// In that case this request is dropped.
			if (_currentState == StateEnum.Preparing && _url == url)
			{
				Loom.StartSingleThread(delegate(object arg)
				{
					string initUrl = (string)arg;
					// Initial blocks on the worker thread. The check after it catches a Stop or
					// URL change made during initialization and quits the native player that was
					// just set up.
					int value = SSCL_AudioOnly_Initial(initUrl, _msgCb);
					if (_currentState == StateEnum.Preparing && _url == initUrl)
					{
						Loom.DispatchToMainThread(startPlay, value, false, true);
					}
					else
					{
						SSCL_AudioOnly_Quit();
						Log.Error("JalneRaPlayer", "播放器当前状态不对或者播放地址前后不一致", _currentState, initUrl, _url);
					}
				}, url, System.Threading.ThreadPriority.Normal, true);
			}
		}

		/// <summary>
		/// Runs on the main thread. On a nonzero status the player quits and goes back to Idle.
		/// </summary>
		private void startPlay(object statusCode)
		{
			// Zero from Initial means success; anything else quits and returns to Idle.
			if ((int)statusCode == 0)
			{
				SSCL_AudioOnly_Play();
				Log.Info(this, "播放成功");
				setCurrentState(StateEnum.Playing);
			}
			else
			{
				SSCL_AudioOnly_Quit();
				Log.Error(this, "播放失败", statusCode);
				setCurrentState(StateEnum.Idle);
			}
		}

		public void ChangeURL(string url)
		{
			if (string.IsNullOrEmpty(url))
			{
				Log.Error(this, "url错误，无法播放音频", url);
			}
			else if (_currentState == StateEnum.Playing)
			{
				// _url is set before the state changes, so a pending changeCoroutine for an older
				// URL sees the mismatch and does nothing. When the player is not Playing, the call
				// is silently ignored.
				_url = url;
				Log.Info(this, "切换url");
				setCurrentState(StateEnum.Preparing);
				StartCoroutine(changeCoroutine(url));
			}
		}

		private IEnumerator changeCoroutine(string url)
		{
			yield return new WaitForEndOfFrame();
			if (_currentState == StateEnum.Preparing && _url == url)
			{
				// Unlike Initial, ChangeUrl runs on the main thread inside the coroutine.
				int code = SSCL_AudioOnly_ChangeUrl(url);
				if (code == 0)
				{
					Log.Info(this, "切换URL成功");
					setCurrentState(StateEnum.Playing);
				}
				else
				{
					Log.Error(this, "切换URL失败，状态码：", code);
					SSCL_AudioOnly_Quit();
					setCurrentState(StateEnum.Idle);
				}
			}
		}

		public void Stop()
		{
			// Stopping from Preparing also quits the native player. A worker initialization still
			// in flight then sees Idle and quits its own instance.
			if (_currentState != StateEnum.Idle)
			{
				SSCL_AudioOnly_Quit();
				Log.Info(this, "停止播放音频成功");
				setCurrentState(StateEnum.Idle);
			}
			else
			{
				Log.Error(this, "当前不是播放状态，无法停止音频", _currentState);
			}
		}

		private void __onMsg(int statusCode)
		{
			Log.Info("JalneRaPlayer.AudioPlayer.__onMsg", "播放状态回调", statusCode);
			// Callback work is posted to the main thread, and the state is re-checked there
			// because Stop may have run in the meantime.
			if (statusCode == (int)StatusCodeEnum.EVENT_NOSTREAM && _currentState != StateEnum.Idle)
			{
				ThreadBridge.ExecuteAtMainThread(new Action(delegate
				{
					if (_currentState != StateEnum.Idle)
					{
						Stop();
					}
				}), null);
			}
			else if (statusCode == (int)StatusCodeEnum.EVENT_HAVEVOLUME && _currentState != StateEnum.Idle)
			{
				ThreadBridge.ExecuteAtMainThread(new Action(delegate
				{
					if (this.onVolumeModeChange != null)
					{
						this.onVolumeModeChange(this, VolumeMode.HaveVolume);
					}
				}), null);
			}
			else if (statusCode == (int)StatusCodeEnum.EVENT_NOVOLUME && _currentState != StateEnum.Idle)
			{
				ThreadBridge.ExecuteAtMainThread(new Action(delegate
				{
					if (this.onVolumeModeChange != null)
					{
						this.onVolumeModeChange(this, VolumeMode.NoVolume);
					}
				}), null);
			}
		}

		private void OnDestroy()
		{
			// Quits directly rather than through Stop, so an Idle player logs nothing. Clearing
			// _instance makes the next GetInstance create a fresh component.
			if (_currentState != StateEnum.Idle)
			{
				SSCL_AudioOnly_Quit();
				setCurrentState(StateEnum.Idle);
			}
			_instance = null;
		}
	}
}
