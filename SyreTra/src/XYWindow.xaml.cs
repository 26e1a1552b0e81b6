/*
 * Shows a CIE chromaticity chart on a canvas and lets the user set a point on it by typing x and
 * y, by typing a colour temperature, or by left-clicking the canvas. The point's x and y are also
 * shown for wherever the mouse is over the canvas. After each SetPoint call, the handlers read the
 * stored point back from CIEChart.ActualCie. Only a canvas click writes the point back to the view
 * model's XY.
 */
using GongSolutions.Wpf.DragDrop;
using Evvarix.CIEChart;
using Evvarix.Helpers;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Resources;
using Xceed.Wpf.Toolkit;

namespace SyreTra
{
    /// <summary>
    /// Interaction logic for XYWindow.xaml
    /// </summary>
    public partial class XYWindow : Window
    {
        public XYWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The chart is drawn once per load; Update then places the point taken from the view
            // model.
            CIEChart.DrawPlanck(cnvCIE);
            CIEChart.DrawPILedTriangle(cnvCIE);
            Update();
            SetWindowSizeAndPos();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        public void SetWindowSizeAndPos()
        {
            // Puts the window's bottom-right corner at the work area's bottom-right corner: for a
            // 1920x1040 work area and a 400x300 window, Top is 740 and Left is 1520.
            this.Top = SystemParameters.WorkArea.Height - this.Height;
            this.Left = SystemParameters.WorkArea.Width - this.Width;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Uses the preview event, so Escape closes the window whichever child has focus.
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void txtX_GotFocus(object sender, RoutedEventArgs e)
        {
            //Select the whole text
            (sender as TextBox).SelectAll();
        }

        private void txtX_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Values above 1 get "0" and the culture's decimal separator put in front of the
                // digits, after any minus sign, so typing 312 becomes 0.312 and -312 becomes -0.312.
                if (Math.Abs(float.Parse((sender as TextBox).Text)) > 1)
                {
                    (sender as TextBox).Text = (sender as TextBox).Text.Insert((sender as TextBox).Text.StartsWith("-") ? 1 : 0, "0" + System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
                }
                // Both boxes are parsed, not just the sender, so an unparsable value in either one
                // stops the update.
                Evvarix.CIEChart.CIEChart.SetPoint(cnvCIE, new CIECoords(float.Parse(this.txtX.Text), float.Parse(this.txtY.Text)));
                // The boxes are rewritten from the point the chart stored, rounded to three
                // decimals.
                this.txtX.Text = string.Format("{0:0.000}", CIEChart.ActualCie.x);
                this.txtY.Text = string.Format("{0:0.000}", CIEChart.ActualCie.y);
            }
            catch (Exception ex)
            {
                // On a parse or chart error the boxes keep the text as typed.
                System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK);
            }

        }

        private void txtCCT_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // Bad or empty temperature text is silently ignored, and the x and y boxes stay
                // unchanged.
                Evvarix.CIEChart.CIEChart.SetPoint(cnvCIE, Photometric.CCT2xy(double.Parse(this.txtCCT.Text)));
                this.txtX.Text = string.Format("{0:0.000}", CIEChart.ActualCie.x);
                this.txtY.Text = string.Format("{0:0.000}", CIEChart.ActualCie.y);
            }
            catch { }
        }
   
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                System.Windows.Point point = e.GetPosition((Canvas)sender);

                // The click's pixel position goes to the PointF overload, and the chart works out
                // x and y from it.
                CIEChart.SetPoint(cnvCIE, new System.Drawing.PointF((float)point.X, (float)point.Y));
                (this.DataContext as SyreTra.ViewModel.SyreTraViewModel).XY = new float[] { (float)CIEChart.ActualCie.x, (float)CIEChart.ActualCie.y };
            }
        }

        public void Update()
        {
            // DataContext must be a SyreTraViewModel. Any other or null context throws here.
            Evvarix.CIEChart.CIEChart.SetPoint(cnvCIE, new CIECoords((this.DataContext as SyreTra.ViewModel.SyreTraViewModel).X, (this.DataContext as SyreTra.ViewModel.SyreTraViewModel).Y));
        }

        private void cnvCIE_MouseMove(object sender, MouseEventArgs e)
        {
            System.Windows.Point point = e.GetPosition((Canvas)sender);
            // Used only for the hover labels; the chart's point is not moved.
            CIECoords _pos = Evvarix.CIEChart.CIEChart.PixelToXY(new System.Drawing.PointF((float)point.X, (float)point.Y));
            lblX.Content = string.Format("({0:0.000})", _pos.x);
            lblY.Content = string.Format("({0:0.000})", _pos.y);
        }


    }
}
