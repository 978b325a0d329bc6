/*
 * Groups a pending session-description promise with the WebSync client and channel it belongs to,
 * so they travel together as one record.
 */
using VALMEBEX.IceLink;
using FM.WebSync;
using FM.WebSync.Chat;

namespace VALMEBEX.IceLink.WebSync4
{
	internal class PendingRenegotiationProperties
	{
		public Promise<SessionDescription> PendingPromise { get; private set; }
		public FM.WebSync.Client Client { get; private set; }
		public string Channel { get; private set; }

		/// <summary>
		/// Stores each argument as given, nulls included; the private setters keep the values fixed
		/// after construction.
		/// </summary>
		public PendingRenegotiationProperties(Promise<SessionDescription> pendingPromise, FM.WebSync.Client client, string channel)
		{
			PendingPromise = pendingPromise;
			Client = client;
			Channel = channel;
		}
	}
}
