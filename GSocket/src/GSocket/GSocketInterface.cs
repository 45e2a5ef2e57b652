namespace GSocket
{
	public delegate void OnRespond(Message msg);

	public delegate void OnTimeout(Message msg);

	/// <summary>
	/// Numbering starts at 1, so SsName is 2 and VelneLorWebSSO is 10; reordering changes every
	/// value after it.
	/// </summary>
	public enum AccountType
	{
		SSID = 1,
		SsName,
		QQ,
		WeChat,
		WeiBo,
		PhoneNum,
		VelneLor,
		WanMei,
		ElraNo,
		VelneLorWebSSO
	}
}
