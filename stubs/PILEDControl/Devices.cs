// Stands in for the device model of the maker's lighting library PILEDControl (namespaces PILEDControl and
// Ubisys): the gateway base classes, the light and group tables, the enums and events the app uses.
// The gateways themselves (ubisys Zigbee USB stick, Lunatone DALI USB interface) are in-memory stand-ins
// (StandInGateway.cs, LTUbisys.cs, LTLunatone.cs); NeoLink.cs is a real UDP client of a NeoLink box.
// Tables are saved as JSON files <Settings.DataFolder>/<section>.Devices.json and <section>.Groups.json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Evvarix.Helpers;
using Newtonsoft.Json;

namespace PILEDControl
{
    #region Enums

    /// <summary>Kind of lighting controller. Stick, Mouse and Box are the menu names of UBISYS, LUNATONE and NEOLINK.</summary>
    public enum DeviceType { XBee = 1, XComfort, UBISYS, LUNATONE, NEOLINK, Stick = UBISYS, Mouse = LUNATONE, Box = NEOLINK }

    /// <summary>Result of <see cref="ColorControlDevice.Discover"/>.</summary>
    public enum DeviceDiscoverResult { OK, NotFound }

    /// <summary>How a command's address is read: a light's short address, a group id or all lights.
    /// The callers use several names for each of the three meanings; names of one meaning share a value.</summary>
    public enum DestinationMode
    {
        DEVICE = 0, Device = 0, DEST_SIMPLE = 0, ShortAdress = 0, Uint16 = 0, Uint8 = 0,
        GROUP = 1, Group = 1, DEST_GROUP = 1, GroupAdress = 1, Normal = 1, Persistent = 1,
        BROADCAST = 2, Broadcast = 2, DEST_BROADCAST = 2
    }

    /// <summary>Category of a node in the network.</summary>
    public enum ZigbeeDevice { Unknown, LightBulb, Switch, Motion, Light }

    /// <summary>Which colour value of a <see cref="DT8LampState"/> is valid.</summary>
    public enum ColorStatus { UnDef, CCT, xy, RGB, RecallRGB }

    /// <summary>ZCL Color Loop Set action.</summary>
    public enum COLOR_LOOP_ACTION { DEACTIVATE_COLOR_LOOP = 0, ACTIVATE_COLOR_LOOP = 1 }

    /// <summary>ZCL Color Loop Set direction.</summary>
    public enum COLOR_LOOP_DIRECTION { FORWARD = 1 }

    /// <summary>ZCL Step Color Temperature mode (down = fewer mireds).</summary>
    public enum COLOR_STEPMODE { TRANSITION_MODE_DOWN = 3 }

    #endregion

    #region Delegates

    /// <summary>The network was opened (true) or closed (false) for joining.</summary>
    public delegate void OnPermitJoinDelegate(bool AssociationPermit);
    /// <summary>A known light reported new data.</summary>
    public delegate void OnNewDataDelegate(ushort wAddress, DeviceData data);
    /// <summary>A light joined; cnt is the number of lights now known.</summary>
    public delegate void OnDeviceAnnouncedDelegate(ushort wAddress, DeviceData data, int cnt);
    /// <summary>A light left; cnt is the number of lights now known.</summary>
    public delegate void OnDeviceLeaveDelegate(ushort wAddress, DeviceData data, int cnt);
    /// <summary>A light refused a ZCL command.</summary>
    public delegate void OnZCLErrorDelegate(ushort ClusterID, ushort SourceAddress, byte Cmd, byte Status, string Msg);

    #endregion

    #region Data

    /// <summary>Type and IP address of a controller.</summary>
    public class DeviceInfo
    {
        /// <summary>Controller family.</summary>
        public DeviceType deviceType;
        /// <summary>IP address (IPAddress.None for USB controllers).</summary>
        public IPAddress ipAddress = IPAddress.None;
    }

    /// <summary>Output of a DALI DT8 (colour) lamp: level, colour and fade time; also the content of a stored scene.</summary>
    public struct DT8LampState
    {
        /// <summary>Which colour value is valid.</summary>
        public ColorStatus state;
        /// <summary>Short address of the lamp the state was read from.</summary>
        public int address;
        /// <summary>Arc level 0..254.</summary>
        public int Level;
        /// <summary>Colour temperature in mirek.</summary>
        public int Mirek;
        /// <summary>Colour temperature in Kelvin.</summary>
        public int CCT;
        /// <summary>CIE x scaled by 65535.</summary>
        public int x;
        /// <summary>CIE y scaled by 65535.</summary>
        public int y;
        /// <summary>Red 0..255.</summary>
        public int r;
        /// <summary>Green 0..255.</summary>
        public int g;
        /// <summary>Blue 0..255.</summary>
        public int b;
        /// <summary>Fade time in milliseconds.</summary>
        public int fadetime;
    }

