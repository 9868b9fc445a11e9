// Stand-in for gong-wpf-dragdrop: the drag source and drop target interfaces the config tool
// implements, and default handlers that move the dragged items within a list.
using System;
using System.Collections;
using System.Linq;
using System.Windows;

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
}
