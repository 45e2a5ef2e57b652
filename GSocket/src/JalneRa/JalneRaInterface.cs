/*
 * Native player status codes, player states and error codes for an audio stream. Err_Count equals
 * the number of error values before it, 0 to 3.
 */
namespace JalneRa
{
	internal enum StatusCodeEnum
	{
		Null = 0,
		PlaySuccess = 1,
		PlayFailed = 2,
		Error_Playing = 3,
		Error_Audio_Encoder = 7,
		Error_FLV_Muxer = 8,
		Error_Found_Audio_Device = 11,
		Error_Open_Audio_Device = 12,
		Event_On_Unknown_Exc = 10000
	}

	public enum StateEnum
	{
		Idle,
		Preparing,
		Playing
	}

	public enum ErrorEnum
	{
		Err_Unknown = 0,
		Err_Found_Audio_Device = 1,
		Err_Open_Audio_Device = 2,
		Err_Playing_NetworkIssue = 3,
		Err_Count = 4
	}
}
