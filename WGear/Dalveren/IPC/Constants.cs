namespace Dalveren.IPC
{
	/// <summary>
	/// 상수정의
	/// </summary>
	class Constants
	{
		/// <summary>
		/// 로컬
		/// </summary>
		internal const string LocalHost = "127.0.0.1";
	}
}
