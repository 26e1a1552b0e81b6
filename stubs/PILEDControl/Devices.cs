// Compile-verified skeleton of the missing PILEDControl (+ Ubisys) namespace, inferred ONLY from the
// callers in the project . It compiles against every caller (probe: a scratch copy). Bodies throw.
// Member types marked 'inferred' are the narrowest/widest that the call sites allow; see
// shared/notes/piledcontrol.md for the reasoning, alternatives and uncertainties.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using Evvarix.Helpers;

namespace PILEDControl
{
    // ---------------------------------------------------------------- enums
    // Values used by callers: XBee, XComfort (discovery), Stick, Box, Mouse (menu text), UBISYS, LUNATONE, NEOLINK.
    // NEOLINK_UDP is a HYPOTHESIS: settings section "NEOLINK_UDP" + InitCCD reading section <DeviceType name>.
    // Stick/Box/Mouse may be numeric aliases of UBISYS/NEOLINK/LUNATONE (see report).
    public enum DeviceType { Unknown, XBee, XComfort, Stick, Box, Mouse, UBISYS, LUNATONE, NEOLINK, NEOLINK_UDP }

    public enum DeviceDiscoverResult { OK, NotFound, Error }

    // 15 member names are used; numeric values/aliasing unknown. Suggested families:
    //   device : DEVICE, Device, ShortAdress, Uint16, Uint8      group : GROUP, Group, DEST_GROUP, GroupAdress, Normal(?), Persistent(?)
    //   broadcast : BROADCAST, Broadcast, DEST_BROADCAST          other : DEST_SIMPLE
    public enum DestinationMode
    {
        DEST_SIMPLE, DEST_GROUP, DEST_BROADCAST,
        DEVICE, GROUP, BROADCAST,
        Device, Group, Broadcast,
        ShortAdress, GroupAdress,
        Uint8, Uint16,
        Normal, Persistent
    }

    public enum PILEDMode { CCT, BRIGHTNESS, INSTCCT, RGB, EXPERT, BrightnessQuick, TemperatureQuick, TemperatureData, TemperatureDuvPlus }

    public enum ZigbeeDevice { Unknown, LightBulb, Switch, Motion, Light }

    public enum ColorStatus { UnDef, CCT, xy, RGB, RecallRGB }

    public enum COLOR_LOOP_ACTION { DEACTIVATE_COLOR_LOOP, ACTIVATE_COLOR_LOOP }
    public enum COLOR_LOOP_DIRECTION { FORWARD }
    public enum COLOR_STEPMODE { TRANSITION_MODE_DOWN }

    // ---------------------------------------------------------------- delegates
    public delegate void OnPermitJoinDelegate(bool AssociationPermit);
    public delegate void OnNewDataDelegate(ushort wAddress, DeviceData data);
    public delegate void OnDeviceAnnouncedDelegate(ushort wAddress, DeviceData data, int cnt);
    public delegate void OnDeviceLeaveDelegate(ushort wAddress, DeviceData data, int cnt);

