// Stands in for the NeoLink client of the maker's lighting library PILEDControl (class NeoLink): a real UDP client
// of a NeoLink box. It sends the frames of NeoLinkFrames.cs to <box address>:<port> and listens on the same port,
// where the box answers. The box reports lights only by number, so a light's number (1..200) is also its key
// (Address) in Devices; groups are 1..16; the broadcast address is 0.
// Settings read: NEOLINK_UDP/IPAddress (box address when Initialize is given none), NeoLinkBox/UdpPort (port, 1025).
// Files (app data folder): NEOLINK.Devices.json, NEOLINK.Groups.json (SaveDevices/SaveGroups, read by Connect).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Evvarix.Helpers;

namespace PILEDControl
{
    /// <summary>Client of a NeoLink box over UDP.</summary>
    public class NeoLink : ColorControlDeviceGroups, IColorControl, IScene, IIdentify
    {
        const int ReplyTimeoutMs = 1500;
        readonly object _sync = new object();
        readonly BlockingCollection<NeoLinkData> _replies = new BlockingCollection<NeoLinkData>();
        readonly Dictionary<(uint, uint, byte), DT8LampState> _scenes = new Dictionary<(uint, uint, byte), DT8LampState>();
        UdpClient _udp;
        int _port;

        /// <summary>Creates the client.</summary>
        public NeoLink()
        {
            DeviceInfo = new DeviceInfo { deviceType = DeviceType.NEOLINK };
        }

        /// <inheritdoc/>
        protected override string Section => "NEOLINK";

        /// <summary>Address byte 0 of the protocol: all lights.</summary>
        public override ushort Broadcast_Address => 0;

        #region ColorControlDevice

        /// <summary>Takes the box address (or NEOLINK_UDP/IPAddress when none is given) and the port NeoLinkBox/UdpPort.</summary>
        public override void Initialize(string ipAddress)
        {
            Settings s = Settings.GetInstance();
            if (!IPAddress.TryParse(ipAddress ?? "", out IPAddress ip) || ip.Equals(IPAddress.None) || ip.Equals(IPAddress.Any))
                ip = s.Read("NEOLINK_UDP", "IPAddress", IPAddress.None);
            DeviceInfo.ipAddress = ip;
            _port = s.Read<int>("NeoLinkBox", "UdpPort", 1025);
            isInitialized = !DeviceInfo.ipAddress.Equals(IPAddress.None);
        }

        /// <summary>Reads the saved tables back and asks the box for its state; connected when the box's gateway is.</summary>
        public override bool Connect()
        {
            LoadTables();
            NeoLinkData status = Status();
            return isConnected = status != null && status.data[0] == 0;
        }

        /// <summary>Closes the socket.</summary>
        public override void Disconnect()
        {
            UdpClient udp = _udp;
            _udp = null;
            udp?.Close();
            isConnected = false;
        }

        /// <summary>OK when the box answers a status request.</summary>
        public override DeviceDiscoverResult Discover() => Status() != null ? DeviceDiscoverResult.OK : DeviceDiscoverResult.NotFound;

        #endregion

        #region Transport

        NeoLinkData Status() => Request(NeoLinkMode.NeoLinkMode_Network_Status, 0, 0);

        static NeoLinkData Frame(NeoLinkMode mode, byte address, byte[] payload)
        {
            NeoLinkData f = new NeoLinkData(new byte[] { (byte)mode, address });
            payload.CopyTo(f.data, 0);
            return f;
        }

        void Send(NeoLinkData f)
        {
            if (_udp == null)
            {
                UdpClient udp = _udp = new UdpClient(_port);
                new Thread(() => Receive(udp)) { IsBackground = true }.Start();
            }
            f.ToByteArray();
            _udp.Send(f.byArrBuffer, f.byArrBuffer.Length, new IPEndPoint(DeviceInfo.ipAddress, _port));
        }

        /// <summary>Sends a frame that the box does not answer.</summary>
        void Post(NeoLinkMode mode, byte address, params byte[] payload)
        {
            lock (_sync)
                Send(Frame(mode, address, payload));
        }

