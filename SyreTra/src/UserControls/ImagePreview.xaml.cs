using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SyreTra.UserControls
{
    /// <summary>
    /// Interaction logic for ImagePreview.xaml
    /// </summary>
    public partial class ImagePreview : Window
    {
        /// <summary>
        /// Only when true are the mouse handlers attached and the shape context menu enabled, so a
        /// window opened without setup is view-only.
        /// </summary>
        private bool _allowSetup;
        private Point _startPoint = new Point(-1, -1);
        private Shape _selectedArea;
        private bool _isAreaSelected;
        private CaptureAlgorithm _alg;
        /// <summary>
        /// Written from the frame event and read on the UI thread, so the one-time drawing of
        /// existing groups happens only on the first frame.
        /// </summary>
        private volatile bool _isFirstImage;

        private ImagePreviewViewModel vm;
        private Point? dragStart = null;

        /// <summary>
        /// One window per task is kept by ImagePreviewStatic; the view model takes the task and
        /// becomes the DataContext for the bindings.
        /// </summary>
        public ImagePreview(ImageCaptureTaskBase t, bool allowSetup)
        {
            InitializeComponent();
           
            _allowSetup = allowSetup;
            vm = new ImagePreviewViewModel(t);
            this.DataContext = vm;

            // The context menu lives in the window resources, outside the visual tree, so it does
            // not inherit the window DataContext and needs the view model set on it directly.
            vm.ShapeContextMenu = this.Resources["shapeContextMenu"] as ContextMenu;
            vm.ShapeContextMenu.DataContext = vm;
            vm.ShapeContextMenu.IsEnabled = false;

            mnuMainAdd.Visibility = Visibility.Hidden;

            if ( _allowSetup)
            {
                // Passing true for handledEventsToo makes these handlers run even when a child
                // such as the image or a shape has already marked the mouse event handled.
                this.AddHandler(Window.MouseUpEvent, new MouseButtonEventHandler(frameHolder_MouseUp), true);
                this.AddHandler(Window.MouseDownEvent, new MouseButtonEventHandler(frameHolder_MouseDown), true);
                this.AddHandler(Window.MouseMoveEvent, new MouseEventHandler(frameHolder_MouseMove), true);

                vm.ShapeContextMenu.IsEnabled = true;
                mnuMainAdd.Visibility = Visibility.Visible;
            }

            _isFirstImage = true;
        }

        /// <summary>
        /// Existing groups are drawn only after the first frame has arrived, because the canvas
        /// takes its size from the image's actual size.
        /// </summary>
        public void NewFrame(object Sender, BitmapImage img)
        {
            vm.ImageSource = img;
            if (_isFirstImage)
            {
                _isFirstImage = false;
                vm.DrawGroupData(cnvImage);
            }
        }


        private void frameHolder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // left mouse pressed
            if (e.LeftButton == MouseButtonState.Pressed && _allowSetup)
            {
                Point m = e.GetPosition(cnvImage);

                // Zero or negative coordinates lie outside the image canvas; a press over the Add
                // menu must not start drawing or moving.
                if ( m.X > 0 && m.Y >0 && !mnuMainAdd.IsMouseOver)
                { 
                    // if there is a shape on the position, then select it
                    HitTestResult ht = VisualTreeHelper.HitTest(cnvImage, m);
                    if (ht != null)
                    {
                        ImageCaptureGroupData grp = null;

                        if (ht.VisualHit is Shape)
                        {
                            // Each drawn shape and its label carry their group in Tag; a hit on
                            // anything else leaves grp null and nothing is selected.
                            grp = (ImageCaptureGroupData)(ht.VisualHit as Shape).Tag;
                        }
                        // it is possible that the Hit is the text from the shape
                        // in this case the Tag of the shape is needed
                        if (ht.VisualHit is TextBlock)
                        {
                            grp = (ImageCaptureGroupData)(ht.VisualHit as TextBlock).Tag;
                        }

                        // either there is a new shape at the position or there is the old one again.
                        // in both cases move the shape,so store the start position for move calculation
                        if (grp != null)
                        {
                            // dragStart being set is what puts MouseMove and MouseUp into move
                            // mode instead of draw mode.
                            dragStart = m;
                            vm.CurrentImageCaptureGroup = grp;
                            vm.CurrentImageCaptureGroup.CaptureMouse();
                            vm.HightLightSelectedGroup();
                            _startPoint = m;
                        }
                    }
                    else
                    {
                        // draw a new shape
                        _isAreaSelected = false;
                        // Capturing the mouse keeps move and up events arriving while the user
                        // drags past the canvas edge.
                        this.CaptureMouse();
                        _startPoint = m;
                    }
                }
            }
        }


        private void frameHolder_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _allowSetup)
            {
                // current mouse position
                Point m = e.GetPosition(cnvImage);

                //move a shape
                if (dragStart != null && dragStart.HasValue)
                {
                    // Move receives both the current point and the press point, so the offset is
                    // measured from where the drag began.
                    vm.CurrentImageCaptureGroup.Move(m, _startPoint);
                    Mouse.OverrideCursor = Cursors.Hand;
                }
                // draw a shape
                else if (_startPoint.X >= 0)
                {
                    Draw(m);
                }
            }
        }


        private void frameHolder_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // left mouse
                if (e.ChangedButton == MouseButton.Left)
                {

                    // in move mode. drop the shape at the current position
                    if (dragStart != null && dragStart.HasValue)
                    {
                        dragStart = null;
                        vm.CurrentImageCaptureGroup.ReleaseCapture();
                        // reset start pos
                        _startPoint = new System.Windows.Point(-1, -1);
                    }
                    // in draw mode. release mouse capture and add new shape to list of shapes
                    else if (_selectedArea != null && _isAreaSelected)
                    {
                        this.ReleaseMouseCapture();

                        // add new shape

                        double x = Convert.ToDouble(_selectedArea.GetValue(Canvas.LeftProperty));
                        double y = Convert.ToDouble(_selectedArea.GetValue(Canvas.TopProperty));

                        vm.AddGroup(new System.Windows.Point(x, y), _selectedArea, _alg);
                        // The dashed preview shape is removed because AddGroup draws the group
                        // itself.
                        cnvImage.Children.Remove(_selectedArea);

                        // reset draw bool
                        _isAreaSelected = false;
                        _startPoint = new System.Windows.Point(-1, -1);
                    }
                    // a press that drew nothing. release mouse capture and reset start pos too
                    else
                    {
                        this.ReleaseMouseCapture();
                        _startPoint = new System.Windows.Point(-1, -1);
                    }
                }
                else if (e.ChangedButton == MouseButton.Right)
                {
                    vm.ShowContextMenu();
                }

            }
            finally
            {
                // set cursor back to normal
                Mouse.OverrideCursor = null;
            }
        }



        /// <summary>
        /// Draws the controls when the button is pressed and the mouse moves 
        /// </summary>
        /// <param name="m">Point contains the current mouse position</param>
        private void Draw(Point m)
        {
            // remove the drawn object
            if (_selectedArea != null)
            {
                cnvImage.Children.Remove(_selectedArea);
            }

            // create the object that matches to the current alg
            if (_alg == CaptureAlgorithm.AVERAGE)
            {
                _selectedArea = new System.Windows.Shapes.Rectangle();
            }
            else if (_alg == CaptureAlgorithm.CIRCLE)
            {
                _selectedArea = new System.Windows.Shapes.Ellipse();
            }
            else if (_alg == CaptureAlgorithm.ELLIPSE)
            {
                _selectedArea = new System.Windows.Shapes.Ellipse();
            }
            else if (_alg == CaptureAlgorithm.POINT)
            {
                _selectedArea = new System.Windows.Shapes.Ellipse();
            }

            // calculate the dimension and position
            _selectedArea.Width = Math.Abs(_startPoint.X - m.X);
            _selectedArea.Height = Math.Abs(_startPoint.Y - m.Y);

            // position the left side
            if (m.X >= _startPoint.X)
            {
                _selectedArea.SetValue(Canvas.LeftProperty, _startPoint.X);
            }
            else
            {
                _selectedArea.SetValue(Canvas.LeftProperty, m.X);
            }

            // position the top 
            if (m.Y >= _startPoint.Y)
            {
                _selectedArea.SetValue(Canvas.TopProperty, _startPoint.Y);
            }
            else
            {
                _selectedArea.SetValue(Canvas.TopProperty, m.Y);
            }

            // format the shape
            SolidColorBrush brush = new SolidColorBrush();
            brush.Color = System.Windows.Media.Colors.Black;
            _selectedArea.StrokeThickness = 2;
            _selectedArea.Stroke = brush;
            _selectedArea.StrokeDashArray = new DoubleCollection { 2 };

            // add to canvas 
            cnvImage.Children.Add(_selectedArea);
            _isAreaSelected = true;
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            if ( e.Key == Key.Delete)
            {
                // The preview fields and the drag are cleared too, so a later mouse up does not add
                // a deleted preview again or drop the deleted group.
                vm.RemoveCurrentGroup();
                _selectedArea = null;
                _isAreaSelected = false;
                dragStart = null;
            }
        }

        private void miPoint_Click(object sender, RoutedEventArgs e)
        {
            // set all menu items to unchecked except the sender
            foreach (var item in ((sender as MenuItem).Parent as MenuItem).Items)
            {
                (item as MenuItem).IsChecked = false;
            }
            (sender as MenuItem).IsChecked = true;
            // The Tag values 0 to 3 in the XAML are cast straight to CaptureAlgorithm, so the menu
            // order must match the enum values.
            _alg = (CaptureAlgorithm)int.Parse((sender as MenuItem).Tag.ToString());
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            vm.CloseWindow();
        }
    }

    public sealed class ImagePreviewStatic
    {
        public Action CloseAction { get; set; }

        /// <summary>
        /// The tasks whose camera was connected for their preview window; closing that window
        /// disconnects it.
        /// </summary>
        public static HashSet<TaskBase> connectedTasks = new HashSet<TaskBase>();

        public static void ShowImagePreviewWindow(TaskBase ta, bool allowEdit)
        {
            if ( ta != null && ta is ImageCaptureTaskBase)
            {
                ImageCaptureTaskBase t = ta as ImageCaptureTaskBase;

                // The camera is connected here only if it was not already running, and the window
                // then owns the disconnect.
                if (t.VideoSource == null || !t.VideoSource.IsRunning)
                {
                    connectedTasks.Add(t);
                    t.Connect(t.USBMonikerString);
                    
                }

                ImagePreview ip = FindImagePreviewWindow(t);

                // A window that already exists is reused, so it is not subscribed to the frame
                // event a second time.
                if (ip == null)
                {
                    ip = new ImagePreview(t, allowEdit);
                    ip.Closed += PreviewWindowClosed;
                    t.NewVideoFrame += ip.NewFrame;
                }

                ip.Show();
            }
        }

        private static void PreviewWindowClosed(object sender, EventArgs e)
        {
            if ( sender is ImagePreview)
            {

                // only disconnect the camera if it was connected for the window. Otherwise its owner must close the camera itself
                if (connectedTasks.Remove(((sender as ImagePreview).DataContext as ImagePreviewViewModel).Task))
                {
                    ((sender as ImagePreview).DataContext as ImagePreviewViewModel).Task.Disconnect();
                }

                ((sender as ImagePreview).DataContext as ImagePreviewViewModel).Task.NewVideoFrame -= (sender as ImagePreview).NewFrame;
            }
        }

        /// <summary>
        /// Closed a ImagePreview Window if it exists for the given task. Each task can only have one ImagePreviewWindow.
        /// </summary>
        /// <param name="t">The task</param>
        public static void CloseImagePreviewWindow(TaskBase t)
        {
            if ( t != null)
            {
                foreach (System.Windows.Window wnd in System.Windows.Application.Current.Windows)
                {
                    // image previewWindow already open for the given task?
                    if (wnd is ImagePreview && ((wnd as ImagePreview).DataContext as ImagePreviewViewModel).Task == t)
                    {
                        (wnd as ImagePreview).Close();
                    }
                }
            }
        }

        /// <summary>
        /// Finds the preview window for a task
        /// </summary>
        /// <param name="t">The task</param>
        /// <returns></returns>
        private static ImagePreview FindImagePreviewWindow(TaskBase t)
        {
            if (t != null)
            {
                foreach (System.Windows.Window wnd in System.Windows.Application.Current.Windows)
                {
                    // image previewWindow already open for the given task?
                    if (wnd is ImagePreview && ((wnd as ImagePreview).DataContext as ImagePreviewViewModel).Task == t)
                    {
                        return wnd as ImagePreview;
                    }
                }

                return null;
            }

            return null;
        }
    }
}
