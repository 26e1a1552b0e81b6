// Stands in for Xceed.Wpf.Toolkit (Extended WPF Toolkit): PropertyGrid, WatermarkTextBox, CheckComboBox. Own code,
// written from the app's callers (TaskSetupWindow, XYWindow, TimesEditor, the property windows, the ITypeEditors).
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A text box that shows <see cref="Watermark"/> as a grey hint while its text is empty.
    /// </summary>
    public class WatermarkTextBox : TextBox
    {
        /// <summary>The hint shown while the text is empty.</summary>
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register("Watermark", typeof(object), typeof(WatermarkTextBox),
            new PropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).UpdateHint()));
        /// <summary>The hint shown while the text is empty.</summary>
        public object Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }

        /// <summary>Shows or hides the hint.</summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            UpdateHint();
        }

        private void UpdateHint()
        {
            if (string.IsNullOrEmpty(Text) && Watermark != null)
                Background = new VisualBrush(new TextBlock { Text = Watermark.ToString(), Foreground = Brushes.Gray, Margin = new Thickness(3, 0, 0, 0) })
                    { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center };
            else
                ClearValue(BackgroundProperty);
        }
    }

    /// <summary>
    /// Items to tick, in a row; <see cref="SelectedValue"/> holds the ticked items' <see cref="ValueMemberPath"/> values
    /// joined by commas (e.g. "1,3").
    /// </summary>
    public class CheckComboBox : ItemsControl
    {
        /// <summary>The ticked items' values, joined by commas; binds two-way.</summary>
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register("SelectedValue", typeof(string), typeof(CheckComboBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((CheckComboBox)d).Tick()));
        /// <summary>The ticked items' values, joined by commas.</summary>
        public string SelectedValue { get => (string)GetValue(SelectedValueProperty); set => SetValue(SelectedValueProperty, value); }
        /// <summary>The item property that gives an item's value.</summary>
        public string ValueMemberPath { get; set; }

        public CheckComboBox()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        }

        private string ValueOf(object item) => Convert.ToString(ValueMemberPath == null ? item : item.GetType().GetProperty(ValueMemberPath).GetValue(item));

        private bool Ticked(object item) => (SelectedValue ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(ValueOf(item));

        private void Tick()
        {
            foreach (var item in Items)
                if (ItemContainerGenerator.ContainerFromItem(item) is CheckBox cb)
                    cb.IsChecked = Ticked(item);
        }

        protected override DependencyObject GetContainerForItemOverride() => new CheckBox { Margin = new Thickness(0, 0, 8, 0) };

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var cb = (CheckBox)element;
            cb.IsChecked = Ticked(item);
            cb.Click += (s, e) => SelectedValue = string.Join(",", Items.Cast<object>()
                .Where(i => (ItemContainerGenerator.ContainerFromItem(i) as CheckBox)?.IsChecked == true).Select(ValueOf));
        }
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>Handler of <see cref="PropertyGrid.PreparePropertyItem"/>.</summary>
    public delegate void PropertyItemEventHandler(object sender, PropertyItemEventArgs e);

    /// <summary>
    /// Arguments of <see cref="PropertyGrid.PreparePropertyItem"/>; <see cref="Item"/> is the prepared <see cref="PropertyItem"/>.
    /// </summary>
    public class PropertyItemEventArgs : RoutedEventArgs
    {
        /// <summary>Creates the arguments.</summary>
        public PropertyItemEventArgs(RoutedEvent routedEvent, object source, object item) : base(routedEvent, source)
        {
            Item = item;
        }
        /// <summary>The prepared item.</summary>
        public object Item { get; }
    }

    /// <summary>
    /// One row of a <see cref="PropertyGrid"/>: <see cref="Value"/> is bound two way to the property of the selected object.
    /// </summary>
    public class PropertyItem : Control
    {
        /// <summary>The property value; writing it writes the property.</summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(PropertyItem));
        /// <summary>The property value; writing it writes the property.</summary>
        public object Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        /// <summary>The grid that shows the item.</summary>
        public FrameworkElement ParentElement { get; internal set; }
        /// <summary>True when the property cannot be written.</summary>
        public bool IsReadOnly { get; internal set; }
        /// <summary>The [DisplayName] of the property, else its name.</summary>
        public string DisplayName { get; set; }
        /// <summary>The control that edits the value; a PreparePropertyItem handler may replace it.</summary>
        public FrameworkElement Editor { get; set; }
    }

    /// <summary>
    /// Lists the public properties of <see cref="SelectedObject"/> in [PropertyOrder] order, each with an editor: the
    /// ITypeEditor named by its [Editor] attribute, else a check box (bool), a combo box (enum) or a text box.
    /// </summary>
    public class PropertyGrid : UserControl
    {
        /// <summary>The object whose properties are shown.</summary>
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register("SelectedObject", typeof(object), typeof(PropertyGrid),
            new PropertyMetadata(null, (d, e) => ((PropertyGrid)d).Build()));
        /// <summary>The object whose properties are shown.</summary>
        public object SelectedObject { get => GetValue(SelectedObjectProperty); set => SetValue(SelectedObjectProperty, value); }

        /// <summary>Raised for each item once its default or type editor exists.</summary>
        public static readonly RoutedEvent PreparePropertyItemEvent = EventManager.RegisterRoutedEvent("PreparePropertyItem", RoutingStrategy.Bubble, typeof(PropertyItemEventHandler), typeof(PropertyGrid));
        /// <summary>Raised for each item once its default or type editor exists.</summary>
        public event PropertyItemEventHandler PreparePropertyItem { add => AddHandler(PreparePropertyItemEvent, value); remove => RemoveHandler(PreparePropertyItemEvent, value); }

        private void Build()
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            object o = SelectedObject;
            if (o == null)
                return;
            var props = TypeDescriptor.GetProperties(o).Cast<PropertyDescriptor>().Where(p => p.IsBrowsable)
                .OrderBy(p => (p.Attributes[typeof(PropertyOrderAttribute)] as PropertyOrderAttribute)?.Order ?? int.MaxValue).ThenBy(p => p.DisplayName);
            foreach (PropertyDescriptor pd in props)
            {
                PropertyItem item = new PropertyItem { ParentElement = this, IsReadOnly = pd.IsReadOnly, DisplayName = pd.DisplayName };
                BindingOperations.SetBinding(item, PropertyItem.ValueProperty, new Binding(pd.Name) { Source = o, Mode = pd.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay });
                item.Editor = TypeEditor(pd, item) ?? DefaultEditor(pd, o);
                RaiseEvent(new PropertyItemEventArgs(PreparePropertyItemEvent, this, item));
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock label = new TextBlock { Text = item.DisplayName, Margin = new Thickness(4, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
                if (!string.IsNullOrEmpty(pd.Description))
                    label.ToolTip = pd.Description;
                Grid.SetRow(label, grid.RowDefinitions.Count - 1);
                grid.Children.Add(label);
                if (item.Editor == null)
                    continue;
                item.Editor.Margin = new Thickness(2);
                Grid.SetRow(item.Editor, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(item.Editor, 1);
                grid.Children.Add(item.Editor);
            }
        }

        private static FrameworkElement TypeEditor(PropertyDescriptor pd, PropertyItem item)
        {
            string name = (pd.Attributes[typeof(EditorAttribute)] as EditorAttribute)?.EditorTypeName;
            Type t = name == null ? null : Type.GetType(name);
            if (t == null || !typeof(ITypeEditor).IsAssignableFrom(t))
                return null;
            try
            {
                return ((ITypeEditor)Activator.CreateInstance(t)).ResolveEditor(item);
            }
            catch (Exception)
            {
                return null; // an editor that does not fit the grid's DataContext leaves the default editor
            }
        }

        private static FrameworkElement DefaultEditor(PropertyDescriptor pd, object o)
        {
            Binding b = new Binding(pd.Name) { Source = o, Mode = pd.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay, ValidatesOnExceptions = true };
            Type t = Nullable.GetUnderlyingType(pd.PropertyType) ?? pd.PropertyType;
            FrameworkElement editor;
            if (t == typeof(bool))
            {
                editor = new CheckBox { IsEnabled = !pd.IsReadOnly, VerticalAlignment = VerticalAlignment.Center };
                editor.SetBinding(CheckBox.IsCheckedProperty, b);
            }
            else if (t.IsEnum)
            {
                // Names that share a value (the app's enums have aliases) are listed once.
                editor = new ComboBox { ItemsSource = Enum.GetValues(t).Cast<object>().Distinct().ToList(), IsEnabled = !pd.IsReadOnly };
                editor.SetBinding(ComboBox.SelectedItemProperty, b);
            }
            else
            {
                bool ro = pd.IsReadOnly || !pd.Converter.CanConvertFrom(typeof(string));
                b.Mode = ro ? BindingMode.OneWay : BindingMode.TwoWay;
                editor = new TextBox { IsReadOnly = ro };
                editor.SetBinding(TextBox.TextProperty, b);
            }
            return editor;
        }
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
    /// <summary>
    /// A custom editor named by a property's [Editor] attribute; it returns the control for the item, or null.
    /// </summary>
    public interface ITypeEditor
    {
        /// <summary>Creates the editing control for <paramref name="propertyItem"/>.</summary>
        FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem);
    }
}

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    /// <summary>
    /// The position of a property in the <see cref="Xceed.Wpf.Toolkit.PropertyGrid.PropertyGrid"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PropertyOrderAttribute : Attribute
    {
        /// <summary>Sets the position.</summary>
        public PropertyOrderAttribute(int order)
        {
            Order = order;
        }
        /// <summary>The position; lower comes first.</summary>
        public int Order { get; }
    }
}