        /// <summary>Sends a frame and waits for the box's answer (same mode and address); null when none comes.</summary>
        NeoLinkData Request(NeoLinkMode mode, byte address, params byte[] payload)
        {
            lock (_sync)
            {
                while (_replies.TryTake(out _)) { }
                Send(Frame(mode, address, payload));
                DateTime end = DateTime.Now.AddMilliseconds(ReplyTimeoutMs);
                while (_replies.TryTake(out NeoLinkData r, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                    if (r.byMode == (byte)mode && r.byAddress == address)
                        return r;
                return null;
            }
        }

        void Receive(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint from = null;
                NeoLinkData f;
                try
                {
                    f = new NeoLinkData(udp.Receive(ref from));
                }
                catch (SocketException) when (udp == _udp)
                {
                    continue;   // e.g. an ICMP "port unreachable" reported on the socket
                }
                catch (Exception)
                {
                    return;     // closed by Disconnect
                }
                if (!f.isOK)
                    continue;
                // commissioning ack: [0]=2, [1]=1 open / 2 closed (also sent unasked when the box's network closes)
                bool open = f.data[1] == 1;
                if (f.byMode == (byte)NeoLinkMode.NeoLinkMode_Network && f.data[0] == 2 && AssociationPermit != open)
                {
                    try
                    {
                        SetPermit(open);
                        // lights that joined show once the box's table is read again (off this thread: Request waits on it)
                        if (!open)
                            System.Threading.Tasks.Task.Run(() => GetNetworkState());
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance().Error(e.Message);
                    }
                }
                _replies.Add(f);
            }
        }

        /// <summary>Address byte of a target: 0 broadcast, 201..216 group, else the light number.</summary>
        byte To(uint address, DestinationMode mode = DestinationMode.DEVICE)
            => address == Broadcast_Address || mode == DestinationMode.BROADCAST ? (byte)0 : mode == DestinationMode.GROUP ? (byte)(200 + address) : (byte)address;

        static byte[] U16(double value) => BitConverter.GetBytes((ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(value))));

        static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>Name in an answer: [2] length, [3..] ASCII (at most 22).</summary>
        static string Text(NeoLinkData f) => Encoding.ASCII.GetString(f.data, 3, Math.Min((int)f.data[2], 22));

        #endregion

        #region Network

        /// <summary>Asks the box for its lights (by number, with name and groups) and groups; lights the box no longer has leave.</summary>
        public void GetNetworkState()
        {
            NeoLinkData status = Status();
            if (status == null)
                return;
            isConnected = status.data[0] == 0;
            List<ushort> found = new List<ushort>();
            for (int nr = 1; nr <= 200 && found.Count < status.data[1]; nr++)
            {
                NeoLinkData r = Request(NeoLinkMode.NeoLinkMode_Network_Status, (byte)nr, 32);
                if (r == null)
                    continue;
                ushort address = (ushort)nr;
                bool known = Devices.TryGetValue(address, out DeviceData d);
                d = d ?? new DeviceData { Address = address, Nr = nr, type = ZigbeeDevice.LightBulb };
                d.Name = Text(r);
                found.Add(address);
                if (known)
                    NewData(d);
                else
                    Announce(d);
                GetGroups(address);
            }
            Devices.Values.Where(d => !found.Contains(d.Address)).ToList().ForEach(Leave);
        }

        /// <summary>Opens (true) or closes the box's network; AssociationPermit and OnPermitJoin follow the box's answers.</summary>
        public override void PermitJoin(bool permit) => Request(NeoLinkMode.NeoLinkMode_Network, 0, 2, (byte)(permit ? 0 : 2));

        /// <summary>Asks the box to release a light (the frame carries the address given); the box knows lights by short
        /// address, which it never reports, so its table is read again to show what it still holds.</summary>
        public override void ReleaseDevice(ushort address)
        {
            NeoLinkData r = Request(NeoLinkMode.NeoLinkMode_Network, 0, Join(new byte[] { 3, 0, 0, 0, 0 }, BitConverter.GetBytes(address)));
            if (r != null && r.data[1] == 0)
                GetNetworkState();
        }

