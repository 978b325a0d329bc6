using VALMEBEX.IceLink;
using FM.WebSync;
using FM.WebSync.Chat;

namespace VALMEBEX.IceLink.WebSync4
{
	/// <summary>
	/// Represents WebSync state.
	/// </summary>
	internal class State
	{
		/// <summary>
		/// Gets or sets the connections.
		/// </summary>
		/// <value>
		/// The connections.
		/// </value>
		public ConnectionCollection Connections { get; set; }

		/// <summary>
		/// Gets or sets whether to unlink any existing connection on user join.
		/// </summary>
		/// <value>
		/// True to unlink existing, false otherwise.
		/// </value>
		public bool UnlinkExistingOnUserJoin { get; set; }

		/// <summary>
		/// Gets or sets whether to unlink existing peer connections on user leave.
		/// </summary>
		/// <value>
		/// True to unlink on leave, false otherwise.
		/// </value>
		public bool UnlinkOnUserLeave { get; set; }

		/// <summary>
		/// Gets or sets whether to unlink all existing peer connections on leave success.
		/// </summary>
		/// <value>
		/// True to unlink all on leave success, false otherwise.
		/// </value>
		public bool UnlinkAllOnLeaveSuccess { get; set; }
	}
}
