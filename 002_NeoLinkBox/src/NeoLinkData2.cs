using System.Net;
using PILEDControl;

namespace NeoLinkBox
{
	public struct NeoLinkData2   // passed by ref everywhere -> struct assumed
	{
		public NeoLinkData2(NeoLinkData nl, IPEndPoint ep, ushort shortAddress, DestinationMode mode) { throw null; }
		public NeoLinkData nl;
		public IPEndPoint ep;
		public ushort shortAddress;
		public DestinationMode mode;
	}

	public delegate void NeoLinkHandlerDelegate(ref NeoLinkData2 frame);
}
