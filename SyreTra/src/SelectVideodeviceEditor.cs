/*
 * Supplies the property-grid editor for a video-device property by building a SelectVideoDevice
 * from the parent element's data context and binding its Tag to the property value, one-way when
 * read-only.
 */
using SyreTra.UserControls;
using System.Windows;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace SyreTra
{
    public class SelectVideodeviceEditor : ITypeEditor
    {
        SelectVideoDevice d;
        
        public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
        {
            // Null when the data context is a task, in which case the task path below ignores it;
            // any other context passes vm, possibly null, to the second constructor.
            var vm = propertyItem.ParentElement.DataContext as TaskSetupViewModel;

            // The task property window has the task itself as DataContext.
            if (propertyItem.ParentElement.DataContext is ImageCaptureTaskBase task)
                d = new SelectVideoDevice { AllowEdit = true, Task = task };
            else
                d = new SelectVideoDevice(vm, true, true);

            Binding b = new Binding("Value");
            b.Source = propertyItem;
            b.ValidatesOnExceptions = true;
            b.ValidatesOnDataErrors = true;
            b.Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay;
            d.SetBinding(FrameworkElement.TagProperty, b);
            return d;
        }
    }
}
