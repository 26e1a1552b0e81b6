// Stands in for the Lunatone DALI USB interface driven by the maker's lighting library PILEDControl
// (class LTLunatone). The DALI bus is kept in memory (StandInGateway.cs): opening the network is DALI addressing.
// Settings read (section LUNATONE): JoinLights, PermitJoinSeconds, SerialNumber (see StandInGateway.cs).
// Files (app data folder): LUNATONE.Devices.json, LUNATONE.Groups.json (SaveDevices/SaveGroups, read by Connect).
namespace PILEDControl
{
    /// <summary>DALI bus master on a Lunatone USB interface (stand-in).</summary>
    public class LTLunatone : StandInGateway
    {
        /// <summary>Creates the interface.</summary>
        public LTLunatone() : base(DeviceType.LUNATONE) { }

        /// <inheritdoc/>
        protected override string Section => "LUNATONE";

        /// <summary>DALI broadcast address.</summary>
        public override ushort Broadcast_Address => 0xFF;

        /// <summary>Starts (true) or stops DALI addressing; reinitialize releases every ballast first so all get addressed anew.</summary>
        public void PermitJoin(bool permit, bool reinitialize) => Open(permit, reinitialize);

        /// <summary>Queries one ballast (all for -1) and brings the group table in line with it.</summary>
        public void GetNetworkState(int address) => GetGroups(address < 0 ? Broadcast_Address : (ushort)address);

        /// <summary>Programs the fade time of the target ballasts.</summary>
        public void setFadingTime(ushort fadeTimeMs, uint mode, uint address)
            => Targets(address, (DestinationMode)mode).ForEach(d => d.State.fadetime = fadeTimeMs);
    }
}
