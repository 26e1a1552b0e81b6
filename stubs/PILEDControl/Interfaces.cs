// Stands in for the control interfaces of the maker's lighting library PILEDControl, implemented by the
// gateway stand-ins (LTUbisys, LTLunatone) and the NeoLink client.
using System.Collections.Concurrent;
using Evvarix.Helpers;

namespace PILEDControl
{
    /// <summary>Sets the output of a light, a group or all lights. Fade times are milliseconds.</summary>
    public interface IColorControl
    {
        /// <summary>True for the first scene of a sequence (sent without fade), false after each scene, null for plain calls.</summary>
        bool? IsFirstScene { get; set; }
        /// <summary>Sets the level.</summary>
        void setBrightness(uint address, byte level, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
        /// <summary>Sets the colour temperature in Kelvin.</summary>
        void setCCT(uint address, float cct, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
        /// <summary>Sets the colour temperature in mired.</summary>
        void setMired(uint address, float mired, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
        /// <summary>Sets red, green and blue.</summary>
        void setRGB(uint address, byte[] rgb, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
        /// <summary>Sets the CIE xy chromaticity.</summary>
        void setXy(uint address, CIECoords xy, ushort fadeTime, DestinationMode mode, byte endpoint = 255);
    }

    /// <summary>Scenes stored in the lights, keyed by group id and scene id.</summary>
    public interface IScene
    {
        /// <summary>Stores the lights' current output as a scene.</summary>
        void StoreScene(uint address, uint groupId, byte sceneId, DestinationMode mode);
        /// <summary>Recalls a stored scene.</summary>
        void RecallScene(uint address, uint groupId, byte sceneId, DestinationMode mode);
        /// <summary>Removes a stored scene.</summary>
        void RemoveScene(uint address, uint groupId, byte sceneId, DestinationMode mode);
        /// <summary>Removes every scene of the group id.</summary>
        void RemoveAllScenes(uint address, uint groupId, DestinationMode mode);
        /// <summary>Stores the given output as a scene.</summary>
        void AddScene(uint address, uint groupId, byte sceneId, DT8LampState state, DestinationMode mode);
        /// <summary>Reads a stored scene; state UnDef when it is not defined.</summary>
        DT8LampState ViewScene(uint address, uint groupId, byte sceneId, DestinationMode mode);
    }

    /// <summary>Light and group tables with group membership.</summary>
    public interface IGroup
    {
        /// <summary>Lights by short address.</summary>
        ObservableConcurrentDictionary<ushort, DeviceData> Devices { get; }
        /// <summary>Groups by id.</summary>
        ObservableConcurrentDictionary<ushort, Group> Groups { get; }
        /// <summary>Adds a light to a group.</summary>
        bool AddToGroup(uint address, ushort groupId, string groupName);
        /// <summary>Removes a light from a group.</summary>
        bool RemoveFromGroup(uint address, ushort groupId);
        /// <summary>Removes a light from every group.</summary>
        bool RemoveFromAllGroups(uint address);
        /// <summary>Reads the group name a light stores into the group's ShortName.</summary>
        void ViewGroup(uint address, ushort groupId);
    }

    /// <summary>Removing lights from the network.</summary>
    public interface INetworkSetup
    {
        /// <summary>Removes one light.</summary>
        void ReleaseDevice(ushort address);
        /// <summary>Removes all lights.</summary>
        void ReleaseAllDevices();
    }

    /// <summary>Makes lights blink.</summary>
    public interface IIdentify
    {
        /// <summary>Lets the target identify itself for time seconds (0 stops).</summary>
        void Identify(uint address, int time, DestinationMode mode);
    }
}
