// Stands in for the ubisys Zigbee USB gateway stick driven by the maker's lighting library PILEDControl
// (class LTUbisys). The network is kept in memory (StandInGateway.cs); this file adds the Zigbee network the
// stick has formed or joined, the ZCL attributes the lights hold and the ubisys C4 input action table.
// Settings read (section UBISYS): JoinLights, PermitJoinSeconds, SerialNumber (see StandInGateway.cs) and
//   Networks   Zigbee networks in range besides the stick's own: "panid:extendedpanid:channel,..." (0x-hex allowed)
// Files (app data folder): UBISYS.Devices.json, UBISYS.Groups.json and UBISYS.Network.json (written by
// SaveDevices/SaveGroups and ResetStick, read by Connect).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Ubisys;

namespace PILEDControl
{
    /// <summary>A Zigbee network.</summary>
    public class ZigbeeNetwork
    {
        /// <summary>16-bit PAN id.</summary>
        public ushort PANID { get; set; }
        /// <summary>64-bit extended PAN id.</summary>
        public ulong ExtendedPANID { get; set; }
        /// <summary>Radio channel 11..26.</summary>
        public byte Channel { get; set; }
    }

    /// <summary>Zigbee coordinator on a ubisys USB stick (stand-in).</summary>
    public class LTUbisys : StandInGateway
    {
        static readonly Random Rnd = new Random();
        ZigbeeNetwork _network;

        class StickState
        {
            public ZigbeeNetwork Network;
            public ushort Address;
        }

        /// <summary>Creates the stick.</summary>
        public LTUbisys() : base(DeviceType.UBISYS) { }

        /// <inheritdoc/>
        protected override string Section => "UBISYS";

        /// <summary>Zigbee broadcast address 0xFFFF.</summary>
        public override ushort Broadcast_Address => 0xFFFF;

        /// <summary>Reads the saved tables and network back; without a saved one the stick forms a network.</summary>
        public override bool Connect()
        {
            base.Connect();
            StickState stick = Load<StickState>("Network");
            if (stick == null)
                return FormNetwork();
            _network = stick.Network;
            USBStickShortAddress = stick.Address;
            return true;
        }

        /// <summary>Also writes the stick's network to UBISYS.Network.json.</summary>
        public override void SaveDevices()
        {
            base.SaveDevices();
            Save("Network", new StickState { Network = _network, Address = USBStickShortAddress });
        }

        /// <summary>Opens the network for joining; without a network nothing can join.</summary>
        public override void PermitJoin(bool permit)
        {
            if (_network != null || !permit)
                base.PermitJoin(permit);
        }

        #region Zigbee network

        /// <summary>PAN id of the stick's network (0 without one).</summary>
        public ushort PANID => _network?.PANID ?? 0;
        /// <summary>Extended PAN id of the stick's network (0 without one).</summary>
        public ulong ExtendedPANID => _network?.ExtendedPANID ?? 0;
        /// <summary>Short address of the stick (0 as coordinator of its own network).</summary>
        public ushort USBStickShortAddress { get; private set; }

        /// <summary>The networks in range: the stick's own and those of setting Networks.</summary>
        public List<ZigbeeNetwork> ScanNetworks()
        {
            List<ZigbeeNetwork> found = Entries("Networks")
                .Select(f => new ZigbeeNetwork { PANID = (ushort)Number(f[0]), ExtendedPANID = Number(f[1]), Channel = (byte)Number(f[2]) }).ToList();
            if (_network != null && !found.Any(n => n.ExtendedPANID == _network.ExtendedPANID))
                found.Insert(0, _network);
            return found;
        }

        /// <summary>Leaves the current network and joins the given one as a router; joining the network the stick is in changes nothing.</summary>
        public bool JoinNetwork(ZigbeeNetwork network)
            => (_network != null && network?.ExtendedPANID == _network.ExtendedPANID) || SetNetwork(network, (ushort)Rnd.Next(1, 0xFFF8));

        /// <summary>Leaves the current network; the stick then has none.</summary>
        public bool LeaveNetwork() => SetNetwork(null, 0);

        /// <summary>Leaves the current network and forms a new one as coordinator.</summary>
        public bool FormNetwork() => SetNetwork(new ZigbeeNetwork
        {
            PANID = (ushort)Rnd.Next(1, 0xFFF8),
            ExtendedPANID = (ulong)Rnd.Next(1, int.MaxValue) << 32 | (uint)Rnd.Next(),
            Channel = (byte)Rnd.Next(11, 27)
        }, 0);

        bool SetNetwork(ZigbeeNetwork network, ushort stickAddress)
        {
            PermitJoin(false);
            ReleaseAllDevices();
            foreach (ushort g in Groups.Keys.Where(k => k != Broadcast_Address).ToList())
                Groups.TryRemove(g, out _);
            _network = network;
            USBStickShortAddress = stickAddress;
            return true;
        }

        /// <summary>Factory reset: the network and its tables are cleared (and saved so), a new network is formed.</summary>
        public bool ResetStick()
        {
            FormNetwork();
            SaveDevices();
            SaveGroups();
            return true;
        }

        /// <summary>Each light announces itself again (OnDeviceAnnounced), as the neighbour tables list it.</summary>
        public void ScanAllNeighbours() => Devices.Values.ToList().ForEach(Announce);

        #endregion

        #region ZCL

        /// <summary>Raised when a light refuses a write.</summary>
        public event OnZCLErrorDelegate OnZCLError;

