// Stands in for MaterialMenu (a slide-in side menu for WPF). Own code, written from the app's callers
// (CoverFlowViewModel: SideMenu.Toggle; the cover flow window hosts the menu).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MaterialMenu
{
    /// <summary>Whether the side menu is shown.</summary>
    public enum MenuState { Hidden, Visible }

    /// <summary>
    /// A panel at the left edge that slides in and out; <see cref="Menu"/> is its content.
    /// </summary>
    public class SideMenu : UserControl
    {
        private readonly TranslateTransform _shift = new TranslateTransform();

        /// <summary>Creates a hidden menu.</summary>
        public SideMenu()
        {
            HorizontalAlignment = HorizontalAlignment.Left;
            RenderTransform = _shift;
            Loaded += (s, e) => Slide(false);
            SizeChanged += (s, e) => Slide(false);
        }

        /// <summary>The content of the menu (e.g. a panel of buttons).</summary>
        public static readonly DependencyProperty MenuProperty = DependencyProperty.Register("Menu", typeof(object), typeof(SideMenu),
            new PropertyMetadata(null, (d, e) => ((SideMenu)d).Content = e.NewValue));
        /// <summary>The content of the menu (e.g. a panel of buttons).</summary>
        public object Menu { get => GetValue(MenuProperty); set => SetValue(MenuProperty, value); }

        /// <summary>Whether the menu is shown; setting it slides the menu in or out.</summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(MenuState), typeof(SideMenu),
            new PropertyMetadata(MenuState.Hidden, (d, e) => ((SideMenu)d).Slide(true)));
        /// <summary>Whether the menu is shown; setting it slides the menu in or out.</summary>
        public MenuState State { get => (MenuState)GetValue(StateProperty); set => SetValue(StateProperty, value); }

        /// <summary>Shows a hidden menu and hides a shown one.</summary>
        public void Toggle()
        {
            State = State == MenuState.Visible ? MenuState.Hidden : MenuState.Visible;
        }

        private void Slide(bool animate)
        {
            double to = State == MenuState.Visible ? 0 : -ActualWidth;
            _shift.BeginAnimation(TranslateTransform.XProperty, animate ? new DoubleAnimation(to, TimeSpan.FromMilliseconds(250)) { EasingFunction = new CubicEase() } : null);
            _shift.X = to;
        }
    }
}
