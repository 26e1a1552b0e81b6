// Stands in for the maker's lighting library (PILEDControl): the light command kinds and one step of a
// scene, read from and written to the sequence file (schema: see SequencePlayer.cs).
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Evvarix.Helpers;

namespace PILEDControl
{
    #region PILEDMode
    /// <summary>
    /// The kind of light command. The callers use two vocabularies for the same five commands, so
    /// each pair below is one value: the menu/tooltip names (CCT, BRIGHTNESS, INSTCCT, RGB, EXPERT)
    /// and the command names (TemperatureQuick, BrightnessQuick, TemperatureDuvPlus, RGB,
    /// TemperatureData). The numbers are what AsyncTasks.json stores.
    /// </summary>
    public enum PILEDMode
    {
        /// <summary>Colour temperature sent as the light's native CCT command.</summary>
        CCT = 0,
        TemperatureQuick = CCT,
        /// <summary>Brightness only.</summary>
        BRIGHTNESS = 1,
        BrightnessQuick = BRIGHTNESS,
        /// <summary>Colour temperature with a distance from the Planckian locus, sent as xy.</summary>
        INSTCCT = 2,
        TemperatureDuvPlus = INSTCCT,
        /// <summary>Red, green and blue.</summary>
        RGB = 3,
        /// <summary>A chromaticity point, sent as CIE xy.</summary>
        EXPERT = 4,
        TemperatureData = EXPERT
    }
    #endregion

    /// <summary>
    /// One step of a scene: what to send (mode and value, then brightness) with which fade time to
    /// which groups. Its public properties are what the scene editor's property grid shows.
    /// </summary>
    public class SceneSettings
    {
        #region private variables
        private int _cct;
        #endregion

        #region public properties
        /// <summary>The scene this setting belongs to.</summary>
        [Browsable(false)]
        public Scene Parent { get; set; }

        /// <summary>What is sent: native CCT, xy, RGB or brightness only.</summary>
        public PILEDMode pimode { get; set; }

        /// <summary>Chromaticity sent in the xy modes (EXPERT, INSTCCT).</summary>
        public CIECoords cie { get; set; }

        /// <summary>Level 0..255 sent after the colour; below 0 the brightness is left as it is.</summary>
        public int brightness { get; set; }

        /// <summary>
        /// Colour temperature in Kelvin sent in CCT mode; 0 or less leaves it as it is. Setting a
        /// positive value moves <see cref="cie"/> onto the matching point of the Planckian locus.
        /// </summary>
        public int CCT
        {
            get { return _cct; }
            set
            {
                _cct = value;
                if (value > 0)
                    cie = Photometric.CCT2xy(value);
            }
        }

        /// <summary>Colour sent in RGB mode.</summary>
        public RGB rgb { get; set; }

        /// <summary>Fade time of every command of this setting, in milliseconds.</summary>
        public ushort FadeTime { get; set; }

        /// <summary>Group ids the setting is sent to; when empty the scene's groups are used.</summary>
        public IList<int> Groups { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Reads a setting from its &lt;Setting&gt; element, or makes a new one (4000 K, full
        /// brightness) when <paramref name="data"/> is null.
        /// </summary>
        public SceneSettings(XElement data, Scene parent)
        {
            Parent = parent;
            pimode = SceneFiles.Get(data, "Mode", PILEDMode.CCT);
            brightness = SceneFiles.Get(data, "Brightness", 255);
            CCT = SceneFiles.Get(data, "CCT", 4000);
            if (data?.Attribute("x") != null || data?.Attribute("y") != null)
                cie = new CIECoords(SceneFiles.Get(data, "x", 0d), SceneFiles.Get(data, "y", 0d));
            else if (cie == null)
                cie = Photometric.CCT2xy(4000);
            List<int> c = SceneFiles.Ints(data, "RGB", "255,255,255");
            if (c.Count != 3 || c.Any(v => v < 0 || v > 255))
                throw SceneFiles.Error(data, "RGB", "three values 0..255 expected");
            rgb = new RGB((byte)c[0], (byte)c[1], (byte)c[2]);
            FadeTime = SceneFiles.Get(data, "FadeTime", (ushort)0);
            Groups = SceneFiles.Ints(data, "Groups", "");
        }

        /// <summary>Copies a setting; the copy keeps the original's parent until it is given another.</summary>
        public SceneSettings(SceneSettings other)
        {
            Parent = other.Parent;
            pimode = other.pimode;
            brightness = other.brightness;
            _cct = other.CCT;
            cie = new CIECoords(other.cie.x, other.cie.y);
            rgb = new RGB(other.rgb.r, other.rgb.g, other.rgb.b);
            FadeTime = other.FadeTime;
            Groups = new List<int>(other.Groups);
        }
        #endregion

        #region internal functions
        /// <summary>The &lt;Setting&gt; element of this setting.</summary>
        internal XElement ToXml()
        {
            return new XElement("Setting",
                new XAttribute("Mode", pimode), new XAttribute("Brightness", brightness), new XAttribute("CCT", CCT),
                new XAttribute("x", cie.x), new XAttribute("y", cie.y),
                new XAttribute("RGB", SceneFiles.Join(new int[] { rgb.r, rgb.g, rgb.b })),
                new XAttribute("FadeTime", FadeTime), new XAttribute("Groups", SceneFiles.Join(Groups)));
        }

        /// <summary>
        /// Sends the setting to each group through <paramref name="ccd"/>: the colour of its mode,
        /// then the brightness. The device's broadcast address goes out in broadcast mode.
        /// </summary>
        internal void Send(IColorControl ccd, IEnumerable<int> groups)
        {
            foreach (int id in groups)
            {
                uint a = (uint)id;
                DestinationMode m = (ccd as ColorControlDevice)?.Broadcast_Address == id ? DestinationMode.DEST_BROADCAST : DestinationMode.DEST_GROUP;
                switch (pimode)
                {
                    case PILEDMode.CCT:
                        if (CCT > 0)
                            ccd.setCCT(a, CCT, FadeTime, m);
                        break;
                    case PILEDMode.INSTCCT:
                    case PILEDMode.EXPERT:
                        ccd.setXy(a, cie, FadeTime, m);
                        break;
                    case PILEDMode.RGB:
                        ccd.setRGB(a, new byte[] { rgb.r, rgb.g, rgb.b }, FadeTime, m);
                        break;
                }
                if (brightness >= 0)
                    ccd.setBrightness(a, (byte)System.Math.Min(brightness, 255), FadeTime, m);
            }
        }
        #endregion
    }
}
