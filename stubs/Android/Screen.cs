// Part of the host stand-in: one rendering of the current page as text, with its elements numbered so that typed
// commands can act on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BigGustave;
using Telerik.XamarinForms.DataControls;
using Xamarin.Forms;

namespace Android.App
{
    class Screen
    {
        class Item
        {
            public string Text;
            public object Target;
            public object Owner;
        }

        static readonly ConditionalWeakTable<ImageSource, string> ImageTexts = new ConditionalWeakTable<ImageSource, string>();
        static readonly ConditionalWeakTable<object, Dictionary<object, object>> Cells = new ConditionalWeakTable<object, Dictionary<object, object>>();

        readonly List<Item> _items = new List<Item>();
        readonly StringBuilder _text = new StringBuilder();
        readonly List<Host.Dialog> _dialogs;

        public string Text { get { return _text.ToString(); } }

        /// <summary>A list shown again binds its rows afresh, as a native list does when it is attached again.</summary>
        public static void ForgetCells()
        {
            Cells.Clear();
        }

        public Screen(Page page)
        {
            var navigation = Host.Application.MainPage as NavigationPage;
            bool back = navigation != null && navigation.Navigation.NavigationStack.Count > 1 && NavigationPage.GetHasBackButton(page);
            _text.AppendLine("==== " + (back ? "< " : "") + page?.Title + " ====");
            if (page == null)
                return;
            // All toolbar items are listed alike here, while Android puts secondary items in the
            // overflow menu.
            foreach (var toolbarItem in page.ToolbarItems)
                Add("toolbar: " + toolbarItem.Text, toolbarItem, null, 0);
            if (page is ContentPage content)
                Walk(content.Content, 0);
            lock (Host.Dialogs)
                _dialogs = Host.Dialogs.ToList();
            foreach (var dialog in _dialogs)
            {
                _text.AppendLine("---- dialog: " + dialog.Title + " ----");
                if (!string.IsNullOrEmpty(dialog.Message))
                    _text.AppendLine("  " + dialog.Message);
                for (int i = 0; i < dialog.Buttons.Length; i++)
                    Add("button: " + dialog.Buttons[i], dialog, i, 0);
            }
            lock (Host.Statuses)
            {
                foreach (var status in Host.Statuses)
                    _text.AppendLine(status.StatusText);
            }
        }

        void Add(string text, object target, object owner, int depth)
        {
            _items.Add(new Item { Text = text, Target = target, Owner = owner });
            _text.AppendLine(new string(' ', depth * 2) + "[" + _items.Count + "] " + text);
        }

        void Walk(Element element, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            switch (element)
            {
                case null:
                    return;
                case ListView list:
                    foreach (var item in Items(list.ItemsSource))
                    {
                        var cell = (Cell)CellFor(list, item, () => (Cell)list.ItemTemplate.CreateContent());
                        Add("row: " + Inline(cell), cell, list, depth);
                    }
                    return;
                case RadListView radList:
                    WalkRadList(radList, depth);
                    return;
                case TableView table:
                    foreach (var section in table.Root)
                    {
                        _text.AppendLine(new string(' ', depth * 2) + "-- " + section.Title + " --");
                        // Only ViewCells are shown here, while Android also shows TextCell,
                        // SwitchCell, EntryCell and ImageCell rows.
                        foreach (var cell in section.OfType<ViewCell>())
                            Walk(cell.View, depth + 1);
                    }
                    return;
                case ScrollView scroll:
                    Walk(scroll.Content, depth);
                    return;
                case ContentView contentView:
                    Walk(contentView.Content, depth);
                    return;
                case Layout<View> layout:
                    foreach (var child in layout.Children)
                        Walk(child, depth);
                    return;
                default:
                    var text = Describe(element);
                    if (text != null)
                        Add(text + (((VisualElement)element).IsEnabled ? "" : " (disabled)"), element, null, depth);
                    return;
            }
        }

        void WalkRadList(RadListView list, int depth)
        {
            list.Loaded();
            foreach (var row in list.Rows())
            {
                if (row.Header != null)
                {
                    var header = (View)CellFor(list, row.Header, () => list.GroupHeaderTemplate.CreateContent());
                    header.BindingContext = row.Header;
                    Add("group: " + Inline(header), row.Header, list, depth);
                    continue;
                }
                var cell = (ViewCell)CellFor(list, row.Item, () => list.ItemTemplate.CreateContent());
                Add("row: " + Inline(cell), row.Item, list, depth);
                if (list.SwipedItem == row.Item)
                {
                    var swipe = (View)CellFor(list.ItemSwipeContentTemplate, row.Item, () => list.ItemSwipeContentTemplate.CreateContent());
                    Walk(swipe, depth + 1);
                }
            }
        }

