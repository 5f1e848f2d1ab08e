using Dalveren.Config;

namespace Dalveren.WGear {
	internal class ConfigData {

		public string			ip;
		public string			port;
		public bool				secure;
		public PlatformType		platform;
		public string			uid;
		public int				userSessionId;
		public string			process;

		internal ConfigData(string _ip, string _port, bool _secure, PlatformType _platform, string _uid, int _userSessionId, string _process = "") {
			this.ip = _ip;
			this.port = _port;
			this.secure = _secure;
			this.platform = _platform;
			this.uid = _uid;
			this.userSessionId = _userSessionId;
			this.process = _process;
		}
		/// <summary>
		/// Defaults ip, port and uid to empty strings rather than null and secure to true; only the
		/// platform and session come from the caller.
		/// </summary>
		internal ConfigData(PlatformType _platform, int _userSessionId) : this(string.Empty, string.Empty, true, _platform, string.Empty, _userSessionId, "") {
		}
		internal ConfigData(PlatformType _platform) : this(string.Empty, string.Empty, true, _platform, string.Empty, 0, "") {
		}
		/// <summary>
		/// Chains to the platform-only overload, so session falls to 0 and platform to AnyCPU.
		/// </summary>
		internal ConfigData() : this(PlatformType.AnyCPU) {
		}
	}
}
