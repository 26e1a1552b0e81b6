// Stands in for Ded.Tutorial.Wpf.CoverFlow (the "WPF Cover Flow" tutorial control, as the app's vendored copy had
// it: tagged covers, Clear, start/stop buttons and index events). Own code, written from the app's caller
// (CoverFlowViewModel).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Ded.Tutorial.Wpf.CoverFlow.FlowComponent;

namespace Ded.Tutorial.Wpf.CoverFlow
{
    /// <summary>
    /// Loads cover thumbnails and keeps them in memory, one per image path.
    /// </summary>
    public class ThumbnailManager : IThumbnailManager
    {
        private readonly Dictionary<string, ImageSource> _cache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The thumbnail of the image at <paramref name="path"/>, or null when it cannot be read.</summary>
        public ImageSource GetThumbnail(string host, string path)
        {
            if (!_cache.TryGetValue(path, out ImageSource thumb))
            {
                try
                {
                    BitmapImage b = new BitmapImage();
                    b.BeginInit();
                    b.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
                    b.DecodePixelWidth = 300;
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.EndInit();
                    b.Freeze();
                    thumb = b;
                }
                catch (Exception)
                {
                    thumb = null;
                }
                _cache[path] = thumb;
            }
            return thumb;
        }
    }
}

namespace Ded.Tutorial.Wpf.CoverFlow.FlowComponent
{
    /// <summary>Gives the thumbnail of a cover image.</summary>
    public interface IThumbnailManager
    {
        /// <summary>The thumbnail of the image at <paramref name="path"/> on <paramref name="host"/>.</summary>
        ImageSource GetThumbnail(string host, string path);
    }

    /// <summary>One cover: the object it stands for.</summary>
    public class CoverData
    {
        /// <summary>The object the cover stands for.</summary>
        public object o;
    }

    /// <summary>Handler of the cover events: the cover's index and data.</summary>
    public delegate void CoverFlowIndexHandler(int index, CoverData data);

    /// <summary>
    /// A strip of covers around the current one (<see cref="Index"/>), with a start and a stop button under it.
    /// A click on a side cover makes it current, a click on the current cover raises <see cref="OnCoverFlowIndexClicked"/>;
    /// the mouse wheel moves the current cover.
    /// </summary>
    public class FlowControl : UserControl
    {
        #region fields
        private const double CoverSize = 200;
        private readonly Canvas _canvas = new Canvas { ClipToBounds = true };
        private readonly Button _start = new Button { Content = "\u25B6", Width = 60, Margin = new Thickness(4), Visibility = Visibility.Hidden };
        private readonly Button _stop = new Button { Content = "\u25A0", Width = 60, Margin = new Thickness(4), Visibility = Visibility.Hidden };
        private readonly List<Image> _covers = new List<Image>();
        private IThumbnailManager _cache;
        private int _index;
        #endregion

        #region ctor
        /// <summary>Creates an empty strip.</summary>
        public FlowControl()
        {
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(_start);
            buttons.Children.Add(_stop);
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel root = new DockPanel { Background = Brushes.Transparent };
            root.Children.Add(buttons);
            root.Children.Add(_canvas);
            Content = root;
            _start.Click += (s, e) => OnStartButtonClick?.Invoke(Index, Current);
            _stop.Click += (s, e) => OnStopButtonClick?.Invoke(Index, Current);
            _canvas.SizeChanged += (s, e) => Arrange(false);
            MouseWheel += (s, e) => Index += e.Delta > 0 ? -1 : 1;
        }
        #endregion

        #region properties
        /// <summary>Loads the cover images.</summary>
        public IThumbnailManager Cache { set { _cache = value; } }

        /// <summary>The current cover; kept within the covers.</summary>
        public int Index
        {
            get { return _index; }
            set
            {
                int i = Math.Max(0, Math.Min(Count - 1, value));
                if (i == _index)
                    return;
                _index = i;
                Arrange(true);
                OnNewCoverFlowIndex?.Invoke(_index, Current);
            }
        }

        /// <summary>The number of covers.</summary>
        public int Count => List.Count;

        /// <summary>The covers in the order they were added.</summary>
        public List<CoverData> List { get; } = new List<CoverData>();

        /// <summary>Shows or hides the start button.</summary>
        public Visibility ButtonStartVisibility { set => _start.Visibility = value; }

        /// <summary>Shows or hides the stop button.</summary>
        public Visibility ButtonStopVisibility { set => _stop.Visibility = value; }

        private CoverData Current => _index < Count ? List[_index] : null;
        #endregion

        #region events
        /// <summary>Raised when another cover becomes current.</summary>
        public event CoverFlowIndexHandler OnNewCoverFlowIndex;
        /// <summary>Raised when the current cover is clicked.</summary>
        public event CoverFlowIndexHandler OnCoverFlowIndexClicked;
        /// <summary>Raised by the start button.</summary>
        public event CoverFlowIndexHandler OnStartButtonClick;
        /// <summary>Raised by the stop button.</summary>
        public event CoverFlowIndexHandler OnStopButtonClick;
        #endregion

        #region methods
        /// <summary>
        /// Adds a cover showing the image at <paramref name="imagePath"/>, tagged with <paramref name="o"/>; the first cover becomes current.
        /// </summary>
        public void Add(string host, string imagePath, object o)
        {
            CoverData data = new CoverData { o = o };
            Image cover = new Image { Source = _cache?.GetThumbnail(host, imagePath), Width = CoverSize, Height = CoverSize, RenderTransformOrigin = new Point(0.5, 0.5) };
            cover.MouseLeftButtonUp += (s, e) =>
            {
                int i = _covers.IndexOf(cover);
                if (i == Index)
                    OnCoverFlowIndexClicked?.Invoke(i, data);
                else
                    Index = i;
            };
            List.Add(data);
            _covers.Add(cover);
            _canvas.Children.Add(cover);
            Arrange(false);
            if (Count == 1)
                OnNewCoverFlowIndex?.Invoke(0, data);
        }

        /// <summary>Removes all covers.</summary>
        public void Clear()
        {
            List.Clear();
            _covers.Clear();
            _canvas.Children.Clear();
            _index = 0;
        }

        /// <summary>
        /// Places the covers: the current one large in the middle, the others smaller and further back to both sides.
        /// </summary>
        private void Arrange(bool animate)
        {
            for (int i = 0; i < _covers.Count; i++)
            {
                int d = i - _index;
                double scale = d == 0 ? 1 : 0.6;
                double left = (_canvas.ActualWidth - CoverSize) / 2 + Math.Sign(d) * CoverSize * 0.55 + d * CoverSize * 0.3;
                Image c = _covers[i];
                Panel.SetZIndex(c, -Math.Abs(d));
                Canvas.SetTop(c, (_canvas.ActualHeight - CoverSize) / 2);
                c.RenderTransform = new ScaleTransform(scale, scale);
                c.Opacity = Math.Max(0.2, 1 - Math.Abs(d) * 0.15);
                c.BeginAnimation(Canvas.LeftProperty, animate ? new DoubleAnimation(left, TimeSpan.FromMilliseconds(300)) { EasingFunction = new QuadraticEase() } : null);
                Canvas.SetLeft(c, left);
            }
        }
        #endregion
    }
}
