using System;
using System.Net;
using PILEDControl;

// NeoLink frame types used by 002_NeoLinkBox/src/NeoLinkBoxServer.cs. Namespace NeoLinkBox is a choice
// (PILEDControl would compile too). Only NeoLinkMode_StartUp = 1 is supported by the code (comment
// "Mode1(StratUp) counter"); every other numeric value below is a PLACEHOLDER. Byte layout of the raw
// frame is unknown; see the report section "NeoLink frame types".
namespace PILEDControl
{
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

    public class NeoLinkData   // class or struct both compile; class assumed
    {
        public NeoLinkData(byte[] buffer) { throw null; }
        public bool isOK;
        public byte byMode;
        public byte byAddress;
        public byte[] data;          // fixed-size payload, length >= 25 required by the handlers
        public byte[] byArrBuffer;
        public byte[] ToByteArray() { throw null; }
    }
}
