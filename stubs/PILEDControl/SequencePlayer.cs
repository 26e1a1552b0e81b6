// Stands in for the maker's lighting library (PILEDControl): the player of the sequence file. It loads,
// checks and saves the file, sends scenes through the IColorControl of the gateway, plays sequences on
// their own timers and reloads the file when it changes on disk.
//
// Sequence file (path in the settings file: [SyreTra] SequenceFile=<full path>), UTF-8 XML:
//
//   <Sequences>                                   root; holds the file's own scenes, then the sequences
//     <Scene ID="0" Name="Warm" Remark="" Image="warm.png" Duration="10" Groups="1,2">
//       <Setting Mode="CCT" Brightness="200" CCT="2700" x="0.4599" y="0.4106"
//                RGB="255,255,255" FadeTime="500" Groups=""/>
//     </Scene>
//     <Sequence ID="0" Name="Morning" Image="" Autostart="false">
//       <Scene ...> <Setting .../> </Scene>       the scenes of the sequence, in playing order
//     </Sequence>
//   </Sequences>
//
// Every attribute may be left out (defaults: ID = position, Name "Scene n"/"Sequence n", Duration 10 s,
// Mode CCT, Brightness 255, CCT 4000 K, xy of the CCT, RGB 255,255,255, FadeTime 0 ms, Groups none,
// Autostart false). Mode: CCT|TemperatureQuick (native CCT), INSTCCT|TemperatureDuvPlus and
// EXPERT|TemperatureData (sent as x/y), RGB, BRIGHTNESS|BrightnessQuick (brightness only).
// Brightness -1 and CCT 0 leave the light's value unchanged. Duration: seconds a scene holds in a
// sequence. FadeTime: milliseconds. Groups: group ids separated by commas; a setting without groups
// is sent to its scene's groups; the gateway's broadcast address sends to all lights. Image: file name
// in the folder "Images" next to the sequence file (or a full path). Numbers use '.' as decimal point.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Evvarix.Helpers;

namespace PILEDControl
{
    /// <summary>Handler of a sequence's start or stop.</summary>
    public delegate void SequencePlayerDelegate(SequencePlayer player, Sequence s);
    /// <summary>Handler of a reload of the sequence file after it changed on disk.</summary>
    public delegate void OnSequencesReloadedDelegate(object o);
    /// <summary>Handler called before a setting of a playing scene is sent, with the groups it goes to.</summary>
    public delegate void OnBeforeNextSceneSettingDelegate(Scene sc, SceneSettings s, IList<int> groups);

    /// <summary>
    /// Holds the scenes and sequences of the sequence file and plays them through a gateway. For
    /// each scene of a playing sequence it raises DoBeforeNextScene, then for each setting
    /// OnBeforeNextSceneSetting and sends it, then DoAfterNextScene; DoOnStart comes before the
    /// first scene and DoOnStop when the sequence ends or is stopped. Events are raised on the thread
    /// the player was made on when that has a synchronization context (the UI thread), otherwise on
    /// the timer thread; a handler's exception is logged.
    /// </summary>
    public class SequencePlayer : IDisposable
    {
        #region private variables
        private readonly Timer _reload;
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private FileSystemWatcher _watcher;
        private string _saved = "";
        #endregion

        #region events
        /// <summary>Raised after a scene of a playing sequence has been sent.</summary>
        public event SceneDelegate DoAfterNextScene;
        /// <summary>Raised before a scene of a playing sequence is sent.</summary>
        public event SceneDelegate DoBeforeNextScene;
        /// <summary>Raised when a sequence starts, before its first scene.</summary>
        public event SequencePlayerDelegate DoOnStart;
        /// <summary>Raised when a sequence ends or is stopped.</summary>
        public event SequencePlayerDelegate DoOnStop;
        /// <summary>Raised after the file changed on disk and was read again, or Load read a file.</summary>
        public event OnSequencesReloadedDelegate OnSequencesReloaded;
        /// <summary>Raised before each setting of a playing scene is sent.</summary>
        public event OnBeforeNextSceneSettingDelegate OnBeforeNextSceneSetting;
        #endregion

        #region public properties
        /// <summary>The sequences of the file.</summary>
        public Sequences Sequences { get; private set; }

        /// <summary>The file's own scenes.</summary>
        public Scenes Scenes { get; private set; }

        /// <summary>Full path of the loaded file, empty when none is named.</summary>
        public string SequenceFile { get; private set; } = "";

        /// <summary>True when scenes or sequences differ from what was last loaded or saved.</summary>
        public bool HasChanged => Text(Scenes, Sequences) != _saved;

        /// <summary>Why the file could not be read, null when it was read (or none is named).</summary>
        public Exception SequencePlayerParseException { get; private set; }
        #endregion

        /// <summary>The devices scenes are sent to: the gateway given to the constructor, if any.</summary>
        internal IList<IColorControl> ccdList { get; }

