/*
 * Runs the private messages window: the entry methods require a signed-in user, reuse or recreate
 * the one ChatScreen tied to that account, and then ask it to load the conversation list or open
 * one person. ChatScreen builds its controls once, fetches the list from /v1/messages and a
 * conversation from /v1/messages/{id}, and draws rows through MessageHistory with RenderRow. Pins
 * and messages hidden on this device live in the settings, keyed by server, account and peer, so
 * Show applies them again on every refresh. A 4-second timer drives Poll. List, conversation and
 * send answers are dropped when the window closed, the account or server changed, or a newer load
 * started.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cyvitec.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace Cyvitec.Wpf;

// PESAN: private messages with the people of the platform (/v1/messages/...), opened from the
// header, the new-message notice and the roster's message entries.
sealed partial class Features
{
    /// <summary>
    /// The single messages window; OpenChat replaces it when it is closed or belongs to another
    /// account.
    /// </summary>
    ChatScreen chat;

    /// <summary>PESAN from the header: the conversation list.</summary>
    internal void Messages() => Messages("all");

    /// <summary>
    /// "private" (the new-message notice) also opens the first conversation with unread messages.
    /// </summary>
    internal void Messages(string view)
    {
        // With no signed-in user there is no account to key the window and its settings on, so
        // only a status line is shown.
        if (window.Api.User == null) { window.Status("Silakan masuk untuk membuka pesan."); return; }
        var screen = OpenChat();
        // The load is started without waiting; true makes LoadInbox open the first conversation
        // with unread messages, or the first one listed when none are unread.
        _ = window.Run(() => screen.LoadInbox(view == "private"));
    }

    /// <summary>A roster message entry: the conversation with that person.</summary>
    internal async Task ContactFromRoster(UserRow person)
    {
        // These cases throw instead of showing a status, leaving the report to the caller.
        if (window.Api.User == null) throw new InvalidOperationException("Silakan masuk untuk mengirim pesan.");
        if (person.Id == (string)window.Api.User["id"]) throw new InvalidOperationException("Tidak dapat mengirim pesan ke akun sendiri.");
        if (ParticipantRules.Automated(person.Data)) throw new InvalidOperationException("Pengguna ini tidak menerima pesan.");
        var screen = OpenChat();
        // Open runs before LoadInbox, so when the list is drawn this person is already the peer
        // and their row is selected; it also works for someone not yet in the list.
        await screen.Open(person.Data);
        await screen.LoadInbox(false);
    }

    /// <summary>The one messages window of the signed-in account; another account gets a new one.</summary>
    ChatScreen OpenChat()
    {
        // A new window is made when there is none, it was closed, or the signed-in id differs from
        // the one the window was built for.
        if (chat == null || chat.Window.IsClosed || chat.Account != (string)window.Api.User?["id"])
        {
            // The old account's window is closed first; its Closed handler stops its timer, so two
            // windows never poll at once.
            if (chat != null && !chat.Window.IsClosed) chat.Window.Close();
            chat = new ChatScreen(this);
            chat.Window.Show();
        }
        chat.Window.Activate();
        return chat;
    }

    /// <summary>
    /// Text made only of up to three emoji becomes their colour pictures (one picture is an
    /// Image, as the stage reactions draw it); any other text gives null.
    /// </summary>
    internal static FrameworkElement EmojiContent(string text)
    {
        // Whitespace-only text runs are dropped, so "😀 😀" counts as two emoji; null text becomes
        // empty, gives no parts, and so null.
        var parts = EmojiText.Split(text ?? "").Where(p => p.Emoji || p.Text.Trim().Length > 0).ToArray();
        // Examples: "👍" gives one part and a 48-pixel image, "👍👍" a row of two 40-pixel images; "👍
        // ok" has a text part and four emoji are too many, so both give null.
        if (parts.Length > 0 && parts.Length <= 3 && parts.All(p => p.Emoji))
        {
            var images = parts.Select(p => EmojiText.Image(p.Text)).ToArray();
            // If any emoji has no picture, null is returned and the caller draws the text
            // normally.
            if (images.All(i => i != null))
            {
                if (images.Length == 1) return new Image { Source = images[0], Width = 48, Height = 48, Stretch = Stretch.Uniform, ToolTip = text };
                var row = new StackPanel { Orientation = Orientation.Horizontal, ToolTip = text };
                foreach (var image in images) row.Children.Add(new Image { Source = image, Width = 40, Height = 40, Margin = new Thickness(1, 0, 1, 0) });
                return row;
            }
        }
        return null;
    }

    /// <summary>
    /// The messages window: conversation list on the left (can be hidden), the open conversation
    /// with pins, quote and composer on the right. It polls while open and online.
    /// </summary>
    sealed class ChatScreen
    {
        internal readonly DialogWindow Window;
        /// <summary>
        /// Id of the account the window was built for, read once; Current and OpenChat compare it
        /// with the signed-in id.
        /// </summary>
        internal readonly string Account;
        readonly Features owner;
        readonly MainWindow main;
        /// <summary>
        /// Base URL at construction, empty when null; part of Current and of every settings key.
        /// </summary>
        readonly string server;
        readonly ListBox inbox = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.White, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        readonly MessageHistory history;
        readonly EmojiBlock title = new EmojiBlock { FontSize = 16, FontWeight = FontWeights.Bold, Text = "Pilih percakapan", VerticalAlignment = VerticalAlignment.Center };
        readonly TextBlock presence = new TextBlock { FontSize = 11, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        readonly StackPanel pins = new StackPanel();
        readonly DockPanel quoteBar = new DockPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        readonly EmojiBlock quoteText = new EmojiBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = Brushes.LightGray };
        readonly EmojiTextBox input = new EmojiTextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 2000, MinHeight = 44, MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6), IsEnabled = false };
        readonly ColumnDefinition sidebar;
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// The last conversation list from the server, kept so RenderInbox can redraw it.
        /// </summary>
        JArray conversations = new JArray();
        /// <summary>
        /// Messages of the open conversation that have an id, plus any just sent, until the next
        /// load replaces them.
        /// </summary>
        List<JObject> messages = new List<JObject>();
        JObject peer;
        ChatQuote quote;
        Button attach;
        byte[] pendingImage;
        /// <summary>
        /// listing stops LoadInbox calls from overlapping; rendering keeps SelectionChanged from
        /// opening conversations while the list is rebuilt and its selection restored.
        /// </summary>
        bool listing, rendering;
        /// <summary>
        /// Counts conversation loads; each load keeps its number and applies its answer only while
        /// it is still the newest.
        /// </summary>
        int loads;
        /// <summary>
        /// Id of the last incoming message reported read; Open resets it so a reopened conversation
        /// reports again.
        /// </summary>
        string lastRead;
        /// <summary>
        /// Timer ticks, used so only every fourth tick also refreshes the list.
        /// </summary>
        int ticks;

        internal ChatScreen(Features features)
        {
            owner = features; main = features.window;
            Account = (string)main.Api.User?["id"]; server = main.Api.BaseUrl ?? "";
            // MessageHistory gets RenderRow as the function that turns each row object into a
            // control.
            history = new MessageHistory(RenderRow);
            Window = Dialogs.Window(main, "PESAN", 780, 620, "messages");
            var grid = new Grid { Margin = new Thickness(10) };
            // Width 0 hides the list, 240 shows it; the choice is read from and saved to the
            // settings.
            sidebar = new ColumnDefinition { Width = new GridLength(main.Settings.ChatSidebarHidden ? 0 : 240) };
            grid.ColumnDefinitions.Add(sidebar);
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var side = new DockPanel { Margin = new Thickness(0, 0, 10, 0) };
            var caption = new EmojiBlock { Text = "PERCAKAPAN", FontWeight = FontWeights.Bold, Margin = new Thickness(4, 0, 4, 8) };
            DockPanel.SetDock(caption, Dock.Top);
            side.Children.Add(caption);
            ScrollViewer.SetHorizontalScrollBarVisibility(inbox, ScrollBarVisibility.Disabled);
            side.Children.Add(inbox);
            grid.Children.Add(side);
            var talk = new DockPanel();
            Grid.SetColumn(talk, 1);
            grid.Children.Add(talk);
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(header, Dock.Top);
            var toggle = new Button { Content = "☰", Width = 32, Margin = new Thickness(0, 0, 8, 0), ToolTip = "Tampilkan/sembunyikan daftar percakapan" };
            toggle.Click += (s, e) => { main.Settings.ChatSidebarHidden = !main.Settings.ChatSidebarHidden; sidebar.Width = new GridLength(main.Settings.ChatSidebarHidden ? 0 : 240); main.Settings.Save(); };
            DockPanel.SetDock(toggle, Dock.Left);
            header.Children.Add(toggle);
            var profile = new Button { Content = "PROFIL", Padding = new Thickness(10, 4, 10, 4) };
            // LatestPerson(PeerId) is preferred, when it gives a result, over the stored card;
            // otherwise the card is used.
            profile.Click += (s, e) => { if (peer != null) owner.UserProfile(new UserRow { Data = owner.LatestPerson(PeerId) ?? peer }); };
            DockPanel.SetDock(profile, Dock.Right);
            header.Children.Add(profile);
            var names = new StackPanel { Orientation = Orientation.Horizontal };
            names.Children.Add(title); names.Children.Add(presence);
            header.Children.Add(names);
            talk.Children.Add(header);
            DockPanel.SetDock(pins, Dock.Top);
            talk.Children.Add(pins);
            var composer = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(composer, Dock.Bottom);
            talk.Children.Add(composer);
            var send = Dialogs.Action(composer, "KIRIM", Send);
            send.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(send, Dock.Right);
            // One picture waits for KIRIM, fitted as ChatPresentation.PrepareImage makes it.
            attach = Dialogs.Action(composer, "🖼", () =>
            {
                var file = ChannelPickFile("Gambar|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp");
                // A new pick replaces any earlier waiting picture; the check mark shows one is
                // waiting.
                if (file != null) { pendingImage = ChatPresentation.PrepareImage(file); attach.Content = "🖼 ✓"; }
                return Task.CompletedTask;
            });
            attach.Margin = new Thickness(6, 0, 0, 0); attach.ToolTip = "Lampirkan gambar";
            DockPanel.SetDock(attach, Dock.Right);
            composer.Children.Add(input);
            // Enter sends, Shift+Enter starts a new line, as in the Electron composer.
            input.PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
                e.Handled = true;
                // Raising Click runs the same action as pressing KIRIM, so both paths send the
                // same way.
                send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };
            var dropQuote = new Button { Content = "✕", Width = 28, ToolTip = "Batalkan balasan" };
            dropQuote.Click += (s, e) => { quote = null; ShowQuote(); };
            DockPanel.SetDock(dropQuote, Dock.Right);
            quoteBar.Children.Add(dropQuote);
            quoteBar.Children.Add(quoteText);
            DockPanel.SetDock(quoteBar, Dock.Bottom);
            talk.Children.Add(quoteBar);
            // Added last, the history fills the space the docked header, pins, composer and quote
            // bar leave.
            talk.Children.Add(history);
            Window.Content = grid;
            inbox.SelectionChanged += async (s, e) =>
            {
                // Skipped during list rebuilds, for rows without a card tag, and for the person
                // already open, so restoring the selection never reloads the conversation.
                if (rendering || (inbox.SelectedItem as FrameworkElement)?.Tag is not JObject person || (string)person["id"] == PeerId) return;
                await main.Run(() => Open(person));
            };
            timer.Tick += async (s, e) => await Poll();
            // Stopping the timer on close ends polling for this window.
            Window.Closed += (s, e) => timer.Stop();
            timer.Start();
        }

        /// <summary>
        /// Null when no conversation is open.
        /// </summary>
        string PeerId => (string)peer?["id"];
        /// <summary>
        /// Settings key of one conversation: the channel key for server and account plus the peer
        /// id, so pins and hidden messages are kept per conversation.
        /// </summary>
        string Conversation => main.Settings.ChannelKey(server, Account) + "|" + PeerId;
        string Path => "/v1/messages/" + Uri.EscapeDataString(PeerId);
        /// <summary>
        /// False once the window closed, another account signed in or the server changed; async
        /// steps check it after awaiting.
        /// </summary>
        bool Current => !Window.IsClosed && Account == (string)main.Api.User?["id"] && server == (main.Api.BaseUrl ?? "");

        /// <summary>
        /// The person's card remembered in MessageProfiles, so names survive restarts; true when
        /// the card changed, and the caller then saves the settings.
        /// </summary>
        bool Remember(JObject person, out JObject card)
        {
            // One card per server and person id.
            var key = main.Settings.ChannelKey(server, (string)person["id"]);
            main.Settings.MessageProfiles ??= new Dictionary<string, JObject>();
            main.Settings.MessageProfiles.TryGetValue(key, out var known);
            card = new JObject();
            foreach (var field in new[] { "id", "displayName", "username", "userCode", "avatarUrl" })
                if ((person[field] ?? known?[field]) is JToken value) card[field] = value.DeepClone();
            // An unchanged card returns false, so callers skip saving.
            if (known != null && JToken.DeepEquals(known, card)) return false;
            main.Settings.MessageProfiles[key] = card;
            return true;
        }

        static string Name(JObject person) => (string)person?["displayName"] ?? (string)person?["username"] ?? "Pengguna";

        internal async Task LoadInbox(bool openUnread)
        {
            // A call made while a list load is running returns at once without loading.
            if (listing) return;
            listing = true;
            try
            {
                var result = await main.Api.Call("/v1/messages");
                // After the await the window may belong to another account or be closed, so the
                // answer is dropped.
                if (!Current) return;
                conversations = result["conversations"] as JArray ?? new JArray();
                RenderInbox();
                // The conversation with unread messages wins; with none unread the first
                // conversation is opened; an empty list opens nothing.
                if (openUnread && (conversations.OfType<JObject>().FirstOrDefault(c => ((int?)c["unread"] ?? 0) > 0) ?? conversations.OfType<JObject>().FirstOrDefault())?["user"] is JObject first)
                    await Open(first);
            }
            finally { listing = false; }
        }

        void RenderInbox()
        {
            // Clearing and reselecting below would raise SelectionChanged; the flag makes that
            // handler ignore them.
            rendering = true;
            bool remembered = false;
            try
            {
                inbox.Items.Clear();
                foreach (var conversation in conversations.OfType<JObject>())
                {
                    // Conversations without a user object or user id are not listed.
                    if (conversation["user"] is not JObject person || (string)person["id"] == null) continue;
                    // Collecting changes with |= lets the finally block save the settings once for
                    // the whole list.
                    remembered |= Remember(person, out var card);
                    int unread = (int?)conversation["unread"] ?? 0;
                    var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3), Tag = card };
                    // The appended "?" keeps Substring valid for an empty name: "" gives "?",
                    // "ana" gives "A".
                    line.Children.Add(new AvatarView { Width = 30, Height = 30, PhotoUrl = (string)card["avatarUrl"], Initials = (Name(card) + "?").Substring(0, 1).ToUpperInvariant(), Margin = new Thickness(0, 0, 8, 0) });
                    if (unread > 0)
                    {
                        var badge = new Border { Background = Brushes.Crimson, CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = unread.ToString(CultureInfo.InvariantCulture), FontSize = 10, Foreground = Brushes.White } };
                        DockPanel.SetDock(badge, Dock.Right);
                        line.Children.Add(badge);
                    }
                    var text = new StackPanel();
                    text.Children.Add(new EmojiBlock { Text = Name(card), FontWeight = unread > 0 ? FontWeights.Bold : FontWeights.Normal });
                    // The stored body may carry a quote; only the reply text is previewed.
                    var last = ChatQuote.Parse((string)conversation["lastMessage"]?["body"]).Body ?? "";
                    // Newlines become spaces and the preview is cut at 40 characters with an
                    // ellipsis.
                    text.Children.Add(new EmojiBlock { Text = last.Replace('\n', ' ').Length > 40 ? last.Replace('\n', ' ').Substring(0, 40) + "…" : last.Replace('\n', ' '), FontSize = 10, Foreground = Brushes.LightGray });
                    line.Children.Add(text);
                    inbox.Items.Add(line);
                    // The open conversation's row is selected again after the rebuild.
                    if ((string)card["id"] == PeerId) inbox.SelectedItem = line;
                }
            }
            // Changed cards are saved once, even when a later row fails.
            finally { rendering = false; if (remembered) main.Settings.Save(); }
        }

        internal async Task Open(JObject person)
        {
            if (Remember(person, out var card)) main.Settings.Save();
            peer = card;
            // Quote, messages, read mark and rows are cleared first, so the previous person's
            // conversation does not stay visible while the new one loads.
            quote = null; ShowQuote();
            messages = new List<JObject>(); lastRead = null;
            history.SetRows(messages);
            title.Text = Name(peer);
            UpdatePresence();
            input.IsEnabled = true; input.Focus();
            // true scrolls to the newest message once the answer arrives.
            await LoadConversation(true);
        }

        void UpdatePresence()
        {
            bool online = peer != null && main.MessageUserOnline(PeerId);
            presence.Text = peer == null ? "" : online ? "● ONLINE" : "○ OFFLINE";
            presence.Foreground = online ? Brushes.LightGreen : Brushes.Gray;
        }

        /// <summary>Only the newest load's answer is shown, so switching conversations never mixes them.</summary>
        async Task LoadConversation(bool toEnd)
        {
            if (peer == null) return;
            var id = PeerId;
            // Example: opening A starts load 1, switching to B starts load 2; when A's answer
            // arrives, 1 differs from 2 and it is dropped.
            int load = ++loads;
            var result = await main.Api.Call(Path);
            if (!Current || id != PeerId || load != loads) return;
            // Messages without an id are left out, since pins, hiding, reading and row lookup all
            // match on the id.
            messages = ((result["messages"] as JArray) ?? new JArray()).OfType<JObject>().Where(m => (string)m["id"] != null).ToList();
            // Measured before Show replaces the rows: within 40 pixels of the bottom counts as at
            // the end, so polling keeps following new messages unless the user scrolled up.
            bool atEnd = history.ScrollableHeight - history.VerticalOffset < 40;
            Show();
            if (toEnd || atEnd) history.ScrollToEnd();
            // The newest message from the other side is reported read once.
            var incoming = messages.LastOrDefault(m => (string)m["senderId"] == id);
            // Comparing with lastRead means a poll that finds the same newest incoming message
            // does not post again.
            if (incoming != null && (string)incoming["id"] != lastRead)
            {
                lastRead = (string)incoming["id"];
                await main.Api.Call(Path + "/read", "POST", new { });
            }
        }

        /// <summary>
        /// With no stored list a new empty one is returned and not stored; Toggle creates the
        /// stored lists.
        /// </summary>
        List<string> Stored(Dictionary<string, List<string>> lists) => lists != null && lists.TryGetValue(Conversation, out var ids) ? ids : new List<string>();

        /// <summary>Shows the messages not hidden on this device, grouped under their dates, and the pins.</summary>
        void Show()
        {
            var hidden = Stored(main.Settings.HiddenMessages);
            var marked = Stored(main.Settings.ChatPins);
            // A pinned row carries the mark in its JSON, which SetRows compares, so pinning rebuilds the bubble.
            history.SetRows(ChatPresentation.Group(messages.Where(m => !hidden.Contains((string)m["id"])).Select(m => marked.Contains((string)m["id"]) ? new JObject(m) { ["chatPinned"] = true } : m)));
            pins.Children.Clear();
            // Pins are listed in the order they were pinned.
            foreach (var id in marked)
            {
                var pinned = messages.FirstOrDefault(m => (string)m["id"] == id);
                // Pins of messages not in the loaded conversation, or hidden on this device, are
                // not listed.
                if (pinned == null || hidden.Contains(id)) continue;
                var body = (ChatQuote.Parse((string)pinned["body"]).Body ?? "").Replace('\n', ' ');
                // The pin shows the reply text without the quote, cut at 60 characters.
                var button = new Button { Content = new EmojiBlock { Text = "📌 " + (body.Length > 60 ? body.Substring(0, 60) + "…" : body) }, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(8, 3, 8, 3) };
                // The list may hold an earlier copy of an unchanged message, so it is found by id.
                button.Click += (s, e) => history.ScrollIntoView(history.Items.OfType<JObject>().FirstOrDefault(r => (string)r["id"] == id));
                pins.Children.Add(button);
            }
        }

        void Toggle(Func<AppSettings, Dictionary<string, List<string>>> lists, Action<AppSettings> create, string id)
        {
            // The settings dictionary is created through the given action when it does not exist
            // yet.
            if (lists(main.Settings) == null) create(main.Settings);
            var all = lists(main.Settings);
            if (!all.TryGetValue(Conversation, out var ids)) all[Conversation] = ids = new List<string>();
            // Remove fails when the id is absent, and then it is added: pinning "m1" adds it,
            // doing it again removes it.
            if (!ids.Remove(id)) ids.Add(id);
            main.Settings.Save();
            // The settings are saved before Show draws the conversation again with the new lists.
            Show();
        }

        void ShowQuote()
        {
            quoteBar.Visibility = quote == null ? Visibility.Collapsed : Visibility.Visible;
            quoteText.Text = quote == null ? "" : "Membalas " + quote.Author + ": " + quote.Excerpt;
        }

        FrameworkElement RenderRow(JObject message)
        {
            // Rows carrying chatDate are date separators, drawn as a centred label.
            if (message["chatDate"] != null)
                return new TextBlock { Text = ChatPresentation.DateLabel((string)message["chatDate"]), FontSize = 11, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 6) };
            // Own messages sit on the right in teal with a wide left margin; the other side's sit
            // on the left in dark grey.
            bool mine = (string)message["senderId"] == Account;
            var id = (string)message["id"];
            var parsed = ChatQuote.Parse((string)message["body"]);
            var stack = new StackPanel();
            var bubble = new Border
            {
                Child = stack, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(mine ? 60 : 4, 3, mine ? 4 : 60, 3),
                Background = new SolidColorBrush(mine ? Color.FromRgb(0, 84, 92) : Color.FromRgb(36, 36, 36)), HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            // When Parse finds a quoted author, the quote is drawn above the body with a cyan bar.
            if (parsed.Author != null)
            {
                var cited = new StackPanel();
                cited.Children.Add(new EmojiBlock { Text = parsed.Author, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.Cyan });
                cited.Children.Add(new EmojiBlock { Text = parsed.Excerpt, FontSize = 11, Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap, MaxWidth = 280 });
                stack.Children.Add(new Border { BorderBrush = Brushes.Cyan, BorderThickness = new Thickness(2, 0, 0, 0), Padding = new Thickness(6, 2, 4, 2), Margin = new Thickness(0, 0, 0, 4), Child = cited });
            }
            if (message["image"] is JObject image) stack.Children.Add(RenderImage(image));
            var body = parsed.Body ?? "";
            if (body.Length > 0)
            {
                // A body of up to three emoji becomes pictures; any other body goes through
                // MessageLinks.
                var content = EmojiContent(body);
                if (content == null)
                {
                    var text = MessageLinks.Render(body, main.OpenMessageLink);
                    text.Foreground = Brushes.White;
                    content = text;
                }
                stack.Children.Add(content);
            }
            // Show() marks every pinned row, so the mark is read from the row itself.
            bool pinned = (bool?)message["chatPinned"] == true;
            var time = ChatPresentation.Time((string)message["createdAt"])?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
            // Own messages show one tick, or two once readAt is present and not JSON null.
            stack.Children.Add(new TextBlock { Text = (pinned ? "📌 " : "") + time + (mine ? (message["readAt"] != null && message["readAt"].Type != JTokenType.Null ? "  ✓✓" : "  ✓") : ""), FontSize = 9, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 0, 0) });
            var menu = new ContextMenu();
            void Item(string header, Action action) => ChannelMenuItem(menu, header, action);
            Item("BALAS", () =>
            {
                // An image-only message is quoted as "🖼 Gambar" because its body is empty.
                var excerpt = body.Trim();
                quote = new ChatQuote { Author = mine ? Name(main.Api.User) : Name(peer), Excerpt = excerpt.Length > 0 ? excerpt : "🖼 Gambar" };
                ShowQuote(); input.Focus();
            });
            if (body.Length > 0) Item("SALIN", () => owner.CopyText(body, "Pesan disalin."));
            // The label follows the row's pin mark; Toggle saves and redraws, so the menu changes
            // with it.
            Item(pinned ? "LEPAS SEMATAN" : "SEMATKAN", () => Toggle(s => s.ChatPins, s => s.ChatPins = new Dictionary<string, List<string>>(), id));
            Item("SEMBUNYIKAN DI PERANGKAT INI", () => Toggle(s => s.HiddenMessages, s => s.HiddenMessages = new Dictionary<string, List<string>>(), id));
            bubble.ContextMenu = menu;
            return bubble;
        }

        /// <summary>A message picture: expired ones say so; others load and open in the viewer.</summary>
        FrameworkElement RenderImage(JObject image)
        {
            // Expired pictures are not loaded; only a notice is shown.
            if (ChatPresentation.Expired(image)) return new TextBlock { Text = "🖼 Gambar sudah kedaluwarsa", FontSize = 11, Foreground = Brushes.Gray };
            var picture = new Image { MaxWidth = 240, MaxHeight = 240, Stretch = Stretch.Uniform, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left };
            var holder = new Grid { MinHeight = 24 };
            var note = new TextBlock { Text = "Memuat gambar…", FontSize = 11, Foreground = Brushes.Gray };
            // The note and the picture share one grid cell, so the note shows until the picture
            // arrives.
            holder.Children.Add(note); holder.Children.Add(picture);
            // An async void local lets the row be returned at once; its errors are caught here,
            // since nothing awaits it.
            async void Load()
            {
                try
                {
                    var bitmap = await main.Api.LoadImage((string)image["url"]);
                    picture.Source = bitmap;
                    note.Text = bitmap == null ? "Gambar belum dapat dimuat." : "";
                }
                catch { note.Text = "Gambar belum dapat dimuat."; }
            }
            picture.MouseLeftButtonUp += (s, e) =>
            {
                // The viewer opens only once a bitmap has loaded.
                if (picture.Source is not System.Windows.Media.Imaging.BitmapSource source) return;
                var viewer = new ChatImageViewer(Window);
                viewer.Photo.Source = source;
                viewer.Show();
            };
            Load();
            return holder;
        }

        async Task Send()
        {
            // Thrown so the action reports it; no conversation means no path to send to.
            if (peer == null) throw new InvalidOperationException("Pilih percakapan terlebih dahulu.");
            var text = input.Text.Trim();
            // A message with neither text nor a picture is not sent.
            if (text.Length == 0 && pendingImage == null) return;
            // The composer holds at most 2000 characters; a quote must fit in the same limit.
            var body = ChatQuote.Compose(quote, text, 2000);
            var id = PeerId;
            var request = new JObject { ["body"] = body };
            // The picture goes in the same request, in the body the program's uploads send.
            if (pendingImage != null) { request["dataUrl"] = Convert.ToBase64String(pendingImage); request["contentType"] = "image/jpeg"; }
            var result = await main.Api.Call(Path, "POST", request);
            // If the window is no longer current or the conversation changed meanwhile, the
            // composer, quote and picture are left as they are.
            if (!Current || id != PeerId) return;
            input.Clear(); quote = null; ShowQuote(); pendingImage = null; attach.Content = "🖼";
            // The sent message is added only when its id is not already present, so a poll that
            // already fetched it adds no duplicate.
            if (result["message"] is JObject sent && !messages.Any(m => (string)m["id"] == (string)sent["id"])) messages.Add(sent);
            Show();
            history.ScrollToEnd();
            // The list is refreshed so this conversation's preview shows the new message.
            await LoadInbox(false);
        }

        /// <summary>
        /// Every 4 s the open conversation and the online mark, every 16 s the list. An offline
        /// shell sends nothing; another account closes the window.
        /// </summary>
        async Task Poll()
        {
            // Another account or server closes the window, and its Closed handler then stops the
            // timer.
            if (!Current) { if (!Window.IsClosed) Window.Close(); return; }
            // While the shell is set offline, nothing is polled, not even the online mark.
            if (main.ManualOffline) return;
            UpdatePresence();
            try
            {
                await LoadConversation(false);
                // With a 4-second interval, every fourth tick refreshes the list every 16 seconds.
                if (++ticks % 4 == 0) await LoadInbox(false);
                // A successful round clears any error shown earlier.
                Window.ReportError(null);
            }
            catch (Exception e) { if (!Window.IsClosed) Window.ReportError(Dialogs.Friendly(e.Message)); }
        }
    }
}