        /// <summary>Resets the box's network; the lights leave when the box reports none left.</summary>
        public override void ReleaseAllDevices()
        {
            NeoLinkData r = Request(NeoLinkMode.NeoLinkMode_Network, 0, 1);
            if (r != null && r.data[1] == 0)
                Devices.Values.ToList().ForEach(Leave);
        }

        /// <summary>Calls a scene of the box: ids 1 and 2 are its daytime cycle, others sequences; flag true starts, false stops.</summary>
        public void CallScene(int sceneId, bool flag) => Post(NeoLinkMode.NeoLinkMode_Scene_Call, 0, (byte)sceneId, (byte)(flag ? DateTime.Now.Hour : 24));

        #endregion

        #region IGroup

        /// <summary>Adds a light to a group through the box.</summary>
        public override bool AddToGroup(uint address, ushort groupId, string groupName)
        {
            byte[] name = Encoding.ASCII.GetBytes(groupName ?? "").Take(22).ToArray();
            return GroupConfig(address, groupId, Join(new byte[] { (byte)groupId, 0, (byte)name.Length }, name), true, groupName);
        }

        /// <summary>Removes a light from a group through the box.</summary>
        public override bool RemoveFromGroup(uint address, ushort groupId) => GroupConfig(address, groupId, new byte[] { (byte)groupId, 1 }, false, null);

        bool GroupConfig(uint address, ushort groupId, byte[] payload, bool member, string name)
        {
            NeoLinkData r = Request(NeoLinkMode.NeoLinkMode_Group_Config, To(address), payload);
            bool ok = r != null && r.data[2] == 0;
            if (ok)
                Member(address, groupId, member, name);
            return ok;
        }

        /// <summary>Removes a light from every group through the box.</summary>
        public override bool RemoveFromAllGroups(uint address)
        {
            NeoLinkData r = Request(NeoLinkMode.NeoLinkMode_Group_Config, To(address), 0, 2);
            bool ok = r != null && r.data[2] == 0;
            if (ok)
                Targets(address).ForEach(LeaveGroups);
            return ok;
        }

        /// <summary>Reads the group name the light stores into the group's ShortName (and Name when it has none).</summary>
        public override void ViewGroup(uint address, ushort groupId)
        {
            NeoLinkData r = Request(NeoLinkMode.NeoLinkMode_Group_ViewName, To(address), (byte)groupId);
            if (r == null)
                return;
            if (!Groups.TryGetValue(groupId, out Group g))
                Groups.TryAdd(groupId, g = new Group(groupId, ""));
            g.ShortName = Text(r);
            if (g.Name.Length == 0)
                g.Name = g.ShortName;
        }

        /// <summary>Reads the group membership of a light from the box.</summary>
        public override void GetGroups(ushort address)
        {
            NeoLinkData r = Request(NeoLinkMode.NeoLinkMode_Group_Refresh, To(address));
            if (r == null || !Devices.TryGetValue(address, out DeviceData d))
                return;
            List<ushort> ids = r.data.Skip(1).Take(r.data[0]).Select(b => (ushort)b).ToList();
            d.Groups.Except(ids).ToList().ForEach(g => SetMember(d, g, false));
            foreach (ushort g in ids)
            {
                SetMember(d, g, true);
                if (Groups[g].Name.Length == 0)
                    ViewGroup(address, g);
            }
            NewData(d);
        }

        #endregion

        #region IColorControl

        /// <summary>Kept for the callers; the protocol has no such flag.</summary>
        public bool? IsFirstScene { get; set; }