        #region Constructor
        /// <summary>Makes a player without scenes that sends through <paramref name="ccd"/> (may be null).</summary>
        public SequencePlayer(IColorControl ccd)
        {
            ccdList = ccd == null ? new IColorControl[0] : new[] { ccd };
            Use(Parse("", this));
            _reload = new Timer(Reload);
        }
        #endregion

        #region public functions
        /// <summary>
        /// Stops every sequence and reads <paramref name="file"/>; an empty name gives an empty
        /// player. On failure the exception is kept in <see cref="SequencePlayerParseException"/>,
        /// the previous scenes and file name stay and false is returned. With <paramref name="autostart"/> the
        /// sequences marked Autostart are started after a good read. The file is watched for changes, and
        /// OnSequencesReloaded tells the attached handlers that the lists were replaced.
        /// </summary>
        public bool Load(string file, bool autostart)
        {
            StopAll();
            string path = string.IsNullOrEmpty(file) ? "" : Path.GetFullPath(file);
            try
            {
                Use(Parse(path, this));
            }
            catch (Exception ex)
            {
                SequencePlayerParseException = ex;
                Logger.GetInstance().Error("Sequence file " + path + ": " + ex.Message);
                return false;
            }
            SequenceFile = path;
            Watch();
            Raise(() => OnSequencesReloaded?.Invoke(this));
            if (autostart)
                Autostart();
            return true;
        }

        /// <summary>Writes the scenes and sequences to <see cref="SequenceFile"/> if they changed and a file is named.</summary>
        public void Save()
        {
            if (SequenceFile.Length > 0 && HasChanged)
                Write(SequenceFile);
        }

        /// <summary>Writes the scenes and sequences to <paramref name="file"/>, which becomes <see cref="SequenceFile"/>.</summary>
        public void SaveAs(string file)
        {
            string path = Path.GetFullPath(file);
            Write(path);
            SequenceFile = path;
            Watch();
        }

        /// <summary>
        /// Starts sequence <paramref name="id"/> with its first scene at <paramref name="start"/>;
        /// one that is playing starts again. With <paramref name="loop"/> it starts again with the
        /// first scene after the last. <paramref name="audio"/> is accepted for the caller; this player has no sound.
        /// </summary>
        public void Start(uint id, DateTime start, bool loop = false, bool audio = false)
        {
            Sequence s = Sequences.List.FirstOrDefault(q => q.ID == id);
            if (s == null)
                throw new ArgumentException("Sequence " + id + " not found in " + SequenceFile);
            s.Play(start, loop);
        }

        /// <summary>Stops every playing or paused sequence.</summary>
        public void StopAll()
        {
            foreach (Sequence s in Sequences.ListRunning)
                s.Stop();
        }

        /// <summary>Starts the sequences marked Autostart.</summary>
        public void Autostart()
        {
            foreach (Sequence s in Sequences.Where(q => q.Autostart))
                s.Play(DateTime.Now, false);
        }

        /// <summary>Stops every sequence and the watching of the file.</summary>
        public void Dispose()
        {
            StopAll();
            _watcher?.Dispose();
            _reload.Dispose();
        }
        #endregion

        #region internal functions
        /// <summary>Reads a sequence file into new lists that belong to <paramref name="player"/>; an empty name gives empty lists.</summary>
        internal static (Scenes, Sequences) Parse(string file, SequencePlayer player)
        {
            Scenes scenes = new Scenes(player, null);
            Sequences sequences = new Sequences(player);
            if (!string.IsNullOrEmpty(file))
            {
                XElement root = XDocument.Load(file, LoadOptions.SetLineInfo).Root;
                if (root.Name != "Sequences")
                    throw SceneFiles.Error(root, null, "root element <Sequences> expected");
                foreach (XElement e in root.Elements("Scene"))
                    scenes.Add(new Scene(scenes.Count, e, scenes));
                foreach (XElement e in root.Elements("Sequence"))
                    sequences.Add(new Sequence(sequences.Count, e, sequences));
            }
            return (scenes, sequences);
        }

        internal void RaiseStart(Sequence s) => Raise(() => DoOnStart?.Invoke(this, s));
        internal void RaiseStop(Sequence s) => Raise(() => DoOnStop?.Invoke(this, s));
        internal void RaiseBeforeSetting(Scene sc, SceneSettings s, IList<int> groups) => Raise(() => OnBeforeNextSceneSetting?.Invoke(sc, s, groups));

        /// <summary>Plays one scene of a sequence with its events; a failure is logged and the sequence goes on.</summary>
        internal void PlayScene(Scene sc)
        {
            Raise(() => DoBeforeNextScene?.Invoke(sc));
            Raise(() => sc.Call(ccdList, true), true);
            Raise(() => DoAfterNextScene?.Invoke(sc));
        }
        #endregion