    /// <summary>Row of a ubisys C4 input action table: input -> recall scene of group.</summary>
    public struct GroupIDScenes
    {
        /// <summary>Input number.</summary>
        public int inputid;
        /// <summary>Group id.</summary>
        public int grpid;
        /// <summary>Scene id.</summary>
        public int sceneid;
    }

    /// <summary>One light of a controller's network, with the state the light holds.</summary>
    public class DeviceData
    {
        /// <summary>Short address in the network.</summary>
        public ushort Address { get; set; }
        /// <summary>User-facing light number (1..200).</summary>
        public int Nr { get; set; }
        /// <summary>Name of the light.</summary>
        public string Name { get; set; } = "";
        /// <summary>Text with the light's identity and its current state.</summary>
        [JsonIgnore]
        public string Info => string.Format(CultureInfo.InvariantCulture,
            "Nr {0} '{1}' 0x{2:X4} {3}: level {4}, {5}, fade {6} ms, identify {7} s, groups [{8}], scenes [{9}]",
            Nr, Name, Address, type, State.Level, Colour, State.fadetime, IdentifyTime,
            string.Join(",", Groups), string.Join(",", Scenes.Keys.Select(k => k & 0xFF)));
        /// <summary>Category of the node.</summary>
        public ZigbeeDevice type { get; set; }
        /// <summary>Ids of the groups the light belongs to.</summary>
        public List<ushort> Groups { get; set; } = new List<ushort>();
        /// <summary>Position of the light (user data).</summary>
        public float[] coords { get; set; }
        /// <summary>Identifiers of the light (user data).</summary>
        public string[] identifier { get; set; }
        /// <summary>ZCL attributes last read from the light (ubisys only).</summary>
        [JsonIgnore]
        public ReadOnlyDictionary<Ubisys.CLUSTER_ID, Dictionary<int, Ubisys.ZB_Attribute>> Attributes { get; set; }

        [JsonProperty] internal DT8LampState State;
        [JsonProperty] internal Dictionary<int, DT8LampState> Scenes = new Dictionary<int, DT8LampState>();     // key groupId << 8 | sceneId
        [JsonProperty] internal Dictionary<ushort, string> GroupNames = new Dictionary<ushort, string>();
        [JsonProperty] internal DateTime IdentifyUntil;
        [JsonProperty] internal bool ColorLoop;
        [JsonProperty] internal GroupIDScenes[] InputActions;

        internal int IdentifyTime => Math.Max(0, (int)Math.Ceiling((IdentifyUntil - DateTime.Now).TotalSeconds));

        string Colour
        {
            get
            {
                switch (State.state)
                {
                    case ColorStatus.CCT: return string.Format("cct {0} K ({1} mirek)", State.CCT, State.Mirek);
                    case ColorStatus.xy: return string.Format(CultureInfo.InvariantCulture, "xy {0:0.0000},{1:0.0000}", State.x / 65535.0, State.y / 65535.0);
                    case ColorStatus.UnDef: return "colour undefined";
                    default: return string.Format("rgb {0},{1},{2}", State.r, State.g, State.b);
                }
            }
        }
    }

    /// <summary>A group of lights.</summary>
    public class Group
    {
        /// <summary>Creates a group.</summary>
        public Group(ushort id, string name)
        {
            ID = id;
            Name = name ?? "";
            ShortName = Limit(Name);
        }

        /// <summary>Group id.</summary>
        public ushort ID { get; set; }
        /// <summary>Name of the group in the app.</summary>
        public string Name { get; set; }
        /// <summary>Name of the group as the lights store it (at most 16 characters).</summary>
        [JsonProperty]
        public string ShortName { get; internal set; }
        /// <summary>Short addresses of the member lights.</summary>
        public List<ushort> Devices { get; set; } = new List<ushort>();

        internal static string Limit(string name) => name.Length <= 16 ? name : name.Substring(0, 16);
    }

    #endregion

    #region Controllers

    /// <summary>Connection to one lighting controller.</summary>
    public abstract class ColorControlDevice
    {
        /// <summary>Type and address of the controller; never null.</summary>
        public DeviceInfo DeviceInfo { get; protected set; } = new DeviceInfo();
        /// <summary>True while the controller is connected.</summary>
        public bool isConnected { get; protected set; }
        /// <summary>True after <see cref="Initialize"/> succeeded.</summary>
        public bool isInitialized { get; protected set; }
        /// <summary>Address meaning "all lights".</summary>
        public abstract ushort Broadcast_Address { get; }
        /// <summary>Prepares the controller (IP address for network controllers).</summary>
        public abstract void Initialize(string ipAddress);
        /// <summary>Connects to the controller.</summary>
        public abstract bool Connect();
        /// <summary>Disconnects from the controller.</summary>
        public abstract void Disconnect();
        /// <summary>Looks whether the controller is there.</summary>
        public abstract DeviceDiscoverResult Discover();
    }

