/*
 * Supplies the property-grid editor for a group list. It reads the ccd object and the list from
 * the parent element's data context. That context must be an ImageCaptureGroupData, or a
 * SceneDefinitionViewModel with a current scene or setting; otherwise the method returns null. The
 * returned window receives the list, and its Tag is bound to the property value.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using SyreTra.UserControls;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using PILEDControl;

namespace SyreTra
{
    public class SelectGroupsEditor : ITypeEditor
    {
        SelectGroupsWindow d;

        public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
        {
            ColorControlDeviceGroups ccd;
            IList<int> groups;
            if (propertyItem.ParentElement.DataContext is ImageCaptureGroupData)
            {
                
                ccd = (ColorControlDeviceGroups)(propertyItem.ParentElement.DataContext as ImageCaptureGroupData).Parent.ccd;
                groups = (propertyItem.ParentElement.DataContext as ImageCaptureGroupData).Groups;
            }
            else if(propertyItem.ParentElement.DataContext is SceneDefinitionViewModel)
            {
                ccd = (propertyItem.ParentElement.DataContext as SceneDefinitionViewModel)._ccd;
                var ds = propertyItem.ParentElement.DataContext as SceneDefinitionViewModel;
                // A current scene takes precedence over a current setting when both are set.
                if (ds.CurrentScene != null)
                    groups = ds.CurrentScene.Groups;
                else if (ds.CurrentSetting != null)
                    groups = ds.CurrentSetting.Groups;
                else
                    return null;
            }
            else
                return null;

            d = new SelectGroupsWindow(ccd);
            (d.DataContext as SelectedGroupsViewModel).AssociatedGroups = groups;

            Binding b = new Binding("Value");
            b.Source = propertyItem;
            b.ValidatesOnExceptions = true;
            b.ValidatesOnDataErrors = true;
            // Read-only properties get a one-way binding, so the editor cannot write the value
            // back.
            b.Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay;
            d.SetBinding(FrameworkElement.TagProperty, b);
            return d;
        }
    }
}
