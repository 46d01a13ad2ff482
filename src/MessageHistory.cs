/*
 * A ListBox showing JObject messages, each matched across updates by its string "id". Callers hand
 * SetRows the complete ordered list. SetRows edits the bound collection until it has that order,
 * and replaces an item only when its compact JSON text has changed. The item template passes each
 * item through a converter to the supplied render delegate. The scroll members find the inner
 * ScrollViewer when first needed and report 0, or do nothing, until it exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf
{
    // Virtualized message timeline. Messages live in a persistent collection that SetRows
    // diffs in place (insert/move/remove members instead of recreating the whole list).
    // The virtualization recycles containers, so long histories stay cheap to scroll and resize.
    internal sealed class MessageHistory : ListBox
    {
        /// <summary>
        /// Bound as ItemsSource and changed only by SetRows, so each Insert, Move, RemoveAt or
        /// replace it makes reaches the list as a single item change.
        /// </summary>
        private readonly ObservableCollection<JObject> rows =
            new ObservableCollection<JObject>();
        /// <summary>
        /// Compact JSON text of each row as SetRows last saw it, keyed by id; comparing against it
        /// decides whether a row is replaced.
        /// </summary>
        private readonly Dictionary<string, string> signatures =
            new Dictionary<string, string>();

        internal MessageHistory(Func<JObject, FrameworkElement> render)
        {
            // No row is selectable: any selection is cleared at once.
            SelectionChanged += delegate
            {
                if (SelectedIndex >= 0)
                {
                    SelectedIndex = -1;
                }
            };
            ItemsSource = rows;
            // With horizontal scrolling disabled, rows are measured to the viewport width, so
            // bubble content has to fit or wrap within it.
            SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,
                ScrollBarVisibility.Disabled);
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
            // Content scrolling has to be on for the panel to virtualize; with it off, the
            // ScrollViewer scrolls one whole child and every row is realized.
            SetValue(ScrollViewer.CanContentScrollProperty, true);
            // Every bubble is a different height, so scrolling is by pixel rather than by item.
            SetValue(VirtualizingPanel.IsVirtualizingProperty, true);
            SetValue(VirtualizingPanel.VirtualizationModeProperty,
                VirtualizationMode.Recycling);
            SetValue(VirtualizingPanel.ScrollUnitProperty, ScrollUnit.Pixel);
            SetValue(VirtualizingPanel.CacheLengthProperty,
                new VirtualizationCacheLength(2));

            // Each row is rendered from its JObject alone through the converter.
            FrameworkElementFactory root = new FrameworkElementFactory(
                typeof(ContentControl));
            // A binding with no path takes the item itself, so the converter gets the row's
            // JObject and the ContentControl shows the element that render returns.
            root.SetBinding(ContentControl.ContentProperty,
                new Binding() { Converter = new BubbleConverter(render) });
            ItemTemplate = new DataTemplate() { VisualTree = root };

            // Rows span the width and carry no padding, border or focus.
            Style itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(
                new Setter(Control.PaddingProperty, new Thickness(0)));
            itemStyle.Setters.Add(new Setter(
                Control.HorizontalContentAlignmentProperty,
                HorizontalAlignment.Stretch));
            itemStyle.Setters.Add(new Setter(UIElement.FocusableProperty, false));
            itemStyle.Setters.Add(
                new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            ItemContainerStyle = itemStyle;
        }

        private ScrollViewer viewer;

        private ScrollViewer Viewer
        {
            get
            {
                // ApplyTemplate builds the control template if needed, so the ScrollViewer can be
                // in the visual tree before the search runs; a found viewer is cached, and while
                // none is found each access searches again.
                ApplyTemplate();
                return viewer ?? (viewer = FindViewer(this));
            }
        }

        // Walk the visual tree for the scroller.
        private static ScrollViewer FindViewer(DependencyObject root)
        {
            // Depth-first, checking each child before going into it, so the first ScrollViewer met
            // in that order is returned, or null if there is none.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                ScrollViewer found = child as ScrollViewer;
                if (found != null)
                {
                    return found;
                }
                ScrollViewer deeper = FindViewer(child);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        internal double VerticalOffset
        {
            get { return Viewer == null ? 0 : Viewer.VerticalOffset; }
        }

        internal double ScrollableHeight
        {
            get { return Viewer == null ? 0 : Viewer.ScrollableHeight; }
        }

        internal double ExtentHeight
        {
            get { return Viewer == null ? 0 : Viewer.ExtentHeight; }
        }

        internal void ScrollToEnd()
        {
            if (Viewer != null)
            {
                Viewer.ScrollToEnd();
            }
        }

        internal void ScrollToVerticalOffset(double offset)
        {
            if (Viewer != null)
            {
                Viewer.ScrollToVerticalOffset(offset);
            }
        }

        internal void SetRows(IEnumerable<JObject> next)
        {
            List<JObject> list = next.ToList();
            HashSet<string> ids = new HashSet<string>(list.Select(m => (string)m["id"]));
            // Removal runs from the end so that deleting an item does not shift the indexes still
            // to be visited.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                if (!ids.Contains((string)rows[i]["id"]))
                {
                    rows.RemoveAt(i);
                }
            }
            // Example: rows [a, b, c] and next [c, a, d]. Removal leaves [a, c]. Target 0 finds c
            // at 1 and moves it to 0, giving [c, a]. Target 1 finds a already in place. Target 2
            // finds no d and inserts it, giving [c, a, d].
            for (int target = 0; target < list.Count; target++)
            {
                JObject message = list[target];
                string id = (string)message["id"];
                string signature = message.ToString(Newtonsoft.Json.Formatting.None);
                int found = -1;
                // Positions before target already hold the first target items of the list, so only
                // the rest is searched.
                for (int i = target; i < rows.Count; i++)
                {
                    if ((string)rows[i]["id"] == id) { found = i; break; }
                }
                if (found < 0)
                {
                    rows.Insert(target, message);
                }
                else
                {
                    if (found != target)
                    {
                        rows.Move(found, target);
                    }
                    string old;
                    // Replacing the item makes its container rebuild through the converter; if the
                    // text is unchanged, the JObject already in the row stays and nothing is
                    // rebuilt.
                    if (!signatures.TryGetValue(id, out old) || old != signature)
                    {
                        rows[target] = message;
                    }
                }
                signatures[id] = signature;
            }
            // Signatures for ids that left the list are dropped; ToArray copies the keys so the
            // dictionary can change during the loop.
            foreach (string id in signatures.Keys.ToArray())
            {
                if (!ids.Contains(id))
                {
                    signatures.Remove(id);
                }
            }
        }

        // Turns a row model into its rendered element through the supplied delegate.
        private sealed class BubbleConverter : System.Windows.Data.IValueConverter
        {
            private readonly Func<JObject, FrameworkElement> render;

            internal BubbleConverter(Func<JObject, FrameworkElement> callback)
            {
                render = callback;
            }

            public object Convert(object value, Type targetType, object parameter,
                System.Globalization.CultureInfo culture)
            {
                JObject message = value as JObject;
                // Values other than a JObject give null content; with recycling, render runs again
                // whenever a container takes a different row.
                return message == null ? null : render(message);
            }

            public object ConvertBack(object value, Type targetType, object parameter,
                System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
