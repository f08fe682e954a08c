// Stand-in for Telerik's RadListView and the list types the pages use; the host stand-in renders its rows and
// drives it (tap, group headers, swipe content, reorder, NativeControlLoaded when first shown).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;

namespace Telerik.XamarinForms.DataControls.ListView
{
    public class ListViewTemplateCell : ViewCell { }

    public abstract class ListViewLayoutBase { }

    public class ListViewLinearLayout : ListViewLayoutBase
    {
        public double ItemLength { get; set; }
        public double GroupHeaderLength { get; set; }
    }

    public class PropertyGroupDescriptor
    {
        public string PropertyName { get; set; }
    }

    public class ItemTapEventArgs : EventArgs
    {
        public ItemTapEventArgs(object item) { Item = item; }
        public object Item { get; }
    }

    public class ReorderEndedEventArgs : EventArgs
    {
        public ReorderEndedEventArgs(object item) { Item = item; }
        public object Item { get; }
    }

    public class ItemSwipeStartingEventArgs : EventArgs
    {
        public ItemSwipeStartingEventArgs(object item) { Item = item; }
        public object Item { get; }
        public bool Cancel { get; set; }
    }

    public class GroupHeaderTapEventArgs : EventArgs
    {
        public GroupHeaderTapEventArgs(bool isExpanded, IEnumerable<object> items)
        {
            IsExpanded = isExpanded;
            Items = items;
        }

        public bool IsExpanded { get; }
        public IEnumerable<object> Items { get; }
    }

    /// <summary>What a group header is bound to: the group's key, shown as text, and whether it is expanded.</summary>
    public class GroupHeaderContext : INotifyPropertyChanged
    {
        bool _isExpanded = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public object Key { get; set; }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        public override string ToString() { return Key?.ToString(); }
    }
}

namespace Telerik.XamarinForms.DataControls
{
    /// <summary>
    /// Telerik's data view also has members such as ExpandAll. This stub has only CollapseAll,
    /// which collapses only the headers that Groups has created so far.
    /// </summary>
    public class ListViewDataView
    {
        readonly RadListView _list;

        internal ListViewDataView(RadListView list) { _list = list; }

        public void CollapseAll()
        {
            foreach (var header in _list.Headers.Values)
                header.IsExpanded = false;
        }
    }

    public class RadListView : View
    {
        bool _loaded;

        internal readonly Dictionary<object, GroupHeaderContext> Headers = new Dictionary<object, GroupHeaderContext>();

        /// <summary>
        /// These are plain auto-properties, while Telerik's RadListView backs them with bindable
        /// properties, so setting one here raises no property-changed notification.
        /// </summary>
        public IEnumerable ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate GroupHeaderTemplate { get; set; }
        public DataTemplate ItemSwipeContentTemplate { get; set; }
        public ListViewLayoutBase LayoutDefinition { get; set; }
        public List<PropertyGroupDescriptor> GroupDescriptors { get; } = new List<PropertyGroupDescriptor>();
        public bool IsItemsReorderEnabled { get; set; }
        public bool IsItemSwipeEnabled { get; set; }
        public double SwipeThreshold { get; set; }
        public Thickness SwipeOffset { get; set; }
        public object SelectedItem { get; set; }

        public event EventHandler<ItemTapEventArgs> ItemTapped;
        public event EventHandler<ReorderEndedEventArgs> ReorderEnded;
        public event EventHandler<ItemSwipeStartingEventArgs> ItemSwipeStarting;
        public event EventHandler<GroupHeaderTapEventArgs> GroupHeaderTapped;
        public event EventHandler NativeControlLoaded;

        internal object SwipedItem { get; private set; }

        public ListViewDataView GetDataView()
        {
            Groups();
            return new ListViewDataView(this);
        }

        /// <summary>
        /// The body is empty: Telerik's RadListView scrolls the list until the item is visible,
        /// while this stub does nothing.
        /// </summary>
        public void ScrollItemIntoView(object item) { }

        internal class Row
        {
            public GroupHeaderContext Header;
            public object Item;
        }

        List<object> ItemList()
        {
            return ItemsSource == null ? new List<object>() : ItemsSource.Cast<object>().ToList();
        }

        /// <summary>Items grouped by the first descriptor's property, groups in order of their first item.</summary>
        List<IGrouping<object, object>> Groups()
        {
            var descriptor = GroupDescriptors.FirstOrDefault();
            var groups = ItemList().GroupBy(item => descriptor == null ? "" : item.GetType().GetProperty(descriptor.PropertyName).GetValue(item)).ToList();
            foreach (var group in groups)
            {
                if (!Headers.ContainsKey(group.Key))
                    Headers[group.Key] = new GroupHeaderContext { Key = group.Key };
            }
            return groups;
        }

        internal List<Row> Rows()
        {
            if (GroupDescriptors.Count == 0)
                return ItemList().Select(item => new Row { Item = item }).ToList();
            var rows = new List<Row>();
            foreach (var group in Groups())
            {
                var header = Headers[group.Key];
                rows.Add(new Row { Header = header });
                if (header.IsExpanded)
                    rows.AddRange(group.Select(item => new Row { Item = item }));
            }
            return rows;
        }

        /// <summary>The native control exists once the list is first shown.</summary>
        internal void Loaded()
        {
            if (_loaded)
                return;
            _loaded = true;
            NativeControlLoaded?.Invoke(this, EventArgs.Empty);
        }

        internal void Tap(object row)
        {
            if (row is GroupHeaderContext header)
            {
                header.IsExpanded = !header.IsExpanded;
                var items = Groups().First(g => Equals(g.Key, header.Key)).ToList();
                GroupHeaderTapped?.Invoke(this, new GroupHeaderTapEventArgs(header.IsExpanded, items));
                return;
            }
            SwipedItem = null;
            SelectedItem = row;
            ItemTapped?.Invoke(this, new ItemTapEventArgs(row));
        }

        internal bool Swipe(object item)
        {
            if (!IsItemSwipeEnabled || item is GroupHeaderContext)
                return false;
            var args = new ItemSwipeStartingEventArgs(item);
            ItemSwipeStarting?.Invoke(this, args);
            if (args.Cancel)
                return false;
            SwipedItem = item;
            return true;
        }

        /// <summary>Drag and drop: the item moves in the source list, then ReorderEnded reports it.</summary>
        internal void Move(object item, int index)
        {
            if (!IsItemsReorderEnabled || !(ItemsSource is IList list))
                return;
            list.Remove(item);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
            ReorderEnded?.Invoke(this, new ReorderEndedEventArgs(item));
        }
    }
}
