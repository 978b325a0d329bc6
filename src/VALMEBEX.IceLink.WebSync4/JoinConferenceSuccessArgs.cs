using FM.WebSync;
using FM.WebSync.Chat;

namespace VALMEBEX.IceLink.WebSync4
{
	/// <summary>
	/// Represents join conference success arguments.
	/// </summary>
	public class JoinConferenceSuccessArgs : BaseSuccessArgs
	{
		internal string _ConferenceChannel;
		/// <summary>
		/// The getter hands out this same array reference, so any caller that changes an element
		/// changes it for every other reader.
		/// </summary>
		internal ChatUser[] _Users;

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

		/// <summary>
		/// Gets the users.
		/// </summary>
		/// <value>
		/// The users.
		/// </value>
		public ChatUser[] Users
		{
			get { return _Users; }
		}
	}
}