    /// <summary>Creates controllers by type.</summary>
    public static class ColorControlDevicesCollection
    {
        /// <summary>A new, not yet initialised controller of the type, or null for a type that has no stand-in (XBee, XComfort).</summary>
        public static ColorControlDevice getColorControlDevice(DeviceType type, string comPort = "", string ipAddress = "")
        {
            switch (type)
            {
                case DeviceType.UBISYS: return new LTUbisys();
                case DeviceType.LUNATONE: return new LTLunatone();
                case DeviceType.NEOLINK: return new NeoLink();
                default: return null;
            }
        }
    }

    /// <summary>A controller with a network of lights and groups.</summary>
    public abstract class ColorControlDeviceGroups : ColorControlDevice, IGroup, INetworkSetup
    {
        #region Tables and events

        /// <summary>Lights by short address.</summary>
        public ObservableConcurrentDictionary<ushort, DeviceData> Devices { get; protected set; } = new ObservableConcurrentDictionary<ushort, DeviceData>();
        /// <summary>Groups by id, including the broadcast group.</summary>
        public ObservableConcurrentDictionary<ushort, Group> Groups { get; protected set; } = new ObservableConcurrentDictionary<ushort, Group>();
        /// <summary>True while the network is open for joining.</summary>
        public bool AssociationPermit { get; protected set; }
        /// <summary>Raised when the network opens or closes.</summary>
        public event OnPermitJoinDelegate OnPermitJoin;
        /// <summary>Raised when a light reported new data.</summary>
        public event OnNewDataDelegate OnNewData;
        /// <summary>Raised when a light joined.</summary>
        public event OnDeviceAnnouncedDelegate OnDeviceAnnounced;
        /// <summary>Raised when a light left.</summary>
        public event OnDeviceLeaveDelegate OnDeviceLeave;

        /// <summary>Settings section and file prefix of the controller.</summary>
        protected abstract string Section { get; }

        #endregion

        #region Network and groups

        /// <summary>Opens (true) or closes (false) the network for joining.</summary>
        public abstract void PermitJoin(bool permit);
        /// <summary>Adds a light (or all lights) to a group.</summary>
        public abstract bool AddToGroup(uint address, ushort groupId, string groupName);
        /// <summary>Removes a light (or all lights) from a group.</summary>
        public abstract bool RemoveFromGroup(uint address, ushort groupId);
        /// <summary>Removes a light (or all lights) from every group.</summary>
        public abstract bool RemoveFromAllGroups(uint address);
        /// <summary>Reads the group name stored in a light into the group's ShortName.</summary>
        public abstract void ViewGroup(uint address, ushort groupId);
        /// <summary>Reads the group membership of a light.</summary>
        public abstract void GetGroups(ushort address);
        /// <summary>Removes a light from the network.</summary>
        public abstract void ReleaseDevice(ushort address);
        /// <summary>Removes all lights from the network.</summary>
        public abstract void ReleaseAllDevices();

        /// <summary>Adds a group to the table.</summary>
        public virtual bool CreateGroup(ushort groupId, string name) => Groups.TryAdd(groupId, new Group(groupId, name));

        /// <summary>Removes every light from the group and the group from the table.</summary>
        public virtual bool RemoveGroup(ushort groupId)
        {
            if (Groups.TryGetValue(groupId, out Group g))
                foreach (ushort a in g.Devices.ToList())
                    RemoveFromGroup(a, groupId);
            return Groups.TryRemove(groupId, out g);
        }

        #endregion

        #region Persistence

        /// <summary>Writes the light table to &lt;DataFolder&gt;/&lt;section&gt;.Devices.json.</summary>
        public virtual void SaveDevices() => Save("Devices", Devices.Values.ToList());

        /// <summary>Writes the group table to &lt;DataFolder&gt;/&lt;section&gt;.Groups.json.</summary>
        public virtual void SaveGroups() => Save("Groups", Groups.Values.ToList());

        string FileOf(string table) => Path.Combine(Settings.DataFolder, Section + "." + table + ".json");

        /// <summary>Writes one table file.</summary>
        protected void Save(string table, object content)
        {
            Directory.CreateDirectory(Settings.DataFolder);
            File.WriteAllText(FileOf(table), JsonConvert.SerializeObject(content, Formatting.Indented));
        }

