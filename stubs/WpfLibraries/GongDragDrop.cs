// Stands in for GongSolutions.Wpf.DragDrop (gong-wpf-dragdrop). Own code, written from the app's callers
// (NetworkSetupViewModel, SceneDefinitionViewModel, LoadImageViewModel and the windows that host them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// A drag started from an items control; the same instance lives from the first DragOver to the Drop.
    /// </summary>
    public interface IDragInfo
    {
        /// <summary>The effect a drop handler chose; handlers use it to carry the choice from DragOver to Drop.</summary>
        DragDropEffects Effects { get; set; }
        /// <summary>The dragged item, or a typed list of the selected items when several are dragged.</summary>
        object Data { get; }
    }

    /// <summary>
    /// Where and what is being dropped.
    /// </summary>
    public interface IDropInfo
    {
        /// <summary>The dragged data; for a drag from outside (e.g. files from the shell) the raw DataObject.</summary>
        object Data { get; }
        /// <summary>The drag that started in this application, else null.</summary>
        IDragInfo DragInfo { get; }
        /// <summary>The effect to show and to drop with.</summary>
        DragDropEffects Effects { get; set; }
        /// <summary>A text describing the destination.</summary>
        string DestinationText { get; set; }
        /// <summary>The element marked as drop target.</summary>
        UIElement VisualTarget { get; }
        /// <summary>The data item under the mouse, or null.</summary>
        object TargetItem { get; }
        /// <summary>The insert position among the siblings of the target item.</summary>
        int InsertIndex { get; }
    }

    /// <summary>
    /// A drop handler, set with <see cref="DragDrop.DropHandlerProperty"/>.
    /// </summary>
    public interface IDropTarget
    {
        /// <summary>Called on every mouse move over the target; sets <see cref="IDropInfo.Effects"/>.</summary>
        void DragOver(IDropInfo dropInfo);
        /// <summary>Called when the data is dropped.</summary>
        void Drop(IDropInfo dropInfo);
    }

    /// <summary>
    /// Attached properties that make items controls drag sources and elements drop targets.
    /// </summary>
    public static class DragDrop
    {
        #region nested types
        private class DragInfo : IDragInfo
        {
            public DragDropEffects Effects { get; set; } = DragDropEffects.Copy | DragDropEffects.Move;
            public object Data { get; set; }
        }

        private class DropInfo : IDropInfo
        {
            public object Data { get; set; }
            public IDragInfo DragInfo { get; set; }
            public DragDropEffects Effects { get; set; }
            public string DestinationText { get; set; }
            public UIElement VisualTarget { get; set; }
            public object TargetItem { get; set; }
            public int InsertIndex { get; set; }
        }

        private class DefaultHandler : IDropTarget
        {
            public void DragOver(IDropInfo dropInfo)
            {
                dropInfo.Effects = dropInfo.DragInfo == null || !(dropInfo.VisualTarget is ItemsControl) ? DragDropEffects.None
                    : Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? DragDropEffects.Copy : DragDropEffects.Move;
            }

            public void Drop(IDropInfo dropInfo) { } // the app's handlers do their own drops
        }
        #endregion

        #region fields
        private const string Format = "GongSolutions.Wpf.DragDrop";
        private static DragInfo _drag;
        private static Point _start;
        private static object _pressedItem;
        private static bool _keptSelection;
        #endregion

        #region properties
        /// <summary>The handler used when an element has no <see cref="DropHandlerProperty"/>: Move, or Copy with Ctrl.</summary>
        public static IDropTarget DefaultDropHandler { get; } = new DefaultHandler();

        /// <summary>Makes an items control a drag source.</summary>
        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop),
            new PropertyMetadata(false, (d, e) => Hook((UIElement)d, (bool)e.NewValue, (UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(SourceDown)),
                (UIElement.PreviewMouseMoveEvent, new MouseEventHandler(SourceMove)), (UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(SourceUp)))));
        /// <summary>Sets <see cref="IsDragSourceProperty"/>.</summary>
        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);

        /// <summary>Makes an element a drop target.</summary>
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop),
            new PropertyMetadata(false, (d, e) =>
            {
                ((UIElement)d).AllowDrop = (bool)e.NewValue;
                Hook((UIElement)d, (bool)e.NewValue, (UIElement.PreviewDragEnterEvent, new DragEventHandler(TargetDragOver)),
                    (UIElement.PreviewDragOverEvent, new DragEventHandler(TargetDragOver)), (UIElement.PreviewDropEvent, new DragEventHandler(TargetDrop)));
            }));
        /// <summary>Sets <see cref="IsDropTargetProperty"/>.</summary>
        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);

        /// <summary>The handler of drops on an element.</summary>
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));
        /// <summary>Gets <see cref="DropHandlerProperty"/>.</summary>
        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);
        /// <summary>Sets <see cref="DropHandlerProperty"/>.</summary>
        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);
        #endregion

        #region drag source
        private static void Hook(UIElement e, bool on, params (RoutedEvent ev, Delegate handler)[] handlers)
        {
            foreach (var h in handlers)
            {
                e.RemoveHandler(h.ev, h.handler);
                if (on)
                    e.AddHandler(h.ev, h.handler);
            }
        }

        private static void SourceDown(object sender, MouseButtonEventArgs e)
        {
            _start = e.GetPosition((IInputElement)sender);
            _pressedItem = ContainerAt(e.OriginalSource as DependencyObject, out ItemsControl owner) is DependencyObject c ? owner.ItemContainerGenerator.ItemFromContainer(c) : null;
            // a press on one of several selected items keeps the selection, so that all of them can be dragged
            IList selected = (sender as ListBox)?.SelectedItems;
            _keptSelection = selected != null && selected.Count > 1 && selected.Contains(_pressedItem) && Keyboard.Modifiers == ModifierKeys.None;
            e.Handled = _keptSelection;
        }

        private static void SourceUp(object sender, MouseButtonEventArgs e)
        {
            if (_keptSelection && _pressedItem != null)
                ((ListBox)sender).SelectedItem = _pressedItem;
            _keptSelection = false;
        }

        private static void SourceMove(object sender, MouseEventArgs e)
        {
            Vector d = e.GetPosition((IInputElement)sender) - _start;
            if (_pressedItem == null || e.LeftButton != MouseButtonState.Pressed
                || (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance))
                return;
            IList selected = (sender as ListBox)?.SelectedItems;
            object data = _pressedItem;
            if (selected != null && selected.Count > 1 && selected.Contains(_pressedItem))
            {
                // a list typed by the items' common type, so that handlers can test e.g. "is List<T>"
                Type t = _pressedItem.GetType();
                while (!selected.Cast<object>().All(t.IsInstanceOfType))
                    t = t.BaseType;
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(t));
                foreach (object o in selected)
                    list.Add(o);
                data = list;
            }
            _pressedItem = null;
            _keptSelection = false;
            _drag = new DragInfo { Data = data };
            try
            {
                System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(Format, Format), DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                _drag = null;
            }
        }
        #endregion

        #region drop target
        /// <summary>
        /// The item container that holds <paramref name="d"/>, and the items control that owns the container.
        /// </summary>
        private static FrameworkElement ContainerAt(DependencyObject d, out ItemsControl owner)
        {
            for (owner = null; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                owner = ItemsControl.ItemsControlFromItemContainer(d);
                if (owner != null && d is FrameworkElement fe)
                    return fe;
            }
            return null;
        }

        private static DropInfo MakeDropInfo(object sender, DragEventArgs e)
        {
            UIElement target = (UIElement)sender;
            IDragInfo drag = e.Data.GetDataPresent(Format) ? _drag : null;
            DropInfo info = new DropInfo { VisualTarget = target, DragInfo = drag, Data = drag != null ? drag.Data : e.Data, InsertIndex = (target as ItemsControl)?.Items.Count ?? 0 };
            FrameworkElement c = ContainerAt(e.OriginalSource as DependencyObject, out ItemsControl owner);
            if (c != null)
            {
                info.TargetItem = owner.ItemContainerGenerator.ItemFromContainer(c);
                FrameworkElement header = (c as TreeViewItem)?.Template.FindName("PART_Header", c) as FrameworkElement ?? c;
                info.InsertIndex = owner.ItemContainerGenerator.IndexFromContainer(c) + (e.GetPosition(header).Y > header.ActualHeight / 2 ? 1 : 0);
            }
            return info;
        }

        private static void TargetDragOver(object sender, DragEventArgs e)
        {
            DropInfo info = MakeDropInfo(sender, e);
            (GetDropHandler((UIElement)sender) ?? DefaultDropHandler).DragOver(info);
            e.Effects = info.Effects;
            e.Handled = true;
        }

        private static void TargetDrop(object sender, DragEventArgs e)
        {
            DropInfo info = MakeDropInfo(sender, e);
            (GetDropHandler((UIElement)sender) ?? DefaultDropHandler).Drop(info);
            e.Handled = true;
        }
        #endregion
    }
}
