// Stands in for Hardcodet.Wpf.TaskbarNotification (WPF NotifyIcon). Own code, written from the app's callers
// (App.xaml, App.xaml.cs, ViewModel/SyreTraViewModel.cs); the tray work is done by Windows Forms' NotifyIcon.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The symbol of a standard balloon tip (the values of Windows Forms' ToolTipIcon).
    /// </summary>
    public enum BalloonIcon { Info = 1, Error = 3 }

    /// <summary>
    /// A notification area icon. The context menu opens on a right click and shares the icon's DataContext;
    /// a left click runs <see cref="LeftClickCommand"/>.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        #region fields
        private readonly System.Windows.Forms.NotifyIcon _icon = new System.Windows.Forms.NotifyIcon();
        private Popup _balloon;
        private DispatcherTimer _balloonTimer;
        #endregion

        #region ctor
        /// <summary>
        /// Puts the (still empty) icon into the notification area.
        /// </summary>
        public TaskbarIcon()
        {
            _icon.MouseUp += (s, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Right && ContextMenu != null)
                    ContextMenu.IsOpen = true;
                else if (e.Button == System.Windows.Forms.MouseButtons.Left && LeftClickCommand != null && LeftClickCommand.CanExecute(null))
                    LeftClickCommand.Execute(null);
            };
            _icon.Visible = true;
            // The app never disposes the icon: it leaves the notification area when the application exits.
            if (Application.Current != null)
                Application.Current.Exit += (s, e) => Dispose();
        }
        #endregion

        #region properties
        /// <summary>The icon shown in the notification area.</summary>
        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).SetIcon(e.NewValue as BitmapSource)));
        /// <summary>The icon shown in the notification area.</summary>
        public ImageSource IconSource { get => (ImageSource)GetValue(IconSourceProperty); set => SetValue(IconSourceProperty, value); }

        /// <summary>The tray tooltip (the shell shows at most 63 characters).</summary>
        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register("ToolTipText", typeof(string), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => { string t = (string)e.NewValue ?? ""; ((TaskbarIcon)d)._icon.Text = t.Length > 63 ? t.Substring(0, 63) : t; }));
        /// <summary>The tray tooltip (the shell shows at most 63 characters).</summary>
        public string ToolTipText { get => (string)GetValue(ToolTipTextProperty); set => SetValue(ToolTipTextProperty, value); }

        /// <summary>Runs on a left click on the icon.</summary>
        public static readonly DependencyProperty LeftClickCommandProperty = DependencyProperty.Register("LeftClickCommand", typeof(ICommand), typeof(TaskbarIcon));
        /// <summary>Runs on a left click on the icon.</summary>
        public ICommand LeftClickCommand { get => (ICommand)GetValue(LeftClickCommandProperty); set => SetValue(LeftClickCommandProperty, value); }
        #endregion

        #region methods
        /// <summary>
        /// Hands the DataContext to the context menu (unless it has its own) and lets an opened menu take the
        /// foreground, so that a click elsewhere closes it.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ContextMenuProperty && e.OldValue is ContextMenu old)
                old.Opened -= MenuOpened;
            if (e.Property == ContextMenuProperty && e.NewValue is ContextMenu menu)
                menu.Opened += MenuOpened;
            object own = ContextMenu?.ReadLocalValue(DataContextProperty);
            if ((e.Property == ContextMenuProperty || e.Property == DataContextProperty) && ContextMenu != null
                && (own == DependencyProperty.UnsetValue || (e.Property == DataContextProperty && own == e.OldValue)))
                ContextMenu.DataContext = DataContext;
        }

        private void MenuOpened(object sender, RoutedEventArgs e)
        {
            if (PresentationSource.FromVisual((Visual)sender) is HwndSource source)
                SetForegroundWindow(source.Handle);
        }

        private void SetIcon(BitmapSource source)
        {
            if (source == null)
            {
                _icon.Icon = null;
                return;
            }
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(ms))
                    _icon.Icon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
            }
        }

        /// <summary>
        /// Shows a standard shell balloon.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            _icon.ShowBalloonTip(5000, title, message, (System.Windows.Forms.ToolTipIcon)symbol);
        }

        /// <summary>
        /// Shows a WPF element in a popup at the bottom right of the work area; it closes after
        /// <paramref name="timeout"/> milliseconds (or stays until <see cref="CloseBalloon"/> when null).
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            CloseBalloon();
            balloon.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Rect area = SystemParameters.WorkArea;
            _balloon = new Popup
            {
                Child = balloon, PopupAnimation = animation, AllowsTransparency = true, StaysOpen = true, Placement = PlacementMode.AbsolutePoint,
                HorizontalOffset = area.Right - balloon.DesiredSize.Width, VerticalOffset = area.Bottom - balloon.DesiredSize.Height
            };
            _balloon.IsOpen = true;
            if (timeout.HasValue)
            {
                _balloonTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
                _balloonTimer.Tick += (s, e) => CloseBalloon();
                _balloonTimer.Start();
            }
        }

        /// <summary>
        /// Closes the custom balloon, if one is shown.
        /// </summary>
        public void CloseBalloon()
        {
            _balloonTimer?.Stop();
            _balloonTimer = null;
            if (_balloon != null)
            {
                _balloon.IsOpen = false;
                _balloon.Child = null;
                _balloon = null;
            }
        }

        /// <summary>
        /// Removes the icon from the notification area.
        /// </summary>
        public void Dispose()
        {
            CloseBalloon();
            _icon.Visible = false;
            _icon.Dispose();
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion
    }
}
