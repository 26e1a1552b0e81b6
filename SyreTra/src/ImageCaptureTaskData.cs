/*
 * Lets a user place, edit and draw rectangular, circular, elliptical or point capture areas over
 * an image on a WPF canvas. RectEditor and TimesEditor plug custom controls into the Xceed
 * PropertyGrid. ImageCaptureTaskData holds the list of areas and the task-wide settings.
 * ImageCaptureGroupData holds one area's settings and its latest measurement results. Draw must
 * run first to create the area's shape and label; Move, Highlight and the mouse-capture calls then
 * act on them, and ReleaseCapture writes the dragged position back into Rect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Evvarix.Helpers;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows.Input;
using System.Windows.Shapes;
using System.ComponentModel;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using Newtonsoft.Json;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using SyreTra.UserControls;
using Color = System.Windows.Media.Color;
using PILEDControl;
using System.Drawing;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Application = System.Windows.Application;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace SyreTra
{
    /// <summary>
    /// The grid calls ResolveEditor for each property marked with this editor. The group being
    /// edited is found either as the view model's current group or as the row's own data context.
    /// </summary>
    public class RectEditor : ITypeEditor
    {
        /// <summary>
        /// Holds only the most recently created control, because each ResolveEditor call replaces
        /// it.
        /// </summary>
        RectEditorControl editor = null;

        public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
        {
            ImageCaptureGroupData icgd = null;
            // Any data context other than these two yields no editor.
            if (propertyItem.ParentElement.DataContext is TaskSetupViewModel)
            {
                icgd = (propertyItem.ParentElement.DataContext as TaskSetupViewModel).CurrentImageCaptureGroup;
            }
            else if (propertyItem.ParentElement.DataContext is ImageCaptureGroupData)
            {
                icgd = (ImageCaptureGroupData)propertyItem.ParentElement.DataContext;
            }
            else
                return null;
            // The control starts from the group's current Rect. The binding below ties its Tag to
            // the property item's Value, so the control's edits reach the property.
            editor = new RectEditorControl(icgd.Rect);

            Binding binding = new Binding("Value");
            binding.Source = propertyItem;
            binding.ValidatesOnExceptions = true;
            binding.ValidatesOnDataErrors = true;
            // Read-only properties bind one way, so the control can show the value but cannot
            // write it back.
            binding.Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay;
            BindingOperations.SetBinding(editor, FrameworkElement.TagProperty, binding);

            return editor;
        }

    }

    /// <summary>
    /// Gets the whole task rather than one property value and sets no binding; it is used only when
    /// the row's data context is a task.
    /// </summary>
    public class TimesEditor : ITypeEditor
    {
        TimesEditorControl editor = null;

        public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
        {
            ImageCaptureTaskBase task = null;
            if (propertyItem.ParentElement.DataContext is ImageCaptureTaskBase)
            {
                task = (ImageCaptureTaskBase)propertyItem.ParentElement.DataContext;
            }
            else
                return null;
            editor = new TimesEditorControl(task);
            return editor;
        }

    }

    /// <summary>
    /// The top-level object that is saved: the areas plus Url, USBMonikerString and NeutralCCT.
    /// </summary>
    public class ImageCaptureTaskData
    {
        public ObservableCollection<ImageCaptureGroupData> GroupData { get; set; }

        public string Url;
        public string USBMonikerString;
        public int NeutralCCT;

        public ImageCaptureTaskData()
        {
            GroupData = new ObservableCollection<ImageCaptureGroupData>();
            // A new task defaults to a neutral CCT of 4000.
            NeutralCCT = 4000;
        }
    }

    /// <summary>
    /// One capture area. The attributes set how each property is labelled, ordered and edited in
    /// the property grid. The fields marked JsonIgnore hold runtime state that is not saved.
    /// </summary>
    public class ImageCaptureGroupData
    {
        /// <summary>
        /// Kept out of JSON, so the link back to the owning task is not saved with the group.
        /// </summary>
        [JsonIgnore]
        public ImageCaptureTaskBase Parent;


        public int ID { get; set; }

        [DisplayName("Name")]
        [Description("Name of Area/Group")]
        [PropertyOrder(0)]
        public string Name { get; set; }

        [DisplayName("Algorithm Type")]
        [Description("For which type of area the CCT shall be calculated")]
        [PropertyOrder(1)]
        public CaptureAlgorithm Algorithm { get; set; }

        [DisplayName("PILED Mode")]
        [Description("Which PI-LED mode shall be used (CCT, xy, RGB)")]
        [PropertyOrder(2)]
        public PILEDControl.PILEDMode PILEDMode { get; set; }

        [DisplayName("Brightness")]
        [Description("select brightness that will be set (0-255)")]
        [PropertyOrder(3)]
        public byte Brightness { get; set; }

        /// <summary>
        /// Uses the same PropertyOrder value as Brightness.
        /// </summary>
        [DisplayName("Groups")]
        [Description("Select light groups used")]
        [Editor(typeof(SelectGroupsEditor), typeof(SelectGroupsEditor))]
        [PropertyOrder(3)]
        public IList<int> Groups { get; set; }


        [DisplayName("Rectangle")]
        [Description("Coordinates of Rectangle/Circle/Point")]
        [Editor(typeof(RectEditor), typeof(RectEditor))]
        [PropertyOrder(4)]
        public Rectangle Rect { get; set; }

        [DisplayName("Random Points")]
        [Description("Nr of random points to calculate\r\n(only relevant for \"Algorithm Type=RANDOM\")")]
        [PropertyOrder(5)]
        public ushort RandPoints { get; set; }



        //Runtime variables
        private Shape _shape;
        /// <summary>
        /// Both are null until Draw runs. Move and CaptureMouse check for this; Highlight does not.
        /// </summary>
        private TextBlock _lbl;

        /// <summary>
        /// The latest measured values for this area, not saved to JSON.
        /// </summary>
        [JsonIgnoreAttribute]
        public RGB ActualRGB;
        [JsonIgnoreAttribute]
        public CCTDuv ActualCCTDuv;
        [JsonIgnoreAttribute]
        public CIECoords ActualCIECoords;
        [JsonIgnoreAttribute]
        public StringBuilder LogString;

        /// <summary>
        /// Raised from MyMouseEnter with the shape as sender; the shape's Tag leads back to this
        /// group.
        /// </summary>
        public event MouseEventHandler MouseEnter;



        public ImageCaptureGroupData(int _id,ImageCaptureTaskBase _Parent)
        {
            ID = _id;
            Parent = _Parent;
            Name = "New Area " + _id;
            Groups = new List<int>();
            // Each new area is placed along the diagonal by its id, so id 2 starts at (60,60) with
            // a size of 20x20.
            Rect = new Rectangle(_id * 30, _id * 30, 20, 20);
            Algorithm = CaptureAlgorithm.RECT;
            PILEDMode = PILEDControl.PILEDMode.CCT;
            Brightness = 255;

            ActualRGB = new RGB(0, 0, 0);
            ActualCCTDuv.CCT = 4000;
            // The starting CIE coordinates come from the 4000 K set just above.
            ActualCIECoords = Photometric.CCT2xy(ActualCCTDuv.CCT);
            LogString = new StringBuilder(100);
        }

        public void Draw(Canvas c,
            MouseButtonEventHandler MouseDown,
            MouseButtonEventHandler MouseUp,
            MouseEventHandler MouseEnter)

        {
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => Draw(c, MouseDown, MouseUp, MouseEnter));
                return;
            }
        }
        /// <summary>
        /// Switches to the UI thread if needed, then creates a new shape and label on every call.
        /// Each call overwrites the stored references, so Remove later takes away only the most
        /// recent pair.
        /// </summary>
        public void Draw(Canvas c)
        {
            if (!Application.Current.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() => Draw(c));
                return;
            }
            _lbl = new TextBlock();
            // The four known algorithms create their own shape; any other value is drawn as a
            // rectangle.
            if (Algorithm == CaptureAlgorithm.RECT)
                _shape = new System.Windows.Shapes.Rectangle();
            else if (Algorithm == CaptureAlgorithm.CIRCLE)
                _shape = new System.Windows.Shapes.Ellipse();
            else if (Algorithm == CaptureAlgorithm.POINT)
                _shape = new Ellipse();
            else if (Algorithm == CaptureAlgorithm.ELLIPSE)
                _shape = new System.Windows.Shapes.Ellipse();
            else
                _shape = new System.Windows.Shapes.Rectangle();
            _shape.Tag = this;
            _shape.Height = Rect.Height;
            _shape.Width = Rect.Width;
            // A CIRCLE takes its height as its width, so a 40x20 Rect is drawn as a 20x20 circle.
            // POINT and ELLIPSE keep both sides.
            if (Algorithm == CaptureAlgorithm.CIRCLE) _shape.Width = _shape.Height;
            _shape.SetValue(Canvas.LeftProperty, (double)Rect.Left);
            _shape.SetValue(Canvas.TopProperty, (double)Rect.Top);
            _shape.MouseEnter += MyMouseEnter;
            SolidColorBrush brush = new SolidColorBrush();
            brush.Color = Colors.Yellow;
            _shape.StrokeThickness = 2;
            _shape.Stroke = brush;
            SolidColorBrush bf = new SolidColorBrush();
            bf.Color = Colors.Yellow;
            _shape.Fill = bf;
            // The fill is semi-transparent, so the image under the area stays visible.
            _shape.Opacity = 0.4;
            _lbl.Tag = this;
            _lbl.Text = Name;
            _lbl.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 0));
            // The label sits at the shape's top-left corner.
            _lbl.SetValue(Canvas.LeftProperty, (double)Rect.Left);
            _lbl.SetValue(Canvas.TopProperty, (double)Rect.Top);

            c.Children.Add(_shape);
            c.Children.Add(_lbl);
        }

        private void MyMouseEnter(object sender, MouseEventArgs e)
        {
            if (MouseEnter != null)
                MouseEnter(sender, e);
        }



        /// <summary>
        /// Moves the shape by the drag offset measured from the stored Rect, not from where the
        /// shape is now. Left and top are clamped at 0, so with Left 10, start.X 100 and actual.X
        /// 80 the result is -10, which becomes 0. Rect itself stays the same until ReleaseCapture.
        /// </summary>
        public void Move(Point actual, Point start)
        {
            if (_shape != null)
            {
                double l = Rect.Left + actual.X - start.X; if (l < 0) l = 0;
                double t = Rect.Top + actual.Y - start.Y; if (t < 0) t = 0;
                Canvas.SetLeft(_shape, l);
                Canvas.SetTop(_shape, t);
                if (_lbl != null)
                {
                    Canvas.SetLeft(_lbl, l);
                    Canvas.SetTop(_lbl, t);
                }
            }
        }
        /// <summary>
        /// Red marks the highlighted area and yellow restores the colours Draw uses, for both
        /// stroke and fill.
        /// </summary>
        public void Highlight(bool highlight)
        {
            SolidColorBrush brush = new SolidColorBrush();
            SolidColorBrush bf = new SolidColorBrush();
            if (highlight)
            {
                brush.Color = Colors.Red;
                bf.Color = Colors.Red;
            }
            else
            {
                brush.Color = Colors.Yellow;
                bf.Color = Colors.Yellow;
            }

            _shape.Stroke = brush;
            _shape.Fill = bf;
        }
        /// <summary>
        /// Takes the shape and label off the given canvas; the references are kept.
        /// </summary>
        public void Remove(Canvas c)
        {
            c.Children.Remove(_shape);
            c.Children.Remove(_lbl);
        }

        public void CaptureMouse()
        {
            if (_shape != null)
                _shape.CaptureMouse();
        }
        /// <summary>
        /// Saves the drag result only if the shape still holds the mouse capture. Convert.ToInt32
        /// rounds the canvas position to the nearest even number, so 10.5 becomes 10. ActualWidth
        /// and ActualHeight are truncated.
        /// </summary>
        public void ReleaseCapture()
        {
            if (_shape != null)
                if (_shape.IsMouseCaptured)
                {
                    _shape.ReleaseMouseCapture();
                    int x = Convert.ToInt32(_shape.GetValue(Canvas.LeftProperty));
                    int y = Convert.ToInt32(_shape.GetValue(Canvas.TopProperty));
                    // The size comes from the drawn shape, so after a drag a CIRCLE's Rect width
                    // becomes equal to its height.
                    Rect = new Rectangle(x, y, (int)_shape.ActualWidth, (int)_shape.ActualHeight);
                }
        }
    }
}