    // ---------------------------------------------------------------- interfaces
    public interface IColorControl
    {
        bool? IsFirstScene { get; set; }
        void setBrightness(uint address, byte level, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
        void setCCT(uint address, float cct, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
        void setMired(uint address, float mired, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
        void setRGB(uint address, byte[] rgb, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
        void setXy(uint address, CIECoords xy, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
    }

    public interface IScene
    {
        void StoreScene(uint address, uint groupId, byte sceneId, DestinationMode mode);
        void RecallScene(uint address, uint groupId, byte sceneId, DestinationMode mode);
        void RemoveScene(uint address, uint groupId, byte sceneId, DestinationMode mode);
        void RemoveAllScenes(uint address, uint groupId, DestinationMode mode);
        void AddScene(uint address, uint groupId, byte sceneId, DT8LampState state, DestinationMode mode);
        DT8LampState ViewScene(uint address, uint groupId, byte sceneId, DestinationMode mode);
    }

    public interface IGroup
    {
        ObservableConcurrentDictionary<ushort, DeviceData> Devices { get; }
        ObservableConcurrentDictionary<ushort, Group> Groups { get; }
        bool AddToGroup(uint address, ushort groupId, string groupName);
        bool RemoveFromGroup(uint address, ushort groupId);
        bool RemoveFromAllGroups(uint address);
        void ViewGroup(uint address, ushort groupId);
    }

    public interface INetworkSetup
    {
        void ReleaseDevice(ushort address);
        void ReleaseAllDevices();
    }

    public interface IIdentify
    {
        void Identify(uint address, int time, DestinationMode mode);
    }

    // ---------------------------------------------------------------- device model
    public class DeviceInfo
    {
        public DeviceType deviceType;
        public IPAddress ipAddress;
    }

    public abstract class ColorControlDevice
    {
        public DeviceInfo DeviceInfo { get; protected set; }
        public bool isConnected { get; protected set; }
        public bool isInitialized { get; protected set; }
        public virtual ushort Broadcast_Address { get { throw null; } }
        public abstract void Initialize(string ipAddress);
        public abstract bool Connect();
        public abstract void Disconnect();
        public abstract DeviceDiscoverResult Discover();
    }

    public static class ColorControlDevicesCollection
    {
        public static ColorControlDevice getColorControlDevice(DeviceType type, string comPort = "", string ipAddress = "") { throw null; }
    }

    public abstract class ColorControlDeviceGroups : ColorControlDevice, IGroup, INetworkSetup
    {
        public ObservableConcurrentDictionary<ushort, DeviceData> Devices { get; protected set; }
        public ObservableConcurrentDictionary<ushort, Group> Groups { get; protected set; }
        public bool AssociationPermit { get; protected set; }
        public event OnPermitJoinDelegate OnPermitJoin;
        public event OnNewDataDelegate OnNewData;
        public event OnDeviceAnnouncedDelegate OnDeviceAnnounced;
        public event OnDeviceLeaveDelegate OnDeviceLeave;
        public virtual void PermitJoin(bool permit) { throw null; }
        public virtual bool CreateGroup(ushort groupId, string name) { throw null; }
        public virtual bool RemoveGroup(ushort groupId) { throw null; }
        public virtual bool AddToGroup(uint address, ushort groupId, string groupName) { throw null; }
        public virtual bool RemoveFromGroup(uint address, ushort groupId) { throw null; }
        public virtual bool RemoveFromAllGroups(uint address) { throw null; }
        public virtual void ViewGroup(uint address, ushort groupId) { throw null; }
        public virtual void GetGroups(ushort address) { throw null; }
        public virtual void ReleaseDevice(ushort address) { throw null; }
        public virtual void ReleaseAllDevices() { throw null; }
        public virtual void SaveDevices() { throw null; }
        public virtual void SaveGroups() { throw null; }
    }

    public struct GroupIDScenes
    {
        public int inputid;
        public int grpid;
        public int sceneid;
    }

    public class LTUbisys : ColorControlDeviceGroups, IColorControl, IScene, IIdentify
    {
        public override void Initialize(string ipAddress) { throw null; }
        public override bool Connect() { throw null; }
        public override void Disconnect() { throw null; }
        public override DeviceDiscoverResult Discover() { throw null; }
        public bool? IsFirstScene { get; set; }
        public void setBrightness(uint address, byte level, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setCCT(uint address, float cct, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setMired(uint address, float mired, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setRGB(uint address, byte[] rgb, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setXy(uint address, CIECoords xy, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void StoreScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void RecallScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void RemoveScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void RemoveAllScenes(uint address, uint groupId, DestinationMode mode) { throw null; }
        public void AddScene(uint address, uint groupId, byte sceneId, DT8LampState state, DestinationMode mode) { throw null; }
        public DT8LampState ViewScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void Identify(uint address, int time, DestinationMode mode) { throw null; }

        public ushort PANID { get { throw null; } }
        public ulong ExtendedPANID { get { throw null; } }
        public ushort USBStickShortAddress { get { throw null; } }
        public string SerialNumber { get { throw null; } }
        public bool ResetStick() { throw null; }
        public void ScanAllNeighbours() { throw null; }
        public void ReadAttributes(ushort address) { throw null; }
        public void ReadAttributes(ushort address, Ubisys.CLUSTER_ID cluster, List<int> attributeIds) { throw null; }
        public void WriteAttribute(ushort address, Ubisys.ZB_Attribute attr, string value, byte endpoint = 255) { throw null; }
        public event OnZCLErrorDelegate OnZCLError;
        public void C4SetInputActionScenes(uint address, GroupIDScenes[] table) { throw null; }
        public void SetColorLoop(uint address, COLOR_LOOP_ACTION action, COLOR_LOOP_DIRECTION direction, ushort time, ushort startHue, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void StepCCT(uint address, COLOR_STEPMODE stepMode, ushort colorTempMinMireds, ushort colorTempMaxMireds, ushort stepSize, ushort transitionTime, DestinationMode mode, byte endpoint = 255) { throw null; }
    }

    public delegate void OnZCLErrorDelegate(ushort ClusterID, ushort SourceAddress, byte Cmd, byte Status, string Msg);

    public class LTLunatone : ColorControlDeviceGroups, IColorControl, IScene, IIdentify
    {
        public override void Initialize(string ipAddress) { throw null; }
        public override bool Connect() { throw null; }
        public override void Disconnect() { throw null; }
        public override DeviceDiscoverResult Discover() { throw null; }
        public bool? IsFirstScene { get; set; }
        public void setBrightness(uint address, byte level, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setCCT(uint address, float cct, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setMired(uint address, float mired, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setRGB(uint address, byte[] rgb, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setXy(uint address, CIECoords xy, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void StoreScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void RecallScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void RemoveScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void RemoveAllScenes(uint address, uint groupId, DestinationMode mode) { throw null; }
        public void AddScene(uint address, uint groupId, byte sceneId, DT8LampState state, DestinationMode mode) { throw null; }
        public DT8LampState ViewScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void Identify(uint address, int time, DestinationMode mode) { throw null; }
        public string SerialNumber { get { throw null; } }
        public void PermitJoin(bool permit, bool reinitialize) { throw null; }
        public void GetNetworkState(int address) { throw null; }
        public void setFadingTime(ushort fadeTimeMs, uint mode, uint address) { throw null; }
    }

    public class NeoLink : ColorControlDeviceGroups, IColorControl, IScene, IIdentify
    {
        public override void Initialize(string ipAddress) { throw null; }
        public override bool Connect() { throw null; }
        public override void Disconnect() { throw null; }
        public override DeviceDiscoverResult Discover() { throw null; }
        public bool? IsFirstScene { get; set; }
        public void setBrightness(uint address, byte level, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setCCT(uint address, float cct, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setMired(uint address, float mired, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setRGB(uint address, byte[] rgb, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void setXy(uint address, CIECoords xy, ushort fadeTime, DestinationMode mode, byte endpoint = 255) { throw null; }
        public void StoreScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void RecallScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void RemoveScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void RemoveAllScenes(uint address, uint groupId, DestinationMode mode) { throw null; }
        public void AddScene(uint address, uint groupId, byte sceneId, DT8LampState state, DestinationMode mode) { throw null; }
        public DT8LampState ViewScene(uint address, uint groupId, byte sceneId, DestinationMode mode) { throw null; }
        public void Identify(uint address, int time, DestinationMode mode) { throw null; }
        public void GetNetworkState() { throw null; }
        public void CallScene(int sceneId, bool flag) { throw null; }
    }

    public class DeviceData
    {
        public ushort Address { get; set; }
        public int Nr { get; set; }
        public string Name { get; set; }
        public string Info { get { throw null; } }
        public ZigbeeDevice type { get; set; }
        public List<ushort> Groups { get; set; }
        public float[] coords { get; set; }
        public string[] identifier { get; set; }
        public ReadOnlyDictionary<Ubisys.CLUSTER_ID, Dictionary<int, Ubisys.ZB_Attribute>> Attributes { get; set; }
    }

    public class Group
    {
        public Group(ushort id, string name) { throw null; }
        public ushort ID { get; set; }
        public string Name { get; set; }
        public string ShortName { get { throw null; } }
        public List<ushort> Devices { get; set; }
    }

    public struct DT8LampState
    {
        public ColorStatus state;
        public int address;
        public int Level;
        public int Mirek;
        public int CCT;
        public int x;
        public int y;
        public int r;
        public int g;
        public int b;
        public int fadetime;
    }

    // ---------------------------------------------------------------- scenes / sequences
}

namespace Ubisys
{
    public enum CLUSTER_ID : ushort { BASIC = 0x0000, ColorControlServer = 0x0300 }

    public class ZB_Attribute
    {
        public CLUSTER_ID ClusterId { get; set; }
        public ushort Identifier { get; set; }
        public string Name { get; set; }
        public string DisplayValue { get { throw null; } }
        public string StringVal { get { throw null; } }
        public bool ReadOnly { get; set; }
        public byte Status { get; set; }
    }
}
