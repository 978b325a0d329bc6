using FM.WebSync;
using FM.WebSync.Chat;

namespace VALMEBEX.IceLink.WebSync4
{
	/// <summary>
	/// Represents leave conference arguments.
	/// </summary>
	public class LeaveConferenceArgs : BaseInputArgs
	{
		/// <summary>
		/// Gets or sets the on failure handler.
		/// </summary>
		/// <value>
		/// The on failure handler.
		/// </value>
		public Action1<LeaveConferenceFailureArgs> OnFailure { get; set; }

		/// <summary>
		/// Gets or sets the on success handler.
		/// </summary>
		/// <value>
		/// The on success handler.
		/// </value>
		public Action1<LeaveConferenceSuccessArgs> OnSuccess { get; set; }

		/// <summary>
		/// Gets or sets the conference channel.
		/// </summary>
		/// <value>
		/// The conference channel.
		/// </value>
		public string ConferenceChannel { get; set; }

		/// <summary>
		/// Gets or sets whether to unlink all existing peer connections on success.
		/// </summary>
		/// <value>
		/// True to unlink all on success, false otherwise.
		/// </value>
		public bool UnlinkAllOnSuccess { get; set; }

		/// <summary>
		/// Internal and never set by callers. It stays zero until the leave is started.
		/// </summary>
		internal long LeaveTimestamp { get; set; }

		internal long LeaveSuccessTimestamp { get; set; }

		/// <summary>
		/// Private, so a channel is always supplied through the public overload. Unlinking all
		/// connections on success is on unless the caller turns it off.
		/// </summary>
		private LeaveConferenceArgs()
		{
			UnlinkAllOnSuccess = true;
		}

		/// <summary>
		/// Initialize leave conference arguments with the specified conference channel.
		/// </summary>
		/// <param name="conferenceChannel">The conference channel.</param>
		public LeaveConferenceArgs(string conferenceChannel) : this()
		{
			// The channel is stored unchecked, so null or empty is accepted here.
			ConferenceChannel = conferenceChannel;
		}
	}
}
