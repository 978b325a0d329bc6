using FM.WebSync;
using FM.WebSync.Chat;

namespace VALMEBEX.IceLink.WebSync4
{
	/// <summary>
	/// Represents leave conference failure arguments.
	/// </summary>
	public class LeaveConferenceFailureArgs : BaseFailureArgs
	{
		/// <summary>
		/// Set only within this assembly, and exposed read-only through ConferenceChannel.
		/// </summary>
		internal string _ConferenceChannel;

		/// <summary>
		/// Gets the conference channel.
		/// </summary>
		/// <value>
		/// The conference channel.
		/// </value>
		public string ConferenceChannel
		{
			get { return _ConferenceChannel; }
		}
	}
}
