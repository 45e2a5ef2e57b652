/*
 * Exercises the media singletons against the native liveplay library: the stream Player, Video,
 * DeviceManager, the voice Audio link and AudioPlayer. Each test calls a component and reads back
 * with liveplay_kept what the component handed to the library. It injects statuses with
 * liveplay_report, then pumps frames with Frames.Until until the resulting state change or error
 * reaches the component's events. State events are logged as from>to, so a test can assert the
 * whole sequence of transitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using GPlayer;
using GVideo;
using JaldaRix;
using JalneRa;
using JalneRaPlayer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using VideoError = GVideo.ErrorEnum;
using VoiceError = JalneRa.ErrorEnum;

namespace Tests
{
	public class MediaTests
	{
		/// <summary>
		/// Returns the value the library recorded under a key, such as player.url or video.state.
		/// </summary>
		[DllImport("liveplay")] static extern string liveplay_kept(string key);
		/// <summary>
		/// Stores a value the library then uses, here block_ms and net_bytes.
		/// </summary>
		[DllImport("liveplay")] static extern void liveplay_keep(string key, string value);
		/// <summary>
		/// Feeds a status code to the named component; its effect reaches the component only on
		/// later frames.
		/// </summary>
		[DllImport("liveplay")] static extern void liveplay_report(string who, int status);

		/// <summary>
		/// A fresh RawImage on its own GameObject, for a component to give its texture to.
		/// </summary>
		static RawImage Screen() { return new GameObject("Screen", typeof(RawImage)).GetComponent<RawImage>(); }

		[Fact]
		public void PlayerPlaysAStreamChangesItsUrlAndStops()
		{
			GPlayer.Player player = GPlayer.Player.GetInstance();
			List<string> states = new List<string>();
			player.onStateChanged += (p, from, to) => states.Add(from + ">" + to);
			RawImage screen = Screen();
			player.rawImage = screen;
			// An empty URL starts nothing and raises no state change.
			player.Play("");
			Assert.Empty(states);

			// Width and height set the texture size, so the screen's texture is 320 wide.
			player.Play("rtmp://127.0.0.1/live/a", 320, 240);
			Assert.True(Frames.Until(() => player.currentState == GPlayer.StateEnum.Playing));
			Assert.Equal(new[] { "Idle>Preparing", "Preparing>Playing" }, states);
			Assert.Equal(320, screen.texture.width);
			// The texture's native pointer is passed to the library as text under the key texture.
			Assert.Equal(screen.texture.GetNativeTexturePtr().ToString(), liveplay_kept("texture"));
			// While playing, each frame issues one plugin event: three frames add three.
			int events = StandInHost.PluginEventCount;
			Frames.Run(3);
			Assert.Equal(events + 3, StandInHost.PluginEventCount);

			// ChangeURL goes back to Preparing at once, then reaches Playing on later frames with
			// the new URL recorded.
			player.ChangeURL("rtmp://127.0.0.1/live/b");
			Assert.Equal(GPlayer.StateEnum.Preparing, player.currentState);
			Assert.True(Frames.Until(() => player.currentState == GPlayer.StateEnum.Playing));
			Assert.Equal("rtmp://127.0.0.1/live/b", liveplay_kept("player.url"));
			// Volume and the top and bottom cut are forwarded as given, read back as 40/10/20.
			player.SetAudioVolume(40);
			player.SetPlayerCut(10, 20);
			Assert.Equal("40/10/20", liveplay_kept("player.volume") + "/" + liveplay_kept("player.cut_top") + "/" + liveplay_kept("player.cut_bottom"));

			// Stop is immediate: the player is Idle, the library state is quit, and later frames
			// issue no plugin events.
			player.Stop();
			Assert.Equal(GPlayer.StateEnum.Idle, player.currentState);
			Assert.Equal("quit", liveplay_kept("player.state"));
			events = StandInHost.PluginEventCount;
			Frames.Run(2);
			Assert.Equal(events, StandInHost.PluginEventCount);
		}

		[Fact]
		public void PlayerStopsOnStreamFailuresAndReportsDeviceErrors()
		{
			GPlayer.Player player = GPlayer.Player.GetInstance();
			List<enErrorCode> errors = new List<enErrorCode>();
			player.onPlayerError += (p, e) => errors.Add(e);
			// Statuses 3 and 4 each end the stream: the player goes Idle with errorCode PlayFaild,
			// and the next Play starts over.
			foreach (int status in new[] { 3, 4 })
			{
				player.Play("rtmp://127.0.0.1/live/a");
				Assert.True(Frames.Until(() => player.currentState == GPlayer.StateEnum.Playing));
				liveplay_report("player", status);
				Assert.True(Frames.Until(() => player.currentState == GPlayer.StateEnum.Idle));
				Assert.Equal(enErrorCode.PlayFaild, player.errorCode);
			}
			player.Play("rtmp://127.0.0.1/live/a");
			Assert.True(Frames.Until(() => player.currentState == GPlayer.StateEnum.Playing));
			// Statuses 5 and 6 only raise onPlayerError, with AudioDeviceFaild and
			// GetVideoInfoFaild, while the player stays Playing.
			liveplay_report("player", 5);
			Assert.True(Frames.Until(() => errors.Count == 1));
			liveplay_report("player", 6);
			Assert.True(Frames.Until(() => errors.Count == 2));
			Assert.Equal(new[] { enErrorCode.AudioDeviceFaild, enErrorCode.GetVideoInfoFaild }, errors.ToArray());
			Assert.Equal(GPlayer.StateEnum.Playing, player.currentState);

			// With block_ms at 400 the test expects a stream to reach Playing and then fall back
			// to Idle on its own; block_ms is set back to 0 at the end.
			liveplay_keep("block_ms", "400");
			player.ChangeURL("rtmp://127.0.0.1/live/b");
			Assert.True(Frames.Until(() => player.currentState == GPlayer.StateEnum.Playing));
			Assert.True(Frames.Until(() => player.currentState == GPlayer.StateEnum.Idle));
			// The new Play is traced by its URL reaching the library; after status 2 it reaches
			// Playing and then ends Idle with PlayFaild.
			player.Play("rtmp://127.0.0.1/live/c");
			Assert.True(Frames.Until(() => liveplay_kept("player.url") == "rtmp://127.0.0.1/live/c"));
			liveplay_report("player", 2);
			Assert.True(Frames.Until(() => player.currentState == GPlayer.StateEnum.Playing));
			Assert.True(Frames.Until(() => player.currentState == GPlayer.StateEnum.Idle));
			Assert.Equal(enErrorCode.PlayFaild, player.errorCode);
			liveplay_keep("block_ms", "0");
		}

		[Fact]
		public void VideoListsAndSetsDevicesGoesOnStageTestsPlaysAndGoesOff()
		{
			// Device names come from these variables, split on semicolons; with the speaker
			// variable cleared, a single Speakers entry is listed.
			Environment.SetEnvironmentVariable("LIVEPLAY_VIDEO_DEVICES", "Cam A;Cam B");
			Environment.SetEnvironmentVariable("LIVEPLAY_SPEAKER_DEVICES", null);
			Video video = Video.GetInstance();
			Assert.Equal(new[] { "Cam A", "Cam B" }, video.GetVideoDevices());
			Assert.Equal(new[] { "Microphone" }, video.GetAudioDevices());
			Assert.Equal(new[] { "Speakers" }, video.GetSpeakerDevices());
			// Before a device is set, the format keeps 640x480 at 15 and appends the two given
			// values: 640x480@15/600/1.
			video.SetVideoQuality(600, 1);
			Assert.Equal("640x480@15/600/1", liveplay_kept("video.format"));
			// Device 1 with 800 and 2 at 320 by 240 and 25 reads back as 320x240@25/800/2 and
			// video_index 1.
			video.SetVideoDevice(1, 800, 2, 320, 240, 25);
			video.SetAudioDevice(1);
			video.SetSpeakerDevice(2);
			Assert.Equal("320x240@25/800/2 1 44100/16/2 2", string.Join(" ", new[] { "video.format", "video.video_index", "video.audio_format", "video.speaker_index" }.Select(liveplay_kept)));

			List<string> states = new List<string>();
			video.onStateChanged += (v, from, to) => states.Add(from + ">" + to);
			video.userName = "ann";
			video.roomID = "room1";
			RawImage screen = Screen();
			video.rawImage = screen;
			// OnStage returns 1 at once and passes userName and roomID to the library; the OnStage
			// state arrives only on a later frame.
			Assert.Equal(1, video.OnStage());
			Assert.Equal("ann room1", liveplay_kept("video.user") + " " + liveplay_kept("video.room"));
			Assert.True(Frames.Until(() => video.currentState == GVideo.StateEnum.OnStage));
			// The test preview gives the screen a texture of the device size set above, 320 by
			// 240.
			Assert.Equal(1, video.StartTest());
			Assert.Equal(new[] { 320, 240 }, new[] { screen.texture.width, screen.texture.height });
			Assert.Equal(1, video.StopTest());
			// StartPlay moves to Playing with library state playing, and each frame then issues
			// one plugin event.
			Assert.Equal(1, video.StartPlay());
			Assert.Equal("playing", liveplay_kept("video.state"));
			int events = StandInHost.PluginEventCount;
			Frames.Run(2);
			Assert.Equal(events + 2, StandInHost.PluginEventCount);
			// From Idle, StartPlay returns 0 and logs no transition.
			Assert.Equal(1, video.OffStage());
			Assert.Equal(0, video.StartPlay());
			Assert.Equal(new[] { "Idle>OnStaging", "OnStaging>OnStage", "OnStage>OnTesting", "OnTesting>OnStage", "OnStage>Playing", "Playing>Idle" }, states);
		}

		[Fact]
		public void VideoMapsDeviceErrorsAndEndsInIdle()
		{
			Video video = Video.GetInstance();
			// Err_Count marks that nothing was reported yet; no status in the table maps to it.
			VideoError reported = VideoError.Err_Count;
			video.onVideoError += (v, e) => reported = e;
			// Status codes and the error each raises; 2 and 11 both give Err_Drop_OnStage, and the
			// unlisted 10000 gives Err_Unknown.
			Dictionary<int, VideoError> codes = new Dictionary<int, VideoError>
			{
				{ 2, VideoError.Err_Drop_OnStage }, { 7, VideoError.Err_Audio_Encoder }, { 8, VideoError.Err_Flv_Muxer },
				{ 9, VideoError.Err_Video_Encoder }, { 10, VideoError.Err_Drop_Playing }, { 11, VideoError.Err_Drop_OnStage },
				{ 20, VideoError.Err_Found_Audio_Device }, { 21, VideoError.Err_Found_Video_Device }, { 22, VideoError.Err_Open_Audio_Device },
				{ 23, VideoError.Err_Open_Video_Device }, { 24, VideoError.Err_Lost_Video_Device }, { 25, VideoError.Err_Lost_Audio_Device },
				{ 10000, VideoError.Err_Unknown },
			};
			foreach (KeyValuePair<int, VideoError> code in codes)
			{
				// Each status ends the session in Idle, so every round goes on stage again before
				// reporting.
				Assert.Equal(1, video.OnStage());
				Assert.True(Frames.Until(() => video.currentState == GVideo.StateEnum.OnStage));
				reported = VideoError.Err_Count;
				liveplay_report("video", code.Key);
				Assert.True(Frames.Until(() => reported != VideoError.Err_Count));
				Assert.Equal(code.Value, reported);
				Assert.Equal(GVideo.StateEnum.Idle, video.currentState);
			}
		}

		[Fact]
		public void DeviceManagerTestsAndSetsAudioDevices()
		{
			// Speaker names come from this variable, and after reading devices the library holds
			// 44100/16/2 as the audio format.
			Environment.SetEnvironmentVariable("LIVEPLAY_SPEAKER_DEVICES", "Left;Right");
			DeviceManager devices = DeviceManager.GetInstance();
			Assert.Equal(new[] { "Left", "Right" }, devices.GetSpeakerDevices());
			Assert.Equal(new[] { "Microphone" }, devices.GetAudioDevices());
			Assert.Equal("44100/16/2", liveplay_kept("devices.audio_format"));

			Assert.Equal(0, devices.SetSpeakerDeviceVolume(70));
			Assert.Equal(0, devices.SetAudioDeviceVolume(30));
			Assert.Equal(new[] { 70, 30 }, new[] { devices.GetSpeakerDeviceVolume(), devices.GetAudioDeviceVolume() });
			// A test volume is -2 while no test runs and matches that device's volume during a
			// test; each Stop ends only its own test.
			Assert.Equal(-2, devices.GetSpeakerTestVolume());
			devices.PlaySpeakerTest();
			devices.PlayAudioTest();
			Assert.Equal(new[] { 70, 30 }, new[] { devices.GetSpeakerTestVolume(), devices.GetAudioTestVolume() });
			devices.StopSpeakerTest();
			Assert.Equal(-2, devices.GetSpeakerTestVolume());
			Assert.Equal(30, devices.GetAudioTestVolume());
			devices.StopAudioTest();
			Assert.Equal(-2, devices.GetAudioTestVolume());

			// Read back as 1 for the muted microphone and 0 for the speaker, muted then unmuted;
			// echo cancel and denoise are stored as 1 and 0.
			devices.SetAudioDeviceMute();
			devices.SetSpeakerDeviceMute();
			devices.SetSpeakerDeviceUnmute();
			Assert.Equal(0, devices.SetAudioDeviceIndex(1));
			Assert.Equal(0, devices.SetSpeakerDeviceIndex(2));
			devices.SetEchoCancelEnable(true);
			devices.SetDenoiseEnable(false);
			Assert.Equal("1 0 1 2 1 0", string.Join(" ", new[] { "devices.audio_muted", "devices.speaker_muted", "devices.audio_index", "devices.speaker_index", "devices.echo_cancel", "devices.denoise" }.Select(liveplay_kept)));
			// The byte count is read from the library's net_bytes value.
			liveplay_keep("net_bytes", "1234");
			Assert.Equal(1234, devices.GetVideoNetByteCount());
		}

		[Fact]
		public void VoiceLinkStartsWithItsIdentityAndStops()
		{
			Environment.SetEnvironmentVariable("LIVEPLAY_AUDIO_PROCESSES", "Player A;Player B");
			Audio voice = Audio.GetInstance();
			Assert.Equal(new[] { "Microphone" }, voice.GetAudioDevices());
			Assert.Equal(new[] { "Player A", "Player B" }, voice.GetMusicPlayerList());
			voice.SetMusicPlayerIndex(1);
			voice.SetAudioDevice(2);
			Assert.Equal("1 2 44100/16/2", string.Join(" ", new[] { "voice.process_index", "voice.audio_index", "voice.audio_format" }.Select(liveplay_kept)));

			List<string> states = new List<string>();
			voice.onStateChanged += (a, from, to) => states.Add(from + ">" + to);
			voice.userName = "ann";
			voice.roomID = "room1";
			voice.uuid = "u1";
			// StartPlay returns 1 and passes user, room and uuid to the library.
			Assert.Equal(1, voice.StartPlay());
			Assert.Equal("ann room1 u1", string.Join(" ", new[] { "voice.user", "voice.room", "voice.uuid" }.Select(liveplay_kept)));
			// While still Preparing, StopPlay returns 0 and leaves the link running; once Playing,
			// it returns 1 and the link ends Idle with library state stopped.
			Assert.Equal(0, voice.StopPlay());
			Assert.True(Frames.Until(() => voice.currentState == JalneRa.StateEnum.Playing));
			Assert.Equal(1, voice.StopPlay());
			Assert.Equal(new[] { "Idle>Preparing", "Preparing>Playing", "Playing>Idle" }, states);
			Assert.Equal("stopped", liveplay_kept("voice.state"));
		}

		[Fact]
		public void VoiceLinkErrorsEndInIdle()
		{
			Audio voice = Audio.GetInstance();
			List<int> threads = new List<int>();
			voice.onStateChanged += (a, from, to) => threads.Add(Thread.CurrentThread.ManagedThreadId);
			// Statuses 3, 11 and 12 give Err_Playing_NetworkIssue, Err_Found_Audio_Device and
			// Err_Open_Audio_Device, each ending in Idle.
			foreach (int status in new[] { 3, 11, 12 })
			{
				voice.StartPlay();
				Assert.True(Frames.Until(() => voice.currentState == JalneRa.StateEnum.Playing));
				liveplay_report("voice", status);
				Assert.True(Frames.Until(() => voice.currentState == JalneRa.StateEnum.Idle));
				Assert.Equal(status == 3 ? VoiceError.Err_Playing_NetworkIssue : status == 11 ? VoiceError.Err_Found_Audio_Device : VoiceError.Err_Open_Audio_Device, voice.errorCode);
			}
			// State events run on the thread that pumps frames, here the test's own thread.
			Assert.All(threads, id => Assert.Equal(Thread.CurrentThread.ManagedThreadId, id));
		}

		[Fact]
		public void AudioPlayerPlaysChangesUrlReportsVolumeAndStops()
		{
			AudioPlayer audio = AudioPlayer.GetInstance();
			List<string> states = new List<string>();
			List<VolumeMode> modes = new List<VolumeMode>();
			// A URL the library cannot play ends Idle; the handlers are attached after, so its
			// transitions are not logged.
			audio.Play("no-such-stream");
			Assert.True(Frames.Until(() => audio.currentState == JalneRaPlayer.StateEnum.Idle));
			audio.onStateChanged += (a, from, to) => states.Add(from + ">" + to);
			audio.onVolumeModeChange += (a, mode) => modes.Add(mode);
			audio.Play("http://127.0.0.1/a.mp3");
			// Reaching Playing raises HaveVolume, and status 12 then switches it to NoVolume.
			Assert.True(Frames.Until(() => audio.currentState == JalneRaPlayer.StateEnum.Playing && modes.Count == 1));
			liveplay_report("audio", 12);
			Assert.True(Frames.Until(() => modes.Count == 2));
			Assert.Equal(new[] { VolumeMode.HaveVolume, VolumeMode.NoVolume }, modes.ToArray());

			// ChangeURL passes through Preparing, logged as Playing>Preparing then
			// Preparing>Playing.
			audio.ChangeURL("http://127.0.0.1/b.mp3");
			Assert.True(Frames.Until(() => audio.currentState == JalneRaPlayer.StateEnum.Playing));
			Assert.Equal("http://127.0.0.1/b.mp3", liveplay_kept("audio.url"));
			audio.SetAudioPlayerVolume(55);
			Assert.Equal("55", liveplay_kept("audio.volume"));
			audio.Stop();
			Assert.Equal("quit", liveplay_kept("audio.state"));

			audio.Play("http://127.0.0.1/a.mp3");
			Assert.True(Frames.Until(() => audio.currentState == JalneRaPlayer.StateEnum.Playing));
			// Status 3 ends playback in Idle.
			liveplay_report("audio", 3);
			Assert.True(Frames.Until(() => audio.currentState == JalneRaPlayer.StateEnum.Idle));
			Assert.Equal(new[] { "Idle>Preparing", "Preparing>Playing", "Playing>Preparing", "Preparing>Playing", "Playing>Idle",
				"Idle>Preparing", "Preparing>Playing", "Playing>Idle" }, states);
		}
	}
}
