// Stands in for the maker's lighting library (PILEDControl): timed sequences of scenes of the sequence
// file (schema: see SequencePlayer.cs), each played on its own timer, and their list.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace PILEDControl
{
    /// <summary>
    /// A named list of scenes played one after another, each held for its Duration. States:
    /// stopped, running, paused; a paused sequence still counts as running in
    /// <see cref="Sequences.ListRunning"/>.
    /// </summary>
    public class Sequence : SceneItem
    {
        #region private variables
        private readonly object _sync = new object();
        private Timer _timer;
        private bool _active, _paused, _loop;
        private int _next;
        private DateTime _due;
        private TimeSpan _left;
        #endregion

        #region public properties
        /// <summary>Started by <see cref="SequencePlayer.Autostart"/> when the program starts.</summary>
        public bool Autostart { get; set; }

        /// <summary>The scenes in playing order.</summary>
        [Browsable(false)]
        public Scenes Scenes { get; private set; }

        /// <summary>The list this sequence belongs to.</summary>
        [Browsable(false)]
        public Sequences SequencesParent { get; set; }

        /// <summary>True while playing and not paused.</summary>
        [Browsable(false)]
        public bool isRunning => _active && !_paused;

        /// <summary>True while paused.</summary>
        [Browsable(false)]
        public bool isPaused => _active && _paused;

        /// <summary>True while playing or paused.</summary>
        internal bool isActive => _active;
        #endregion

        #region Constructor
        /// <summary>
        /// Reads a sequence from its &lt;Sequence&gt; element, or makes an empty one numbered
        /// <paramref name="id"/> when <paramref name="data"/> is null. It is not added to
        /// <paramref name="parent"/>.
        /// </summary>
        public Sequence(int id, XElement data, Sequences parent) : base(id, data, "Sequence")
        {
            SequencesParent = parent;
            Autostart = SceneFiles.Get(data, "Autostart", false);
            Scenes = new Scenes(null, this);
            if (data != null)
                foreach (XElement e in data.Elements("Scene"))
                    Scenes.Add(new Scene(Scenes.Count, e, Scenes));
        }

        /// <summary>Copies a sequence with copies of its scenes (not playing); it keeps the original's list until given another.</summary>
        public Sequence(Sequence other) : base(other)
        {
            SequencesParent = other.SequencesParent;
            Autostart = other.Autostart;
            Scenes = new Scenes(null, this);
            foreach (Scene s in other.Scenes)
                Scenes.Add(new Scene(s) { ScenesParent = Scenes });
        }
        #endregion

        #region public functions
        /// <summary>Holds the sequence at its current scene; <see cref="Restart"/> goes on from there.</summary>
        public void Pause()
        {
            lock (_sync)
            {
                if (!_active || _paused)
                    return;
                _paused = true;
                _left = _due - DateTime.Now;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>Resumes a paused sequence with the time that was left of its scene.</summary>
        public void Restart()
        {
            lock (_sync)
            {
                if (!_active || !_paused)
                    return;
                _paused = false;
                Schedule(_left);
            }
        }

        /// <summary>Stops a playing or paused sequence; the player raises DoOnStop.</summary>
        public void Stop()
        {
            lock (_sync)
            {
                if (!_active)
                    return;
                _active = _paused = false;
                _timer.Dispose();
                _timer = null;
            }
            SequencesParent?.Player?.RaiseStop(this);
        }
        #endregion

        #region internal functions
        /// <summary>
        /// Starts from the first scene at <paramref name="start"/> (at once if that has passed),
        /// after the player has raised DoOnStart. A playing sequence is stopped first.
        /// </summary>
        internal void Play(DateTime start, bool loop)
        {
            Stop();
            lock (_sync)
            {
                _active = true;
                _paused = false;
                _next = 0;
                _loop = loop;
                _timer = new Timer(Tick);
            }
            SequencesParent?.Player?.RaiseStart(this);
            lock (_sync)
            {
                if (_active)
                    Schedule(start - DateTime.Now);
            }
        }

        /// <summary>Plays the next scene, then waits its Duration; after the last scene the sequence stops or loops.</summary>
        private void Tick(object state)
        {
            Scene sc = null;
            lock (_sync)
            {
                if (!_active || _paused)
                    return;
                if (_next >= Scenes.Count && _loop)
                    _next = 0;
                if (_next < Scenes.Count)
                    sc = Scenes.List[_next++];
            }
            if (sc == null)
            {
                Stop();
                return;
            }
            SequencesParent?.Player?.PlayScene(sc);
            lock (_sync)
            {
                if (_active)
                    Schedule(TimeSpan.FromSeconds(Math.Max(sc.Duration, 0)));
            }
        }

        /// <summary>Arms the timer for the next scene (called under the lock); while paused only the wait is kept.</summary>
        private void Schedule(TimeSpan wait)
        {
            if (wait < TimeSpan.Zero)
                wait = TimeSpan.Zero;
            _due = DateTime.Now + wait;
            if (_paused)
                _left = wait;
            else
                _timer.Change(wait, Timeout.InfiniteTimeSpan);
        }

        internal override string ImageFolder => SequencesParent?.ImagePath;

        /// <summary>The &lt;Sequence&gt; element of this sequence.</summary>
        internal XElement ToXml()
        {
            return ToXml("Sequence", new XAttribute("Autostart", Autostart), Scenes.Select(s => s.ToXml()));
        }
        #endregion
    }

    /// <summary>The sequences of the sequence file.</summary>
    public class Sequences : IEnumerable<Sequence>
    {
        #region public properties
        /// <summary>The sequences in order.</summary>
        public ObservableCollection<Sequence> List { get; } = new ObservableCollection<Sequence>();

        /// <summary>Number of sequences.</summary>
        public int Count => List.Count;

        /// <summary>The sequences that are playing or paused.</summary>
        public IEnumerable<Sequence> ListRunning => List.Where(s => s.isActive).ToList();

        /// <summary>True while any sequence is playing or paused.</summary>
        public bool isSequenceRunning => List.Any(s => s.isActive);

        /// <summary>Folder of the sequence pictures.</summary>
        public string ImagePath => SceneFiles.ImagePath(Player);
        #endregion

        internal Sequences(SequencePlayer player)
        {
            Player = player;
        }

        /// <summary>The player the sequences belong to.</summary>
        internal SequencePlayer Player { get; }

        /// <summary>Appends a sequence.</summary>
        public void Add(Sequence s)
        {
            List.Add(s);
        }

        /// <summary>
        /// Checks a sequence file: well-formed XML of the schema in SequencePlayer.cs whose values
        /// all read. With <paramref name="uniqueIds"/> two scenes of one list, or two sequences,
        /// must not share an ID (only the first would be reachable). The problems found are in
        /// <paramref name="errorMessages"/> (empty when the file is valid).
        /// </summary>
        public static bool isValidXML(string file, bool uniqueIds, out string errorMessages)
        {
            List<string> errors = new List<string>();
            try
            {
                (Scenes scenes, Sequences sequences) = SequencePlayer.Parse(file, null);
                if (uniqueIds)
                {
                    Twice(scenes.Select(s => s.ID), "scene", "the scenes", errors);
                    foreach (Sequence q in sequences)
                        Twice(q.Scenes.Select(s => s.ID), "scene", "sequence " + q.ID, errors);
                    Twice(sequences.Select(q => q.ID), "sequence", "the sequences", errors);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }
            errorMessages = string.Join(Environment.NewLine, errors);
            return errorMessages.Length == 0;
        }

        /// <summary>Adds a message for each ID that occurs more than once in <paramref name="ids"/>.</summary>
        private static void Twice(IEnumerable<int> ids, string what, string where, List<string> errors)
        {
            errors.AddRange(ids.GroupBy(i => i).Where(g => g.Count() > 1).Select(g => $"{what} ID {g.Key} twice in {where}"));
        }

        /// <summary>Enumerates the sequences in order.</summary>
        public IEnumerator<Sequence> GetEnumerator() => List.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
