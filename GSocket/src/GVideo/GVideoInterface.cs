/*
 * Status codes, states, error codes and performance levels for a video stage pipeline. Status
 * codes and error codes use different numbering, so a status must be mapped to an error before it
 * can be compared.
 */
namespace GVideo
{
	internal enum StatusCodeEnum
	{
		Null = 0,
		OnStageSuccess = 1,
		OnStageFailed = 2,
		Thread_Err_Audio_Encoder = 7,
		Thread_Err_Flv_Muxer = 8,
		Thread_Err_Video_Encoder = 9,
		Thread_Err_Playing = 10,
		Thread_Err_OnStage = 11,
		Err_Found_Audio_Device = 20,
		Err_Found_Video_Device = 21,
		Err_Open_Audio_Device = 22,
		Err_Open_Video_Device = 23,
		Err_Lost_Video_Device = 24,
		Err_Lost_Audio_Device = 25,
		Event_On_Unknown_Exc = 10000
	}

	public enum ErrorEnum
	{
		Err_None = 0,
		Err_Unknown = 1,
		Err_StageFaild = 2,
		Err_Audio_Encoder = 3,
		Err_Flv_Muxer = 4,
		Err_Video_Encoder = 5,
		Err_Drop_Playing = 6,
		Err_Drop_OnStage = 7,
		Err_Found_Audio_Device = 8,
		Err_Found_Video_Device = 9,
		Err_Open_Audio_Device = 10,
		Err_Open_Video_Device = 11,
		Err_Lost_Video_Device = 12,
		Err_Lost_Audio_Device = 13,
		/// <summary>
		/// Err_Count equals the number of error values before it (0 to 13), so it can size
		/// per-error tables.
		/// </summary>
		Err_Count = 14
	}

	/// <summary>
	/// Values 4 and 6 are unused, so Playing is 5 and OffStage is 7.
	/// </summary>
	public enum StateEnum
	{
		Idle,
		OnStaging,
		OnStage,
		OnTesting,
		Playing = 5,
		OffStage = 7
	}

	/// <summary>
	/// Values run 0 to 4 in the order they are declared.
	/// </summary>
	public enum enPCPerformance
	{
		GaoDuan = 0,
		YouXiu = 1,
		PuTong = 2,
		YiBan = 3,
		DiDuan = 4
	}
}
