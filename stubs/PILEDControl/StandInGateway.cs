// Stands in for the gateway hardware driven by the maker's lighting library PILEDControl: the part shared by
// LTUbisys (ubisys Zigbee USB stick) and LTLunatone (Lunatone DALI USB interface). There is no hardware here:
// the network lives in memory (lights with short address, number, name, type, groups, the group names and
// scenes each light stores, its level, colour and identify time) and every command changes that state.
// Settings read (Evvarix.Helpers.Settings, section UBISYS or LUNATONE):
//   JoinLights        lights that join when the network is opened: "address:name[:type],..." (address decimal
//                     or 0x-hex, type a ZigbeeDevice name, default LightBulb), e.g. "0x1A2B:Desk,0x1A2C:Door:Switch"
//   PermitJoinSeconds time after which an opened network closes again (default 180)
//   SerialNumber      serial number of the gateway
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evvarix.Helpers;

namespace PILEDControl
{
    /// <summary>In-memory gateway: the state of the network and its lights, changed by every command.</summary>
    public abstract class StandInGateway : ColorControlDeviceGroups, IColorControl, IScene, IIdentify
    {
        Timer _permitTimer;

        /// <summary>Creates the gateway of the given type.</summary>
        protected StandInGateway(DeviceType type)
        {
            DeviceInfo = new DeviceInfo { deviceType = type };
        }

        #region ColorControlDevice

        /// <summary>Prepares the gateway (a USB device: the address is not used).</summary>
        public override void Initialize(string ipAddress) => isInitialized = true;

        /// <summary>Reads the saved light and group tables back and connects.</summary>
        public override bool Connect()
        {
            LoadTables();
            return isConnected = true;
        }

        /// <summary>Disconnects; an open network stops counting down.</summary>
        public override void Disconnect()
        {
            _permitTimer?.Dispose();
            isConnected = false;
        }

        /// <summary>The stand-in gateway is always present.</summary>
        public override DeviceDiscoverResult Discover() => DeviceDiscoverResult.OK;

        /// <summary>Serial number of the gateway (setting SerialNumber).</summary>
        public string SerialNumber => Setting("SerialNumber");

        #endregion

        #region Network

        /// <summary>Opens the network: OnPermitJoin(true), the lights of setting JoinLights that are not in the network join
        /// (OnDeviceAnnounced), and after PermitJoinSeconds it closes (OnPermitJoin(false)). False closes it now.</summary>
        public override void PermitJoin(bool permit) => Open(permit, false);

        /// <summary>Opens or closes the network; reinitialize first releases every light so all are addressed anew.</summary>
        protected void Open(bool permit, bool reinitialize)
        {
            _permitTimer?.Dispose();
            _permitTimer = permit ? new Timer(_ => PermitJoin(false), null, Settings.GetInstance().Read<int>(Section, "PermitJoinSeconds", 180) * 1000, Timeout.Infinite) : null;
            if (permit && reinitialize)
                ReleaseAllDevices();
            SetPermit(permit);
            if (!permit)
                return;
            foreach (string[] f in Entries("JoinLights"))
            {
                ushort address = (ushort)Number(f[0]);
                if (Devices.ContainsKey(address))
                    continue;
                int nr = 1;
                while (Devices.Values.Any(d => d.Nr == nr))
                    nr++;
                Announce(new DeviceData
                {
                    Address = address,
                    Nr = nr,
                    Name = f.Length > 1 ? f[1].Trim() : "",
                    type = f.Length > 2 ? (ZigbeeDevice)Enum.Parse(typeof(ZigbeeDevice), f[2].Trim(), true) : ZigbeeDevice.LightBulb,
                    State = new DT8LampState { Level = 254 }    // a joining light is on at full level
                });
            }
        }

        /// <summary>Removes the light (all lights for the broadcast address) from the network.</summary>
        public override void ReleaseDevice(ushort address) => Targets(address).ForEach(Leave);

        /// <summary>Removes every light from the network.</summary>
        public override void ReleaseAllDevices() => Devices.Values.ToList().ForEach(Leave);

        /// <summary>Entries of a list setting: items split at ',' or ';', fields at ':'.</summary>
        protected IEnumerable<string[]> Entries(string key)
            => Setting(key).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(':'));

        /// <summary>A text setting of the gateway's section.</summary>
        protected string Setting(string key) => Settings.GetInstance().Read<string>(Section, key, "");

        /// <summary>A decimal or 0x-hex number.</summary>
        protected static ulong Number(string s)
        {
            s = s.Trim();
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt64(s.Substring(2), 16) : ulong.Parse(s, CultureInfo.InvariantCulture);
        }

        #endregion

        #region IGroup

        /// <summary>Adds the light (all lights for the broadcast address) to the group; the lights store the name.</summary>
        public override bool AddToGroup(uint address, ushort groupId, string groupName) => Member(address, groupId, true, groupName);

        /// <summary>Removes the light (all lights for the broadcast address) from the group.</summary>
        public override bool RemoveFromGroup(uint address, ushort groupId) => Member(address, groupId, false, null);

        /// <summary>Removes the light (all lights for the broadcast address) from every group.</summary>
        public override bool RemoveFromAllGroups(uint address)
        {
            List<DeviceData> lights = Targets(address);
            lights.ForEach(LeaveGroups);
            return lights.Count > 0;
        }

        /// <summary>Copies the group name stored in the light into the group's ShortName.</summary>
        public override void ViewGroup(uint address, ushort groupId)
        {
            foreach (DeviceData d in Targets(address))
                if (d.GroupNames.TryGetValue(groupId, out string name) && Groups.TryGetValue(groupId, out Group g))
                {
                    g.ShortName = name;
                    NewData(d);
                }
        }

