using System.Windows;
using System.Windows.Controls;

namespace SyreTra
{
    /// <summary>
    /// The balloon the tray icon shows for a scene or sequence: a title and a text in the company's colours.
    /// </summary>
    public partial class FancyBalloon : UserControl
    {
        #region Properties
        /// <summary>
        /// The balloon's title.
        /// </summary>
        public static readonly DependencyProperty BalloonTitleProperty = DependencyProperty.Register("BalloonTitle", typeof(string), typeof(FancyBalloon));

        /// <summary>
        /// The balloon's text.
        /// </summary>
        public static readonly DependencyProperty BalloonTextProperty = DependencyProperty.Register("BalloonText", typeof(string), typeof(FancyBalloon));

        /// <summary>
        /// The balloon's title.
        /// </summary>
        public string BalloonTitle { get => (string)GetValue(BalloonTitleProperty); set => SetValue(BalloonTitleProperty, value); }

        /// <summary>
        /// The balloon's text.
        /// </summary>
        public string BalloonText { get => (string)GetValue(BalloonTextProperty); set => SetValue(BalloonTextProperty, value); }
        #endregion

        /// <summary>
        /// Creates an empty balloon.
        /// </summary>
        public FancyBalloon()
        {
            InitializeComponent();
        }
    }
}
