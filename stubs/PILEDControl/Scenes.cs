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
    // ---------------------------------------------------------------- scenes / sequences
    public class SceneSettings
    {
        public SceneSettings(object data, Scene parent) { throw null; }
        public SceneSettings(SceneSettings other) { throw null; }
        public Scene Parent { get; set; }
        public PILEDMode pimode { get; set; }
        public CIECoords cie { get; set; }
        public int brightness { get; set; }
        public int CCT { get; set; }
        public RGB rgb { get; set; }
        public IList<int> Groups { get; set; }
    }

    public delegate void SceneDelegate(Scene s);

    public class Scene
    {
        public Scene(int id, object data, Scenes parent) { throw null; }
        public Scene(Scene other) { throw null; }
        public int ID { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
        public string InfoString { get { throw null; } }
        public FileInfo ImageInfo { get { throw null; } }
        public IList<int> Groups { get; set; }
        public ObservableCollection<SceneSettings> SettingsList { get; set; }
        public Scenes _scenesParent;
        public Scenes ScenesParent { get; set; }
        public void Call() { throw null; }
        public void Call(IList<IColorControl> ccdList, bool flag) { throw null; }
        public static MemoryStream SerializeToStream(Scene s) { throw null; }
    }

    public class Scenes : IEnumerable<Scene>
    {
        public ObservableCollection<Scene> List { get; }
        public int Count { get { throw null; } }
        public void Add(Scene s) { throw null; }
        public Scene this[int id] { get { throw null; } }
        public Scene this[string key] { get { throw null; } }
        public IList<IColorControl> ccdList { get { throw null; } }
        public Sequence SequenceParent { get { throw null; } }
        public string ImagePath { get { throw null; } }
        public IEnumerator<Scene> GetEnumerator() { throw null; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { throw null; }
    }

    public class Sequence
    {
        public Sequence(int id, object data, Sequences parent) { throw null; }
        public Sequence(Sequence other) { throw null; }
        public int ID { get; set; }
        public string Name { get; set; }
        public FileInfo ImageInfo { get { throw null; } }
        public Scenes Scenes { get { throw null; } }
        public Sequences SequencesParent { get; set; }
        public bool isRunning { get { throw null; } }
        public bool isPaused { get { throw null; } }
        public void Pause() { throw null; }
        public void Restart() { throw null; }
        public void Stop() { throw null; }
    }

    public class Sequences : IEnumerable<Sequence>
    {
        public ObservableCollection<Sequence> List { get; }
        public int Count { get { throw null; } }
        public void Add(Sequence s) { throw null; }
        public IEnumerable<Sequence> ListRunning { get { throw null; } }
        public bool isSequenceRunning { get { throw null; } }
        public string ImagePath { get { throw null; } }
        public static bool isValidXML(string file, bool flag, out string errorMessages) { throw null; }
        public IEnumerator<Sequence> GetEnumerator() { throw null; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { throw null; }
    }

    public delegate void SequencePlayerDelegate(SequencePlayer player, Sequence s);
    public delegate void OnSequencesReloadedDelegate(object o);
    public delegate void OnBeforeNextSceneSettingDelegate(Scene sc, SceneSettings s, IList<int> groups);

    public class SequencePlayer : IDisposable
    {
        public SequencePlayer(IColorControl ccd) { throw null; }
        public Sequences Sequences { get { throw null; } }
        public Scenes Scenes { get { throw null; } }
        public string SequenceFile { get { throw null; } }
        public bool HasChanged { get { throw null; } }
        public Exception SequencePlayerParseException { get { throw null; } }
        public bool Load(string file, bool flag) { throw null; }
        public void Save() { throw null; }
        public void SaveAs(string file) { throw null; }
        public void Start(uint id, DateTime start, bool flag = false, bool audio = false) { throw null; }
        public void StopAll() { throw null; }
        public void Autostart() { throw null; }
        public void Dispose() { throw null; }
        public event SceneDelegate DoAfterNextScene;
        public event SceneDelegate DoBeforeNextScene;
        public event SequencePlayerDelegate DoOnStart;
        public event SequencePlayerDelegate DoOnStop;
        public event OnSequencesReloadedDelegate OnSequencesReloaded;
        public event OnBeforeNextSceneSettingDelegate OnBeforeNextSceneSetting;
    }

    // ---------------------------------------------------------------- device scenes
    public class DeviceScene
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string ImageFile { get; set; }
        public bool isVisible { get; set; }
        public FileInfo ImageInfo { get { throw null; } }
    }

    public class DeviceSceneCollection : IDisposable
    {
        public DeviceSceneCollection() { throw null; }
        public Dictionary<int, DeviceScene> List { get { throw null; } }
        public void Dispose() { throw null; }
    }
}
