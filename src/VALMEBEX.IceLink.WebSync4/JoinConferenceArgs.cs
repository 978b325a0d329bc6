using FM.WebSync;
using FM.WebSync.Chat;

namespace VALMEBEX.IceLink.WebSync4
{
	/// <summary>
	/// Represents join conference arguments.
	/// </summary>
	public class JoinConferenceArgs : BaseInputArgs
	{
		/// <summary>
		/// Gets or sets the on failure handler.
		/// </summary>
		/// <value>
		/// The on failure handler.
		/// </value>
		public Action1<JoinConferenceFailureArgs> OnFailure { get; set; }

		/// <summary>
		/// Gets or sets the on success handler.
		/// </summary>
		/// <value>
		/// The on success handler.
		/// </value>
		public Action1<JoinConferenceSuccessArgs> OnSuccess { get; set; }

		/// <summary>
		/// Gets or sets the on receive handler.
		/// </summary>
		/// <value>
		/// The on receive handler.
		/// </value>
		public Action1<JoinConferenceReceiveArgs> OnReceive { get; set; }

		/// <summary>
		/// Gets or sets the peer client to signaling connection function.
		/// </summary>
		/// <value>
		/// The peer client to signaling connection function.
		/// </value>
		public Function1<PeerClient, Connection> OnRemoteClient { get; set; }

		/// <summary>
		/// Gets or sets the conference channel.
		/// </summary>
		/// <value>
		/// The conference channel.
		/// </value>
		public string ConferenceChannel { get; set; }

		/// <summary>
		/// Gets or sets whether to unlink any existing connections on user join.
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
		/// Internal, so only this assembly sets it. It stays zero until assigned, since that is the
		/// default for long.
		/// </summary>
		internal long JoinTimestamp { get; set; }

		/// <summary>
		/// Like JoinTimestamp, it is internal and stays zero until a successful join sets it.
		/// </summary>
		internal long JoinSuccessTimestamp { get; set; }

		/// <summary>
		/// Private, so callers must use the overload that takes a channel. Both unlink flags
		/// default to true, so a caller who sets neither gets unlinking on join and on leave.
		/// </summary>
		private JoinConferenceArgs()
		{
			UnlinkExistingOnUserJoin = true;
			UnlinkOnUserLeave = true;
		}

		/// <summary>
		/// Initialize join conference arguments with the specified conference channel.
		/// </summary>
		/// <param name="conferenceChannel">The conference channel.</param>
		public JoinConferenceArgs(string conferenceChannel) : this()
		{
			// The channel is stored as given, and a null or empty value is not rejected here.
			ConferenceChannel = conferenceChannel;
		}
	}
}
