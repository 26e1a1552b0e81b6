// Stands in for the NeoLink frame types of the maker's lighting library PILEDControl (the UDP protocol between
// the NeoLink phone app, a NeoLink box and the NeoLink client). The wire format is not in the code; this is the
// plainest one:
//   byte 0   mode (NeoLinkMode, 1..14; 0 is no mode)
//   byte 1   address (0 broadcast, 1..200 light number, 201..216 group 1..16)
//   byte 2.. payload `data`, at most 25 bytes; a shorter payload is zero padded to 25. 16-bit values little-endian.
// A datagram of 2..27 bytes whose mode byte is not 0 is a frame (isOK); anything else is not.
namespace PILEDControl
{
    /// <summary>Frame modes, numbered in the order of the NeoLink box's handler table.</summary>
    public enum NeoLinkMode : byte
    {
        NeoLinkMode_StartUp = 1,
        NeoLinkMode_Network_Status,
        NeoLinkMode_Network,
        NeoLinkMode_Identify,
        NeoLinkMode_Group_Config,
        NeoLinkMode_Group_Refresh,
        NeoLinkMode_Group_ViewName,
        NeoLinkMode_Brightness,
        NeoLinkMode_CCT,
        NeoLinkMode_RGB,
        NeoLinkMode_XY,
        NeoLinkMode_Scene_Config,
        NeoLinkMode_Scene_Call,
        NeoLinkMode_Scene_View,
    }

    /// <summary>One NeoLink frame: mode byte, address byte and a 25-byte payload.</summary>
    public class NeoLinkData
    {
        const int DataLength = 25;

        /// <summary>Parses a datagram.</summary>
        public NeoLinkData(byte[] buffer)
        {
            isOK = buffer != null && buffer.Length >= 2 && buffer.Length <= 2 + DataLength && buffer[0] != 0;
            if (isOK)
            {
                byMode = buffer[0];
                byAddress = buffer[1];
                System.Array.Copy(buffer, 2, data, 0, buffer.Length - 2);
            }
        }

        /// <summary>True when the datagram is a frame.</summary>
        public bool isOK;
        /// <summary>Mode (a NeoLinkMode value).</summary>
        public byte byMode;
        /// <summary>Address byte.</summary>
        public byte byAddress;
        /// <summary>Payload, 25 bytes.</summary>
        public byte[] data = new byte[DataLength];
        /// <summary>The datagram written by <see cref="ToByteArray"/>.</summary>
        public byte[] byArrBuffer;

        /// <summary>Writes mode, address and payload into byArrBuffer and returns it.</summary>
        public byte[] ToByteArray()
        {
            byArrBuffer = new byte[2 + DataLength];
            byArrBuffer[0] = byMode;
            byArrBuffer[1] = byAddress;
            System.Array.Copy(data, 0, byArrBuffer, 2, DataLength);
            return byArrBuffer;
        }
    }
}
