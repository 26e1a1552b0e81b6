/*
 * Code-behind for the task setup wizard window. It creates the view model, passes it three of the
 * window's controls and a close action, then sizes the window and places it at the bottom right of
 * the work area. It also filters digit input, closes on Escape and calls the view model's
 * CloseWindow when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace SyreTra
{
    /// <summary>
    /// Interaction logic for TaskSetupWizard.xaml
    /// </summary>
    public partial class TaskSetupWizard : Window
    {
        private TaskSetupWizardViewModel dc;
        public TaskSetupWizard()
        {
            InitializeComponent();

            dc = new TaskSetupWizardViewModel();

            dc.ucSelectVideoDevice = ucSelectVideoDevice;
            dc.ucSelectGroupsWindow = ucSelectGroupsWindow;
            dc.ucTimesEditorControl = ucTimesEditorControl;

            this.DataContext = dc;


            // The default close action is only set when none is present.
            if (dc.CloseAction == null)
                dc.CloseAction = new Action(() => this.Close());

        }

        #region window event handler
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            (this.DataContext as TaskSetupWizardViewModel).ViewName = "GridView";
            SetWindowSizeAndPos();
        }

        public void SetWindowSizeAndPos()
        {
            // The list is measured here, since ActualWidth stays zero until the first layout pass.
            lbSteps.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The window width comes from the measured list width. A list measured at 180 gives
            // ListboxWidth 200 and a window width of 240 plus GroupboxWidth.
            dc.ListboxWidth =(int) lbSteps.DesiredSize.Width+20;
            this.Width = dc.ListboxWidth + dc.GroupboxWidth + 40;
            // The window is placed 10 pixels above the bottom of the work area and flush with its
            // right edge.
            this.Top = SystemParameters.WorkArea.Height - this.Height - 10;
            this.Left = SystemParameters.WorkArea.Width - this.Width;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }
        #endregion

        private void txtGroupID_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the last character of the input is tested. Non-numeric characters are rejected
            // by marking the event handled.
            if (!char.IsNumber(e.Text, e.Text.Length-1))
            {
                e.Handled = true;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Every close path runs CloseWindow, including Escape and the close action.
            dc.CloseWindow();
        }
    }
}