        /// <summary>Reads one table file, or null when there is none.</summary>
        protected T Load<T>(string table) where T : class
            => File.Exists(FileOf(table)) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(FileOf(table))) : null;

        /// <summary>Reads the light and group tables back and adds the broadcast group.</summary>
        protected void LoadTables()
        {
            Devices.Clear();
            Groups.Clear();
            foreach (DeviceData d in Load<List<DeviceData>>("Devices") ?? new List<DeviceData>())
                Devices[d.Address] = d;
            foreach (Group g in Load<List<Group>>("Groups") ?? new List<Group>())
                Groups[g.ID] = g;
            Groups.TryAdd(Broadcast_Address, new Group(Broadcast_Address, "Broadcast"));
        }

        #endregion

        #region Helpers for the controllers

        /// <summary>The lights a command reaches.</summary>
        protected List<DeviceData> Targets(uint address, DestinationMode mode = DestinationMode.DEVICE)
        {
            if (address == Broadcast_Address || mode == DestinationMode.BROADCAST)
                return Devices.Values.ToList();
            if (mode == DestinationMode.GROUP)
                return Devices.Values.Where(d => d.Groups.Contains((ushort)address)).ToList();
            return Devices.TryGetValue((ushort)address, out DeviceData one) ? new List<DeviceData> { one } : new List<DeviceData>();
        }

        /// <summary>Makes a light a member of a group (creating the group) or takes it out, in both tables.</summary>
        protected void SetMember(DeviceData d, ushort groupId, bool member, string name = null)
        {
            if (!Groups.TryGetValue(groupId, out Group g) && member)
                Groups.TryAdd(groupId, g = new Group(groupId, name));
            d.Groups.Remove(groupId);
            d.GroupNames.Remove(groupId);
            g?.Devices.Remove(d.Address);
            if (member)
            {
                d.Groups.Add(groupId);
                g.Devices.Add(d.Address);
                if (name != null)
                    d.GroupNames[groupId] = Group.Limit(name);
            }
        }

        /// <summary>Makes the light (all lights for the broadcast address) a member of the group or takes it out; false when there is no such light.</summary>
        protected bool Member(uint address, ushort groupId, bool member, string name)
        {
            List<DeviceData> lights = Targets(address);
            lights.ForEach(d => SetMember(d, groupId, member, name));
            return lights.Count > 0;
        }

        /// <summary>Takes a light out of every group.</summary>
        protected void LeaveGroups(DeviceData d) => d.Groups.ToList().ForEach(g => SetMember(d, g, false));

        /// <summary>Sets AssociationPermit and raises OnPermitJoin.</summary>
        protected void SetPermit(bool permit)
        {
            AssociationPermit = permit;
            OnPermitJoin?.Invoke(permit);
        }

        /// <summary>Adds a light to the table and raises OnDeviceAnnounced.</summary>
        protected void Announce(DeviceData d)
        {
            Devices[d.Address] = d;
            OnDeviceAnnounced?.Invoke(d.Address, d, Devices.Count);
        }

        /// <summary>Takes a light out of the tables and raises OnDeviceLeave.</summary>
        protected void Leave(DeviceData d)
        {
            LeaveGroups(d);
            Devices.TryRemove(d.Address, out _);
            OnDeviceLeave?.Invoke(d.Address, d, Devices.Count);
        }

        /// <summary>Raises OnNewData for a light.</summary>
        protected void NewData(DeviceData d) => OnNewData?.Invoke(d.Address, d);

        #endregion
    }

    #endregion
}

namespace Ubisys
{
    /// <summary>ZCL cluster ids.</summary>
    public enum CLUSTER_ID : ushort
    {
        BASIC = 0x0000, IDENTIFY = 0x0003, SCENES = 0x0005, ONOFF = 0x0006, LEVEL_CONTROL = 0x0008, ColorControlServer = 0x0300
    }

    /// <summary>One ZCL attribute of a light with its last read value and status.</summary>
    public class ZB_Attribute
    {
        /// <summary>Cluster of the attribute.</summary>
        public CLUSTER_ID ClusterId { get; set; }
        /// <summary>Attribute id.</summary>
        public ushort Identifier { get; set; }
        /// <summary>Attribute name.</summary>
        public string Name { get; set; }
        /// <summary>Value as shown and edited, or the status when the read failed.</summary>
        public string DisplayValue => Status == 0 ? StringVal : string.Format("status 0x{0:X2}", Status);
        /// <summary>Value as text.</summary>
        public string StringVal => Convert.ToString(Value, CultureInfo.InvariantCulture);
        /// <summary>True when the light refuses writes.</summary>
        public bool ReadOnly { get; set; }
        /// <summary>ZCL status of the read (0 = success).</summary>
        public byte Status { get; set; }

        internal object Value;
    }
}