        static IEnumerable<object> Items(IEnumerable source)
        {
            return source == null ? Enumerable.Empty<object>() : source.Cast<object>().ToList();
        }

        /// <summary>Each item keeps the cell made for it, bound to it, for as long as it is listed.</summary>
        static object CellFor(object list, object item, Func<object> create)
        {
            var cells = Cells.GetOrCreateValue(list);
            if (!cells.TryGetValue(item, out var cell))
            {
                cell = create();
                ((BindableObject)cell).BindingContext = item;
                if (cell is Element element && list is Element parent)
                    element.Parent = parent;
                cells[item] = cell;
            }
            return cell;
        }

        static string Inline(object cellOrView)
        {
            var view = cellOrView is ViewCell cell ? cell.View : (View)cellOrView;
            var parts = new List<string>();
            Collect(view, parts);
            var text = string.Join(" | ", parts);
            if (view != null && view.BackgroundColor != Color.Default)
                text += " (bg " + Hex(view.BackgroundColor) + ")";
            return text;
        }

        static void Collect(Element element, List<string> parts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is Layout<View> layout)
            {
                foreach (var child in layout.Children)
                    Collect(child, parts);
            }
            else if (element is ContentView contentView)
            {
                Collect(contentView.Content, parts);
            }
            else if (element != null)
            {
                var text = Describe(element);
                if (text != null)
                    parts.Add(text);
            }
        }

        static string Describe(Element element)
        {
            switch (element)
            {
                case Label label:
                    return label.Text;
                case Button button:
                    return "button: " + button.Text;
                case Entry entry:
                    return "entry: " + entry.Text;
                case Picker picker:
                    return "picker " + picker.Title + ": " + picker.SelectedItem;
                case Slider slider:
                    return "slider: " + slider.Value.ToString("0.00", CultureInfo.InvariantCulture) + " of " + slider.Maximum.ToString("0.00", CultureInfo.InvariantCulture);
                case Image image:
                    return "image: " + ImageText(image.Source);
                case BoxView box:
                    return "box: " + Hex(box.Color);
                default:
                    return null;
            }
        }

        static string Hex(Color color)
        {
            return "#" + ((int)Math.Round(color.R * 255)).ToString("x2") + ((int)Math.Round(color.G * 255)).ToString("x2") + ((int)Math.Round(color.B * 255)).ToString("x2");
        }

        /// <summary>A file image by name; a stream image by its size and average colour.</summary>
        static string ImageText(ImageSource source)
        {
            switch (source)
            {
                case null:
                    return "none";
                case FileImageSource file:
                    return file.File;
                case StreamImageSource stream:
                    return ImageTexts.GetValue(source, _ =>
                    {
                        try
                        {
                            using (var data = stream.Stream(CancellationToken.None).Result)
                            {
                                var png = Png.Open(data);
                                long r = 0, g = 0, b = 0;
                                for (int y = 0; y < png.Height; y++)
                                    for (int x = 0; x < png.Width; x++)
                                    {
                                        var p = png.GetPixel(x, y);
                                        r += p.R; g += p.G; b += p.B;
                                    }
                                long n = Math.Max(1, png.Width * png.Height);
                                return png.Width + "x" + png.Height + " #" + (r / n).ToString("x2") + (g / n).ToString("x2") + (b / n).ToString("x2");
                            }
                        }
                        catch (Exception e)
                        {
                            return "unreadable (" + e.GetBaseException().Message + ")";
                        }
                    });
                default:
                    return source.ToString();
            }
        }

        /// <summary>Whether the verb can act on the item, so that a piece of text names the element meant.</summary>
        static bool Fits(string verb, Item item)
        {
            switch (verb)
            {
                case "type": return item.Target is Entry;
                case "pick": return item.Target is Picker;
                case "slide": return item.Target is Slider;
                case "swipe":
                case "move": return item.Owner is RadListView;
                case "pull": return item.Owner is ListView;
                default: return true;
            }
        }

