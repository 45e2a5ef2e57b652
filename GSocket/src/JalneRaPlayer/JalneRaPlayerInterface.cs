/*
 * Status codes 3, 11 and 12 are the ones AudioPlayer.__onMsg acts on. NOSTREAM (3) stops playback,
 * and HAVEVOLUME and NOVOLUME raise VolumeMode events.
 */
namespace JalneRaPlayer
{
	internal enum StatusCodeEnum
	{
		EVENT_LOADING = 1,
		EVENT_PLAYING,
		EVENT_NOSTREAM,
		EVENT_HAVEVOLUME = 11,
		EVENT_NOVOLUME
	}

	public enum StateEnum
	{
		Idle,
		Preparing,
		Playing
	}

	public enum VolumeMode
	{
		HaveVolume,
		NoVolume
	}
}
