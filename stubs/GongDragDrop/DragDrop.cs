// Stand-in for gong-wpf-dragdrop: the drag source and drop target interfaces the config tool
// implements, default handlers that move the dragged items within a list, and the attached
// properties that make an items control a drag source or drop target for those handlers.
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:gong-wpf-dragdrop", "GongSolutions.Wpf.DragDrop")]

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        object Data { get; set; }
        IEnumerable SourceCollection { get; }
        DragDropEffects Effects { get; set; }
    }

    public interface IDropInfo
    {
        object Data { get; }
        IDragInfo DragInfo { get; }
        IEnumerable TargetCollection { get; }
        int InsertIndex { get; }
        DragDropEffects Effects { get; set; }
        Type DropTargetAdorner { get; set; }
    }

    public interface IDragSource
    {
        void StartDrag(IDragInfo dragInfo);
        bool CanStartDrag(IDragInfo dragInfo);
        void Dropped(IDropInfo dropInfo);
        void DragCancelled();
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    public static class DropTargetAdorners
    {
        public static Type Insert { get { return typeof(DropTargetAdorners); } }
    }

    public class DefaultDragHandler
    {
        public virtual void StartDrag(IDragInfo dragInfo)
        {
            dragInfo.Effects = dragInfo.Data != null ? DragDropEffects.Move : DragDropEffects.None;
        }
    }

    public class DefaultDropHandler
    {
        public static IEnumerable ExtractData(object data)
        {
            return data is IEnumerable && !(data is string) ? (IEnumerable)data : Enumerable.Repeat(data, 1);
        }

        public virtual void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo.DragInfo != null && dropInfo.TargetCollection is IList)
            {
                dropInfo.Effects = DragDropEffects.Move;
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            }
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            var target = dropInfo.TargetCollection as IList;
            var source = dropInfo.DragInfo.SourceCollection as IList;
            int insertIndex = dropInfo.InsertIndex;
            foreach (var item in ExtractData(dropInfo.Data).Cast<object>().ToList())
            {
                int index = source.IndexOf(item);
                if (index != -1)
                {
                    source.RemoveAt(index);
                    if (source == target && index < insertIndex) insertIndex--;
                }
                target.Insert(insertIndex++, item);
            }
        }
    }

    /// <summary>
    /// IsDragSource: pressing on an item and moving the mouse drags it (DragHandler decides);
    /// IsDropTarget: a dragged item over the control asks DropHandler's DragOver, and dropping it
    /// calls its Drop with the target list and the index before the item under the mouse.
    /// </summary>
    public static class DragDrop
    {
        const string Format = "GongSolutions.Wpf.DragDrop";

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached("IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, IsDragSourceChanged));
        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, IsDropTargetChanged));
        public static readonly DependencyProperty DragHandlerProperty = DependencyProperty.RegisterAttached("DragHandler", typeof(IDragSource), typeof(DragDrop));
        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached("DropHandler", typeof(IDropTarget), typeof(DragDrop));
        static readonly DependencyProperty PressedProperty = DependencyProperty.RegisterAttached("Pressed", typeof(Tuple<object, Point>), typeof(DragDrop));

        public static bool GetIsDragSource(UIElement target) { return (bool)target.GetValue(IsDragSourceProperty); }
        public static void SetIsDragSource(UIElement target, bool value) { target.SetValue(IsDragSourceProperty, value); }
        public static bool GetIsDropTarget(UIElement target) { return (bool)target.GetValue(IsDropTargetProperty); }
        public static void SetIsDropTarget(UIElement target, bool value) { target.SetValue(IsDropTargetProperty, value); }
        public static IDragSource GetDragHandler(UIElement target) { return (IDragSource)target.GetValue(DragHandlerProperty); }
        public static void SetDragHandler(UIElement target, IDragSource value) { target.SetValue(DragHandlerProperty, value); }
        public static IDropTarget GetDropHandler(UIElement target) { return (IDropTarget)target.GetValue(DropHandlerProperty); }
        public static void SetDropHandler(UIElement target, IDropTarget value) { target.SetValue(DropHandlerProperty, value); }

        static void IsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ItemsControl)d;
            control.PreviewMouseLeftButtonDown += (s, a) =>
            {
                var container = ContainerAt(control, a.OriginalSource as DependencyObject);
                control.SetValue(PressedProperty, container == null ? null : Tuple.Create(control.ItemContainerGenerator.ItemFromContainer(container), a.GetPosition(control)));
            };
            control.PreviewMouseMove += (s, a) =>
            {
                var pressed = (Tuple<object, Point>)control.GetValue(PressedProperty);
                if (pressed == null || a.LeftButton != MouseButtonState.Pressed)
                    return;
                Vector moved = a.GetPosition(control) - pressed.Item2;
                if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                control.ClearValue(PressedProperty);
                var dragInfo = new DragInfo { Data = pressed.Item1, SourceCollection = control.ItemsSource ?? control.Items };
                IDragSource handler = GetDragHandler(control);
                if (!handler.CanStartDrag(dragInfo))
                    return;
                handler.StartDrag(dragInfo);
                if (dragInfo.Effects == DragDropEffects.None)
                    return;
                if (System.Windows.DragDrop.DoDragDrop(control, new DataObject(Format, dragInfo), dragInfo.Effects) == DragDropEffects.None)
                    handler.DragCancelled();
                else
                    handler.Dropped(dragInfo.DropInfo);
            };
        }

        static void IsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ItemsControl)d;
            control.AllowDrop = (bool)e.NewValue;
            control.DragOver += (s, a) => { a.Effects = Over(control, a).Effects; a.Handled = true; };
            control.Drop += (s, a) =>
            {
                DropInfo dropInfo = Over(control, a);
                if (dropInfo.DragInfo == null || dropInfo.Effects == DragDropEffects.None)
                    return;
                GetDropHandler(control).Drop(dropInfo);
                ((DragInfo)dropInfo.DragInfo).DropInfo = dropInfo;
                a.Handled = true;
            };
        }

        static DropInfo Over(ItemsControl control, DragEventArgs a)
        {
            var dragInfo = a.Data.GetData(Format) as DragInfo;
            var container = ContainerAt(control, a.OriginalSource as DependencyObject);
            int index = container == null ? control.Items.Count : control.ItemContainerGenerator.IndexFromContainer(container);
            if (container != null && a.GetPosition(container).Y > container.ActualHeight / 2)
                index++;
            var dropInfo = new DropInfo(dragInfo, control.ItemsSource ?? control.Items, index);
            if (dragInfo != null)
                GetDropHandler(control).DragOver(dropInfo);
            return dropInfo;
        }

        static FrameworkElement ContainerAt(ItemsControl control, DependencyObject element)
        {
            return element == null ? null : control.ContainerFromElement(element) as FrameworkElement;
        }

        class DragInfo : IDragInfo
        {
            public object Data { get; set; }
            public IEnumerable SourceCollection { get; set; }
            public DragDropEffects Effects { get; set; }
            public IDropInfo DropInfo { get; set; }
        }

        class DropInfo : IDropInfo
        {
            public DropInfo(DragInfo dragInfo, IEnumerable target, int insertIndex)
            {
                DragInfo = dragInfo;
                Data = dragInfo == null ? null : dragInfo.Data;
                TargetCollection = target;
                InsertIndex = insertIndex;
            }

            public object Data { get; private set; }
            public IDragInfo DragInfo { get; private set; }
            public IEnumerable TargetCollection { get; private set; }
            public int InsertIndex { get; private set; }
            public DragDropEffects Effects { get; set; }
            public Type DropTargetAdorner { get; set; }
        }
    }
}