        Item Find(string verb, string name, out string rest)
        {
            rest = "";
            var words = name.Split(' ');
            if (int.TryParse(words[0], out var number))
            {
                rest = string.Join(" ", words.Skip(1));
                return number >= 1 && number <= _items.Count ? _items[number - 1] : null;
            }
            // The longest leading run of words that names an element; dialog buttons come first.
            var ordered = _items.Where(i => i.Target is Host.Dialog).Concat(_items.Where(i => !(i.Target is Host.Dialog))).Where(i => Fits(verb, i)).ToList();
            for (int n = words.Length; n > 0; n--)
            {
                var piece = string.Join(" ", words.Take(n));
                var match = ordered.FirstOrDefault(i => Label(i) == piece) ?? ordered.FirstOrDefault(i => i.Text.IndexOf(piece, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match != null)
                {
                    rest = string.Join(" ", words.Skip(n));
                    return match;
                }
            }
            return null;
        }

        static string Label(Item item)
        {
            var colon = item.Text.IndexOf(": ", StringComparison.Ordinal);
            return colon >= 0 ? item.Text.Substring(colon + 2) : item.Text;
        }

        public void Execute(string verb, string arguments)
        {
            var item = Find(verb, arguments, out var rest);
            if (item == null)
            {
                Host.WriteLine("no element '" + arguments + "'");
                return;
            }
            if (!(item.Target is Host.Dialog) && _dialogs.Count > 0)
            {
                Host.WriteLine("a dialog is open");
                return;
            }
            if (!(item.Target is Host.Dialog) && Host.IsBusy)
            {
                Host.WriteLine("busy");
                return;
            }
            if (item.Target is VisualElement visual && !IsEnabled(visual))
            {
                Host.WriteLine("disabled");
                return;
            }
            switch (verb)
            {
                case "tap":
                    int times = int.TryParse(rest, out var t) ? t : 1;
                    for (int i = 0; i < times; i++)
                        Tap(item);
                    break;
                // The text is set in one step, so Focused, Unfocused and Completed, which Android
                // raises as the user edits and presses the keyboard's action key, never fire here.
                case "type" when item.Target is Entry entry:
                    entry.Text = rest;
                    break;
                case "pick" when item.Target is Picker picker:
                    var choice = picker.Items.FirstOrDefault(x => x == rest) ?? picker.Items.FirstOrDefault(x => x.Contains(rest));
                    if (choice == null)
                        Host.WriteLine("no item '" + rest + "'");
                    else
                        picker.SelectedIndex = picker.Items.IndexOf(choice);
                    break;
                case "slide" when item.Target is Slider slider:
                    slider.Value = double.Parse(rest, CultureInfo.InvariantCulture);
                    break;
                case "swipe" when item.Owner is RadListView swipeList:
                    if (!swipeList.Swipe(item.Target))
                        Host.WriteLine("cannot swipe");
                    break;
                case "move" when item.Owner is RadListView moveList && rest.StartsWith("to "):
                    moveList.Move(item.Target, int.Parse(rest.Substring(3)) - 1);
                    break;
                case "pull" when item.Owner is ListView pullList:
                    if (pullList.IsPullToRefreshEnabled && pullList.IsEnabled)
                        ((IListViewController)pullList).SendRefreshing();
                    else
                        Host.WriteLine("cannot pull");
                    break;
                default:
                    Host.WriteLine("cannot " + verb + " " + item.Text);
                    return;
            }
            Host.Invalidate();
        }

        static bool IsEnabled(VisualElement element)
        {
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e is VisualElement v && !v.IsEnabled)
                    return false;
            }
            return true;
        }

        static void Tap(Item item)
        {
            switch (item.Target)
            {
                case Host.Dialog dialog:
                    Host.Close(dialog, (int)item.Owner);
                    return;
                case ToolbarItem toolbarItem:
                    ((IMenuItemController)toolbarItem).Activate();
                    return;
                // Only Clicked is raised, while a touch on Android also raises Pressed and
                // Released first.
                case Button button:
                    ((IButtonController)button).SendClicked();
                    return;
                case Cell cell when item.Owner is ListView list:
                    if (!list.IsEnabled)
                    {
                        Host.WriteLine("disabled");
                        return;
                    }
                    var index = Items(list.ItemsSource).ToList().IndexOf(cell.BindingContext);
                    ((IListViewController)list).NotifyRowTapped(index, cell);
                    return;
                case object row when item.Owner is RadListView radList:
                    radList.Tap(row);
                    return;
                case View view:
                    foreach (var gesture in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        gesture.SendTapped(view);
                    return;
            }
        }
    }
}
