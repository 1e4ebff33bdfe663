namespace CommonCode.POS_PC
{
	/// <summary>The front door a request came through: the socket listener or the web service.</summary>
	public enum OP_Type : short
	{
		WIN_SERVICE = 1,
		WEB_SERVICE = 2
	}
}