        /// <summary>Sends a brightness frame.</summary>
        public void setBrightness(uint address, byte level, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => Post(NeoLinkMode.NeoLinkMode_Brightness, To(address, mode), Join(new[] { level }, U16(fadeTime / 100)));

        /// <summary>Sends a CCT frame (the frame carries mired).</summary>
        public void setCCT(uint address, float cct, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => setMired(address, 1e6f / Math.Max(cct, 1), fadeTime, mode, endpoint);

        /// <summary>Sends a CCT frame with the value in mired.</summary>
        public void setMired(uint address, float mired, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => Post(NeoLinkMode.NeoLinkMode_CCT, To(address, mode), Join(U16(mired), U16(fadeTime / 100)));

        /// <summary>Sends an RGB frame.</summary>
        public void setRGB(uint address, byte[] rgb, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => Post(NeoLinkMode.NeoLinkMode_RGB, To(address, mode), Join(rgb.Take(3).ToArray(), U16(fadeTime / 100)));

        /// <summary>Sends an XY frame.</summary>
        public void setXy(uint address, CIECoords xy, ushort fadeTime, DestinationMode mode, byte endpoint = 255)
            => Post(NeoLinkMode.NeoLinkMode_XY, To(address, mode), Join(U16(xy.x * 65535), U16(xy.y * 65535), U16(fadeTime / 100)));

        #endregion

        #region IScene

        void SceneConfig(uint address, byte sceneId, byte cmd, DestinationMode mode) => Post(NeoLinkMode.NeoLinkMode_Scene_Config, To(address, mode), sceneId, cmd);

        /// <summary>The target lights store their output as the scene.</summary>
        public void StoreScene(uint address, uint groupId, byte sceneId, DestinationMode mode) => SceneConfig(address, sceneId, 0, mode);

        /// <summary>The target lights recall the scene.</summary>
        public void RecallScene(uint address, uint groupId, byte sceneId, DestinationMode mode) => SceneConfig(address, sceneId, 3, mode);

        /// <summary>The target lights forget the scene.</summary>
        public void RemoveScene(uint address, uint groupId, byte sceneId, DestinationMode mode)
        {
            _scenes.Remove((address, groupId, sceneId));
            SceneConfig(address, sceneId, 1, mode);
        }

        /// <summary>The target lights forget every scene.</summary>
        public void RemoveAllScenes(uint address, uint groupId, DestinationMode mode)
        {
            _scenes.Keys.Where(k => k.Item1 == address && k.Item2 == groupId).ToList().ForEach(k => _scenes.Remove(k));
            SceneConfig(address, 0, 2, mode);
        }

        /// <summary>The protocol cannot write a scene: the state is sent to the targets, which then store it; the client keeps a copy for ViewScene.</summary>
        public void AddScene(uint address, uint groupId, byte sceneId, DT8LampState state, DestinationMode mode)
        {
            ushort fade = (ushort)state.fadetime;
            setBrightness(address, (byte)state.Level, fade, mode);
            if (state.state == ColorStatus.CCT)
                setMired(address, state.Mirek, fade, mode);
            else if (state.state == ColorStatus.xy)
                setXy(address, new CIECoords(state.x / 65535.0, state.y / 65535.0), fade, mode);
            else if (state.state != ColorStatus.UnDef)
                setRGB(address, new[] { (byte)state.r, (byte)state.g, (byte)state.b }, fade, mode);
            StoreScene(address, groupId, sceneId, mode);
            _scenes[(address, groupId, sceneId)] = state;
        }

        /// <summary>The scene as this client added it; state UnDef otherwise (the protocol cannot read scenes).</summary>
        public DT8LampState ViewScene(uint address, uint groupId, byte sceneId, DestinationMode mode)
            => _scenes.TryGetValue((address, groupId, sceneId), out DT8LampState s) ? s : new DT8LampState { address = (int)address };

        #endregion

        #region IIdentify

        /// <summary>Sends an identify frame (seconds, 0 stops, at most 255).</summary>
        public void Identify(uint address, int time, DestinationMode mode)
            => Post(NeoLinkMode.NeoLinkMode_Identify, To(address, mode), (byte)Math.Min(Math.Max(time, 0), 255));

        #endregion
    }
}