        #region private functions
        /// <summary>Runs an event on the player's thread context (or <paramref name="here"/>), logging what it throws.</summary>
        private void Raise(Action a, bool here = false)
        {
            try
            {
                if (here || _context == null || _context == SynchronizationContext.Current)
                    a();
                else
                    _context.Send(o => a(), null);
            }
            catch (Exception ex)
            {
                Logger.GetInstance().Error("SequencePlayer: " + ex.Message);
            }
        }

        /// <summary>Takes read lists as the player's own.</summary>
        private void Use((Scenes, Sequences) m)
        {
            (Scenes, Sequences) = m;
            _saved = Text(Scenes, Sequences);
            SequencePlayerParseException = null;
        }

        /// <summary>The file's XML of the given lists.</summary>
        private static string Text(Scenes scenes, Sequences sequences)
        {
            return new XElement("Sequences", scenes.Select(s => s.ToXml()), sequences.Select(s => s.ToXml())).ToString();
        }

        private void Write(string file)
        {
            string t = Text(Scenes, Sequences);
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine + t);
            _saved = t;
        }

        /// <summary>Watches <see cref="SequenceFile"/>; a change reads it again half a second after the last write.</summary>
        private void Watch()
        {
            _watcher?.Dispose();
            _watcher = null;
            // .NET Framework's GetDirectoryName throws for an empty path, so the length is checked first.
            string dir = SequenceFile.Length == 0 ? "" : Path.GetDirectoryName(SequenceFile);
            if (!Directory.Exists(dir))
                return;
            _watcher = new FileSystemWatcher(dir, Path.GetFileName(SequenceFile));
            FileSystemEventHandler h = (o, e) => _reload.Change(500, Timeout.Infinite);
            _watcher.Changed += h;
            _watcher.Created += h;
            _watcher.Renamed += (o, e) => h(o, e);
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Reads the changed file. Nothing happens when it holds what the player holds (its own
        /// save); otherwise the sequences stop, the new lists (or the parse failure) are taken and
        /// OnSequencesReloaded is raised. A file still locked by its writer is read again later.
        /// </summary>
        private void Reload(object state)
        {
            try
            {
                (Scenes, Sequences) m = Parse(SequenceFile, this);
                if (Text(m.Item1, m.Item2) == _saved)
                    return;
                StopAll();
                Use(m);
            }
            catch (IOException) when (File.Exists(SequenceFile))
            {
                _reload.Change(500, Timeout.Infinite);
                return;
            }
            catch (Exception ex)
            {
                SequencePlayerParseException = ex;
                Logger.GetInstance().Error("Sequence file " + SequenceFile + ": " + ex.Message);
            }
            Raise(() => OnSequencesReloaded?.Invoke(this));
        }
        #endregion
    }

    /// <summary>Reading and writing of the attributes of the sequence file and the files next to it.</summary>
    internal static class SceneFiles
    {
        /// <summary>The folder "Images" next to the player's file (or in the data folder), created if missing.</summary>
        internal static string ImagePath(SequencePlayer p)
        {
            string f = p == null || p.SequenceFile.Length == 0 ? Settings.DataFolder : Path.GetDirectoryName(p.SequenceFile);
            return Directory.CreateDirectory(Path.Combine(f, "Images")).FullName;
        }

        /// <summary>The picture file <paramref name="image"/> in <paramref name="folder"/>, null when no picture is named.</summary>
        internal static FileInfo ImageInfo(string folder, string image)
        {
            return string.IsNullOrEmpty(image) ? null : new FileInfo(Path.Combine(folder ?? "", image));
        }

        /// <summary>The attribute <paramref name="name"/> of <paramref name="e"/> as <typeparamref name="T"/>; <paramref name="def"/> when absent.</summary>
        internal static T Get<T>(XElement e, string name, T def)
        {
            string v = e?.Attribute(name)?.Value;
            if (v == null)
                return def;
            try
            {
                if (!typeof(T).IsEnum)
                    return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
                if (Enum.IsDefined(typeof(T), v.Trim()))
                    return (T)Enum.Parse(typeof(T), v.Trim());
                throw new FormatException("one of " + string.Join(", ", Enum.GetNames(typeof(T))) + " expected");
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                throw Error(e, name, ex.Message);
            }
        }

        /// <summary>The comma separated numbers of attribute <paramref name="name"/> (or of <paramref name="def"/>).</summary>
        internal static List<int> Ints(XElement e, string name, string def)
        {
            return Get(e, name, def).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : throw Error(e, name, "numbers separated by commas expected"))
                .ToList();
        }

        /// <summary>Numbers separated by commas.</summary>
        internal static string Join(IEnumerable<int> values) => string.Join(",", values);

        /// <summary>A parse failure naming the element, its line and the attribute.</summary>
        internal static FormatException Error(XElement e, string name, string message)
        {
            IXmlLineInfo li = e;
            return new FormatException($"<{e?.Name}> line {li?.LineNumber}{(name == null ? "" : ", attribute " + name)}: {message}");
        }
    }
}
