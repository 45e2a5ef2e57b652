/*
 * Status codes, playback states and error codes for a stream player. StatusCodeEnum starts at 1,
 * so EVENT_PLAYING is 2 and EVENT_ERROR_MEDIA_INFO is 6.
 */
namespace GPlayer
{
	internal enum StatusCodeEnum
	{
		EVENT_LOADING = 1,
		EVENT_PLAYING,
		EVENT_NOSTREAM,
		EVENT_ERROR_STREAM_FORMAT,
		EVENT_ERROR_AUDIO_DEVICE,
		EVENT_ERROR_MEDIA_INFO
	}

	public enum StateEnum
	{
		Idle,
		Preparing,
		Playing
	}

	public enum enErrorCode
	{
		None,
		PlayFaild,
		AudioDeviceFaild,
		GetVideoInfoFaild
	}
}
