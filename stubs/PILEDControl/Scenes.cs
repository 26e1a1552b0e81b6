// Stands in for the maker's lighting library (PILEDControl): user-defined light scenes of the sequence
// file (schema: see SequencePlayer.cs) and the lists that hold them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PILEDControl
{
    /// <summary>Handler of the scene events of the <see cref="SequencePlayer"/>.</summary>
    public delegate void SceneDelegate(Scene s);

    /// <summary>What scenes and sequences share: number, name and picture.</summary>
    public abstract class SceneItem
    {
        #region public properties
        /// <summary>Number; scenes are called and sequences started by it.</summary>
        public int ID { get; set; }

        /// <summary>Name shown in menus and the log; a scanned code calls the scene of that name.</summary>
        public string Name { get; set; }

        /// <summary>Picture file, relative to the image folder (or a full path).</summary>
        public string Image { get; set; }

        /// <summary>The picture file, or null when none is named.</summary>
        [Browsable(false)]
        public FileInfo ImageInfo => SceneFiles.ImageInfo(ImageFolder, Image);
        #endregion

        /// <summary>Reads number, name and picture from <paramref name="data"/>; without it the name is "<paramref name="kind"/> ID".</summary>
        protected SceneItem(int id, XElement data, string kind)
        {
            ID = SceneFiles.Get(data, "ID", id);
            Name = SceneFiles.Get(data, "Name", kind + " " + ID);
            Image = SceneFiles.Get(data, "Image", "");
        }

        /// <summary>Copies number, name and picture.</summary>
        protected SceneItem(SceneItem other)
        {
            ID = other.ID;
            Name = other.Name;
            Image = other.Image;
        }

        /// <summary>Folder the picture is looked for in.</summary>
        internal abstract string ImageFolder { get; }

        /// <summary>Element <paramref name="kind"/> with number, name, picture and <paramref name="content"/>.</summary>
        internal XElement ToXml(string kind, params object[] content)
        {
            return new XElement(kind, new XAttribute("ID", ID), new XAttribute("Name", Name ?? ""), new XAttribute("Image", Image ?? ""), content);
        }
    }

    /// <summary>
    /// A named light scene: a list of <see cref="SceneSettings"/> sent one after another. Inside a
    /// sequence, <see cref="Duration"/> is how long the scene holds before the next one.
    /// </summary>
    public class Scene : SceneItem
    {
        /// <summary>The list this scene belongs to (same as <see cref="ScenesParent"/>).</summary>
        public Scenes _scenesParent;

        #region public properties
        /// <summary>Free text, shown as balloon message while the scene plays.</summary>
        public string Remark { get; set; }

        /// <summary>Seconds the scene holds in a sequence before the next scene.</summary>
        public double Duration { get; set; }

        /// <summary>Group ids used by every setting that names no groups itself.</summary>
        public IList<int> Groups { get; set; }

        /// <summary>The settings sent when the scene is called, in order.</summary>
        [Browsable(false)]
        public ObservableCollection<SceneSettings> SettingsList { get; set; }

        /// <summary>The list this scene belongs to.</summary>
        [Browsable(false)]
        public Scenes ScenesParent
        {
            get { return _scenesParent; }
            set { _scenesParent = value; }
        }

        /// <summary>One line for the sequence log: time, number, name and each setting.</summary>
        [Browsable(false)]
        public string InfoString
        {
            get
            {
                StringBuilder sb = new StringBuilder($"{DateTime.Now:HH:mm:ss} Scene {ID} {Name}");
                foreach (SceneSettings s in SettingsList)
                    sb.Append($" | {s.pimode} {(s.pimode == PILEDMode.RGB ? $"{s.rgb.r},{s.rgb.g},{s.rgb.b}" : $"{s.CCT} K xy {s.cie.x:0.0000},{s.cie.y:0.0000}")} bri {s.brightness}");
                return sb.ToString();
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Reads a scene from its &lt;Scene&gt; element, or makes an empty one numbered
        /// <paramref name="id"/> when <paramref name="data"/> is null. The scene is not added to
        /// <paramref name="parent"/>.
        /// </summary>
        public Scene(int id, XElement data, Scenes parent) : base(id, data, "Scene")
        {
            _scenesParent = parent;
            Remark = SceneFiles.Get(data, "Remark", "");
            Duration = SceneFiles.Get(data, "Duration", 10d);
            Groups = SceneFiles.Ints(data, "Groups", "");
            SettingsList = new ObservableCollection<SceneSettings>();
            if (data != null)
                foreach (XElement e in data.Elements("Setting"))
                    SettingsList.Add(new SceneSettings(e, this));
        }

        /// <summary>Copies a scene with copies of its settings; it keeps the original's list until given another.</summary>
        public Scene(Scene other) : base(other)
        {
            _scenesParent = other._scenesParent;
            Remark = other.Remark;
            Duration = other.Duration;
            Groups = new List<int>(other.Groups);
            SettingsList = new ObservableCollection<SceneSettings>(other.SettingsList.Select(s => new SceneSettings(s) { Parent = this }));
        }
        #endregion

        #region public functions
        /// <summary>Sends the scene's settings to the devices of its list.</summary>
        public void Call()
        {
            Call(_scenesParent?.ccdList ?? new List<IColorControl>(), false);
        }

        /// <summary>
        /// Sends each setting, in order, to its groups on every device of <paramref name="ccdList"/>.
        /// With <paramref name="notify"/> the player raises OnBeforeNextSceneSetting before each setting.
        /// </summary>
        public void Call(IList<IColorControl> ccdList, bool notify)
        {
            SequencePlayer p = notify ? _scenesParent?.Player : null;
            foreach (SceneSettings s in SettingsList.ToList())
            {
                IList<int> groups = s.Groups.Count > 0 ? s.Groups : Groups;
                p?.RaiseBeforeSetting(this, s, groups);
                foreach (IColorControl ccd in ccdList)
                    s.Send(ccd, groups);
            }
        }

        /// <summary>The scene's &lt;Scene&gt; element as UTF-8 XML, or null for no scene.</summary>
        public static MemoryStream SerializeToStream(Scene s)
        {
            if (s == null)
                return null;
            MemoryStream ms = new MemoryStream();
            byte[] b = Encoding.UTF8.GetBytes(s.ToXml().ToString(SaveOptions.DisableFormatting));
            ms.Write(b, 0, b.Length);
            return ms;
        }
        #endregion

        internal override string ImageFolder => _scenesParent?.ImagePath;

        /// <summary>The &lt;Scene&gt; element of this scene.</summary>
        internal XElement ToXml()
        {
            return ToXml("Scene", new XAttribute("Remark", Remark ?? ""), new XAttribute("Duration", Duration),
                new XAttribute("Groups", SceneFiles.Join(Groups)), SettingsList.Select(s => s.ToXml()));
        }
    }

    /// <summary>
    /// An ordered list of scenes: the file's own scenes, or the scenes of one sequence
    /// (<see cref="SequenceParent"/> not null).
    /// </summary>
    public class Scenes : IEnumerable<Scene>
    {
        private readonly SequencePlayer _player;

        #region public properties
        /// <summary>The scenes in order.</summary>
        public ObservableCollection<Scene> List { get; } = new ObservableCollection<Scene>();

        /// <summary>Number of scenes.</summary>
        public int Count => List.Count;

        /// <summary>The sequence these scenes belong to, null for the file's own scenes.</summary>
        public Sequence SequenceParent { get; }

        /// <summary>The devices the scenes are sent to (the player's device, if it has one).</summary>
        public IList<IColorControl> ccdList => Player?.ccdList ?? new List<IColorControl>();

        /// <summary>Folder of the scene pictures.</summary>
        public string ImagePath => SceneFiles.ImagePath(Player);

        /// <summary>The scene with this number, or null.</summary>
        public Scene this[int id] => List.FirstOrDefault(s => s.ID == id);

        /// <summary>The scene of this name (case ignored), or null.</summary>
        public Scene this[string key] => List.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
        #endregion

        internal Scenes(SequencePlayer player, Sequence sequence)
        {
            _player = player;
            SequenceParent = sequence;
        }

        /// <summary>The player the scenes belong to, directly or through their sequence.</summary>
        internal SequencePlayer Player => _player ?? SequenceParent?.SequencesParent?.Player;

        /// <summary>Appends a scene.</summary>
        public void Add(Scene s)
        {
            List.Add(s);
        }

        /// <summary>Enumerates the scenes in order.</summary>
        public IEnumerator<Scene> GetEnumerator() => List.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
