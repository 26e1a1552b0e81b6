using SyreTra.ViewModel;
using System.Windows;
using System.Windows.Input;

namespace SyreTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }


        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SetWindowSizeAndPos();
        }


        /// <summary>
        /// DataContext must be a SyreTraViewModel. CCT mode is narrow: 130 with the cycle
        /// enabled, otherwise 200. Other modes use 400.
        /// </summary>
        public void SetWindowSizeAndPos()
        {
            if ((DataContext as SyreTraViewModel).SyreTraMode == SyreTraMode.CCT)
            {
                if ((DataContext as SyreTraViewModel).DTCycleEnabled)
                    Width = 130;
                else
                    Width = 200;
            }
            else
            {
                Width = 400;
            }

            // Anchors the window to the bottom-right of the screen. For example, a 1040 work area
            // gives Top = 1040 − 300 − 10 = 730.
            Top = System.Windows.SystemParameters.WorkArea.Height - this.Height - 10;
            Left = SystemParameters.PrimaryScreenWidth - Width;
        }


        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }
    }
}