        /// <summary>Brings the group table in line with the membership the light reports (OnNewData).</summary>
        public override void GetGroups(ushort address)
        {
            foreach (DeviceData d in Targets(address))
            {
                foreach (Group g in Groups.Values.Where(g => !d.Groups.Contains(g.ID)))
                    g.Devices.Remove(d.Address);
                foreach (ushort id in d.Groups.ToList())
                    SetMember(d, id, true, d.GroupNames.TryGetValue(id, out string name) ? name : null);
                NewData(d);
            }
        }

        #endregion

        #region IColorControl

        /// <summary>True: the next commands are applied without fade.</summary>
        public bool? IsFirstScene { get; set; }

        /// <summary>Applies a change to every target light and records the fade time.</summary>
        protected void Apply(uint address, DestinationMode mode, ushort fadeTime, Action<DeviceData> change)
        {
            foreach (DeviceData d in Targets(address, mode))
            {
                change(d);
                d.State.fadetime = IsFirstScene == true ? 0 : fadeTime;
            }
        }

        /// <summary>Sets the level (0..254).</summary>
        public void setBrightness(uint address, byte level, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => Apply(address, mode, fadeTime, d => d.State.Level = Math.Min(level, (byte)254));

        /// <summary>Sets the colour temperature in Kelvin.</summary>
        public void setCCT(uint address, float cct, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => setMired(address, 1e6f / Math.Max(cct, 1), fadeTime, mode, endpoint);

        /// <summary>Sets the colour temperature in mired.</summary>
        public void setMired(uint address, float mired, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => Apply(address, mode, fadeTime, d => SetMirek(d, mired));

        /// <summary>Sets the colour temperature of a light in mired.</summary>
        protected static void SetMirek(DeviceData d, float mired)
        {
            mired = Math.Max(mired, 1);
            d.State.state = ColorStatus.CCT;
            d.State.Mirek = (int)Math.Round(mired);
            d.State.CCT = (int)Math.Round(1e6 / mired);
        }

        /// <summary>Sets red, green and blue.</summary>
        public void setRGB(uint address, byte[] rgb, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => Apply(address, mode, fadeTime, d =>
            {
                d.State.state = ColorStatus.RGB;
                d.State.r = rgb[0];
                d.State.g = rgb[1];
                d.State.b = rgb[2];
            });

        /// <summary>Sets the CIE xy chromaticity.</summary>
        public void setXy(uint address, CIECoords xy, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => Apply(address, mode, fadeTime, d =>
            {
                d.State.state = ColorStatus.xy;
                d.State.x = (int)Math.Round(xy.x * 65535);
                d.State.y = (int)Math.Round(xy.y * 65535);
            });

        #endregion

        #region IScene

        static int Key(uint groupId, byte sceneId) => (int)(groupId << 8 | sceneId);

        /// <summary>The target lights' stored scenes change; a lamp keeps them over a restart, so the light table is written.</summary>
        void ChangeScenes(uint address, DestinationMode mode, Action<DeviceData> change)
        {
            lock (Devices)   // the app and the NeoLink box change scenes from their own threads
            {
                Targets(address, mode).ForEach(change);
                SaveDevices();
            }
        }

        /// <summary>Each target light stores its current output as the scene.</summary>
        public void StoreScene(uint address, uint groupId, byte sceneId, DestinationMode mode)
            => ChangeScenes(address, mode, d => d.Scenes[Key(groupId, sceneId)] = d.State);

        /// <summary>Each target light that holds the scene takes its output.</summary>
        public void RecallScene(uint address, uint groupId, byte sceneId, DestinationMode mode)
            => Targets(address, mode).ForEach(d =>
            {
                if (d.Scenes.TryGetValue(Key(groupId, sceneId), out DT8LampState s))
                    d.State = s;
            });

        /// <summary>Each target light forgets the scene.</summary>
        public void RemoveScene(uint address, uint groupId, byte sceneId, DestinationMode mode)
            => ChangeScenes(address, mode, d => d.Scenes.Remove(Key(groupId, sceneId)));

        /// <summary>Each target light forgets every scene of the group id.</summary>
        public void RemoveAllScenes(uint address, uint groupId, DestinationMode mode)
            => ChangeScenes(address, mode, d => d.Scenes.Keys.Where(k => k >> 8 == groupId).ToList().ForEach(k => d.Scenes.Remove(k)));

        /// <summary>Each target light stores the given output as the scene.</summary>
        public void AddScene(uint address, uint groupId, byte sceneId, DT8LampState state, DestinationMode mode)
        {
            if (state.state == ColorStatus.CCT && state.Mirek > 0)
                state.CCT = (int)Math.Round(1e6 / state.Mirek);
            ChangeScenes(address, mode, d => d.Scenes[Key(groupId, sceneId)] = state);
        }

        /// <summary>The scene as the first target light holding it stores it; state UnDef when none does.</summary>
        public DT8LampState ViewScene(uint address, uint groupId, byte sceneId, DestinationMode mode)
        {
            foreach (DeviceData d in Targets(address, mode))
                if (d.Scenes.TryGetValue(Key(groupId, sceneId), out DT8LampState s))
                {
                    s.address = d.Address;
                    return s;
                }
            return new DT8LampState { address = (int)address };
        }

        #endregion

        #region IIdentify

        /// <summary>The target lights identify for time seconds (0 stops).</summary>
        public void Identify(uint address, int time, DestinationMode mode)
            => Targets(address, mode).ForEach(d => d.IdentifyUntil = DateTime.Now.AddSeconds(time));

        #endregion
    }
}
