using FM.WebSync;
using FM.WebSync.Chat;

namespace VALMEBEX.IceLink.WebSync4
{
	/// <summary>
	/// Represents join conference receive arguments.
	/// </summary>
	public class JoinConferenceReceiveArgs : SubscribeReceiveArgs
	{
		/// <summary>
		/// Filled inside this assembly after construction, because the constructor only passes its
		/// arguments to the base class. PublishingPeer returns null until the field is assigned.
		/// </summary>
		internal PeerClient _PublishingPeer;
		
		/// <summary>
		/// Initialize join conference receive arguments.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <param name="dataJson">The data JSON, if text.</param>
		/// <param name="dataBytes">The data bytes, if binary.</param>
		/// <param name="connectionType">The connection type.</param>
		/// <param name="reconnectAfter">The time to reconnect, if stream.</param>
		public JoinConferenceReceiveArgs(string channel, string dataJson, byte[] dataBytes, FM.WebSync.ConnectionType connectionType, int reconnectAfter) : 
			base (channel, dataJson, dataBytes, connectionType, reconnectAfter)
		{ }

		/// <summary>
		/// Gets the publishing peer.
		/// </summary>
		/// <value>
		/// The publishing peer.
		/// </value>
		public PeerClient PublishingPeer
		{
			get { return _PublishingPeer; }
		}
	}
}