        /// <summary>Reads every attribute the light holds into DeviceData.Attributes.</summary>
        public void ReadAttributes(ushort address) => Read(address, Held);

        /// <summary>Reads the given attributes of one cluster; an id the light does not hold reads as status 0x86 (unsupported).</summary>
        public void ReadAttributes(ushort address, CLUSTER_ID cluster, List<int> attributeIds)
            => Read(address, d => attributeIds.Select(id => Held(d).FirstOrDefault(a => a.ClusterId == cluster && a.Identifier == id)
                ?? new ZB_Attribute { ClusterId = cluster, Identifier = (ushort)id, Name = "Unsupported", ReadOnly = true, Status = 0x86 }));

        void Read(ushort address, Func<DeviceData, IEnumerable<ZB_Attribute>> read)
        {
            if (!Devices.TryGetValue(address, out DeviceData d))
                return;
            Dictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>> all = d.Attributes?.ToDictionary(c => c.Key, c => new Dictionary<int, ZB_Attribute>(c.Value))
                ?? new Dictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>>();
            foreach (ZB_Attribute a in read(d))
            {
                if (!all.ContainsKey(a.ClusterId))
                    all[a.ClusterId] = new Dictionary<int, ZB_Attribute>();
                all[a.ClusterId][a.Identifier] = a;
            }
            d.Attributes = new ReadOnlyDictionary<CLUSTER_ID, Dictionary<int, ZB_Attribute>>(all);
            NewData(d);
        }

        static IEnumerable<ZB_Attribute> Held(DeviceData d)
        {
            DT8LampState s = d.State;
            return new[]
            {
                Attr(CLUSTER_ID.BASIC, 5, "ModelIdentifier", d.type.ToString()),
                Attr(CLUSTER_ID.IDENTIFY, 0, "IdentifyTime", (ushort)d.IdentifyTime, false),
                Attr(CLUSTER_ID.SCENES, 0, "SceneCount", (byte)d.Scenes.Count),
                Attr(CLUSTER_ID.ONOFF, 0, "OnOff", s.Level > 0),
                Attr(CLUSTER_ID.LEVEL_CONTROL, 0, "CurrentLevel", (byte)s.Level),
                Attr(CLUSTER_ID.ColorControlServer, 3, "CurrentX", (ushort)s.x),
                Attr(CLUSTER_ID.ColorControlServer, 4, "CurrentY", (ushort)s.y),
                Attr(CLUSTER_ID.ColorControlServer, 7, "ColorTemperatureMireds", (ushort)s.Mirek),
                Attr(CLUSTER_ID.ColorControlServer, 8, "ColorMode", (byte)(s.state == ColorStatus.xy ? 1 : s.state == ColorStatus.CCT ? 2 : 0)),
                Attr(CLUSTER_ID.ColorControlServer, 0x4002, "ColorLoopActive", (byte)(d.ColorLoop ? 1 : 0))
            };
        }

        static ZB_Attribute Attr(CLUSTER_ID cluster, ushort id, string name, object value, bool readOnly = true)
            => new ZB_Attribute { ClusterId = cluster, Identifier = id, Name = name, Value = value, ReadOnly = readOnly };

        /// <summary>Writes an attribute; only IdentifyTime is writable, anything else raises OnZCLError (0x88 read only, 0x87 invalid value).</summary>
        public void WriteAttribute(ushort address, ZB_Attribute attr, string value, byte endpoint = 255)
        {
            if (!Devices.ContainsKey(address))
                return;
            bool writable = attr.ClusterId == CLUSTER_ID.IDENTIFY && attr.Identifier == 0;
            if (writable && ushort.TryParse(value, out ushort time))
            {
                Identify(address, time, DestinationMode.DEVICE);
                attr.Value = time;
                return;
            }
            OnZCLError?.Invoke((ushort)attr.ClusterId, address, 0x02, writable ? (byte)0x87 : (byte)0x88, writable ? "INVALID_VALUE" : "READ_ONLY");
        }

        #endregion

        #region ubisys commands

        /// <summary>Stores the input action table (input -> recall scene of group) in the C4 unit.</summary>
        public void C4SetInputActionScenes(uint address, GroupIDScenes[] table)
            => Targets(address).ForEach(d => d.InputActions = (GroupIDScenes[])table.Clone());

        /// <summary>Starts or stops the colour loop of the target lights.</summary>
        public void SetColorLoop(uint address, COLOR_LOOP_ACTION action, COLOR_LOOP_DIRECTION direction, ushort time, ushort startHue, DestinationMode mode, byte endpoint = 255)
            => Targets(address, mode).ForEach(d => d.ColorLoop = action == COLOR_LOOP_ACTION.ACTIVATE_COLOR_LOOP);

        /// <summary>Steps the colour temperature by stepSize mireds within [min, max]; transitionTime in 1/10 s.</summary>
        public void StepCCT(uint address, COLOR_STEPMODE stepMode, ushort colorTempMinMireds, ushort colorTempMaxMireds, ushort stepSize, ushort transitionTime, DestinationMode mode, byte endpoint = 255)
            => Apply(address, mode, (ushort)Math.Min(transitionTime * 100, ushort.MaxValue), d => SetMirek(d,
                Math.Min(Math.Max(d.State.Mirek + (stepMode == COLOR_STEPMODE.TRANSITION_MODE_DOWN ? -stepSize : stepSize), colorTempMinMireds), colorTempMaxMireds)));

        #endregion
    }
}
