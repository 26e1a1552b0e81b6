using System.Net;
using PILEDControl;

namespace NeoLinkBox
{
	/// <summary>
	/// A received NeoLink frame together with its sender and the light or group it is meant for.
	/// Passed by ref to the handlers, which write their reply into <see cref="nl"/>.
	/// </summary>
	public struct NeoLinkData2
	{
		/// <summary>
		/// Joins a parsed frame with the sender's end point and the destination resolved from its address byte.
		/// </summary>
		public NeoLinkData2(NeoLinkData nl, IPEndPoint ep, ushort shortAddress, DestinationMode mode)
		{
			this.nl = nl;
			this.ep = ep;
			this.shortAddress = shortAddress;
			this.mode = mode;
		}

		/// <summary>the parsed frame (mode, address byte, payload)</summary>
		public NeoLinkData nl;
		/// <summary>the sender; replies go to its address</summary>
		public IPEndPoint ep;
		/// <summary>short address of the light, group number or broadcast address</summary>
		public ushort shortAddress;
		/// <summary>whether shortAddress names a light, a group or all lights</summary>
		public DestinationMode mode;
	}

	/// <summary>
	/// Handler of one NeoLink mode.
	/// </summary>
	public delegate void NeoLinkHandlerDelegate(ref NeoLinkData2 frame);
}
