using Core;
using Core.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace HostStandIn
{
    public enum DialogKind { Alert, ActionSheet, Prompt }

    /// <summary>A dialog the app awaits until the driver answers it.</summary>
    public sealed class PendingDialog
    {
        public DialogKind Kind { get; init; }
        public string Title { get; init; }
        public string Message { get; init; }
        public string Accept { get; init; }
        public string Cancel { get; init; }
        public string Destruction { get; init; }
        public IReadOnlyList<string> Buttons { get; init; } = [];
        public string InitialValue { get; init; }
        internal readonly TaskCompletionSource<string> Result = new();

        /// <summary>Every answer button, in the order a phone shows them.</summary>
        public IEnumerable<string> Choices => new[] { Destruction }.Concat(Buttons).Append(Accept).Append(Cancel).Where(b => b != null);

        public override string ToString() =>
            $"{Kind} \"{Title}\": {Message}{(InitialValue != null ? " [" + InitialValue + "]" : "")} -> {string.Join(" / ", Choices)}";
    }

    /// <summary>
    /// The host stand-in: starts the app as a phone's MAUI host does (dispatcher, Essentials, window, dialogs),
    /// shows the top page as text and performs what a user does on it. All state is process-wide: one at a time.
    /// </summary>
    public sealed class AppHost
    {
        static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);
        readonly List<PendingDialog> dialogs = new();
        readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> realised = new();
        readonly ConditionalWeakTable<Cell, object> appeared = new();

        public UiThread Ui { get; private set; }
        public HostConnectivity Network { get; private set; }
        public MauiApp MauiApp { get; private set; }
        public Application App { get; private set; }
        public Window Window { get; private set; }
        public string DataDir { get; private set; }

        /// <summary>Dialogs waiting for an answer, oldest first.</summary>
        public IReadOnlyList<PendingDialog> Dialogs { get { lock (dialogs) return dialogs.ToList(); } }

        /// <summary>The page on top: the modal stack's top, else the navigation stack's current page.</summary>
        public Page CurrentPage => Ui.Invoke(TopPage);

        /// <summary>
        /// Starts the app with its data in dataDir. With serverUrl, the device settings row's webserviceurl is
        /// written before App is created.
        /// </summary>
        public void Start(string dataDir, string serverUrl = null)
        {
            DataDir = Directory.CreateDirectory(dataDir).FullName;
            Ui = new UiThread();
            DispatcherProvider.SetCurrent(Ui);
            Network = new HostConnectivity(Ui);
            Ui.Invoke(() =>
            {
                DependencyService.RegisterSingleton<IFontNamedSizeService>(new HostFontSizes());
                MauiApp = MauiProgram.CreateMauiApp(builder =>
                {
                    var s = builder.Services;
                    s.AddSingleton<IConnectivity>(Network);
                    s.AddSingleton<IFileSystem>(new HostFileSystem(DataDir));
                    s.AddSingleton<IAppInfo>(new HostAppInfo());
                    s.AddSingleton<IPreferences>(new HostPreferences());
                    s.AddSingleton<IDeviceInfo>(new HostDeviceInfo());
                    s.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) => async (page, a) =>
                        await Ask(new PendingDialog { Kind = DialogKind.Alert, Title = a.Title, Message = a.Message, Accept = a.Accept, Cancel = a.Cancel }) is { } answer && answer == a.Accept);
                    s.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", (_, _) => (page, a) =>
                        Ask(new PendingDialog { Kind = DialogKind.ActionSheet, Title = a.Title, Cancel = a.Cancel, Destruction = a.Destruction, Buttons = a.Buttons?.ToList() ?? [] }));
                    s.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt", (_, _) => (page, a) =>
                        Ask(new PendingDialog { Kind = DialogKind.Prompt, Title = a.Title, Message = a.Message, Accept = a.Accept, Cancel = a.Cancel, InitialValue = a.InitialValue ?? "" }));
                });
                // The shared connection follows this start's data folder (a process runs one start on a phone).
                BaseDataAccess.ResetConnection();
                if (serverUrl != null)
                {
                    BaseDataAccess.CreateTables();
                    var settings = DeviceSettingsDataAccess.GetDeviceSettings();
                    settings.webserviceurl = serverUrl;
                    DeviceSettingsDataAccess.UpdateSettings(settings);
                }
                var context = new MauiContext(MauiApp.Services);
                App = (Application)MauiApp.Services.GetRequiredService<IApplication>();
                App.Handler = new StubHandler(context, Ui);
                Window = (Window)((IApplication)App).CreateWindow(new ActivationState(context));
                // The window's handler comes before any page's, so the dialog services are subscribed.
                Window.Handler = new StubHandler(context, Ui);
                foreach (var page in Window.GetVisualTreeDescendants().OfType<Page>().Where(p => p.Handler == null))
                    page.Handler = new StubHandler(context, Ui);
                App.DescendantAdded += (_, e) =>
                {
                    if (e.Element is Page page && page.Handler == null) page.Handler = new StubHandler(context, Ui);
                };
                ((IWindow)Window).Created();
                ((IWindow)Window).Activated();
            });
            WaitIdle();
        }

        Task<string> Ask(PendingDialog dialog)
        {
            lock (dialogs) dialogs.Add(dialog);
            return dialog.Result.Task;
        }

        /// <summary>Waits until the app is idle: UI work done, and async work finished or a dialog pending.</summary>
        public bool WaitIdle(int timeoutMs = 60000) => Ui.WaitIdle(() => Dialogs.Count > 0, timeoutMs);

        /// <summary>Waits until condition (checked on the UI thread) holds.</summary>
        public bool WaitUntil(Func<bool> condition, int timeoutMs = 60000)
        {
            var end = Environment.TickCount64 + timeoutMs;
            while (!Ui.Invoke(condition))
            {
                if (Environment.TickCount64 > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Answers the oldest dialog: an alert or action sheet by a button's text, a prompt with the text
        /// typed; null cancels.
        /// </summary>
        public void Answer(string answer)
        {
            var dialog = Dialogs.FirstOrDefault() ?? throw new InvalidOperationException("No dialog is pending.");
            if (answer != null && dialog.Kind != DialogKind.Prompt)
                answer = dialog.Choices.FirstOrDefault(c => Same(c, answer))
                    ?? throw new ArgumentException($"No button \"{answer}\" in {dialog}");
            if (answer == null && dialog.Kind == DialogKind.ActionSheet) answer = dialog.Cancel;
            Ui.Invoke(() =>
            {
                lock (dialogs) dialogs.Remove(dialog);
                dialog.Result.SetResult(answer);
            });
            WaitIdle();
        }

        /// <summary>Taps the nth button, toolbar item, list row or tappable view whose text is text (else contains it).</summary>
        public void Tap(string text, int nth = 0)
        {
            Ui.Invoke(() =>
            {
                var node = Find(Scan().Where(n => n.Kind is "button" or "toolbar" or "tap" or "row" or "swipe"), text, nth);
                switch (node.Element)
                {
                    case Button button: button.SendPressed(); button.SendReleased(); button.SendClicked(); break;
                    case ToolbarItem item: if (item.IsEnabled) ((IMenuItemController)item).Activate(); break;
                    case Microsoft.Maui.Controls.ISwipeItem swipe: swipe.OnInvoked(); break;
                    case Cell cell: ((ListView)cell.Parent).NotifyRowTapped(node.Index, cell); break;
                    case View view when node.Kind == "row":
                        if (node.Owner is SelectableItemsView list && list.SelectionMode == SelectionMode.Single) list.SelectedItem = view.BindingContext;
                        else if (node.Owner is SelectableItemsView multi && multi.SelectionMode == SelectionMode.Multiple)
                        {
                            if (!multi.SelectedItems.Remove(view.BindingContext)) multi.SelectedItems.Add(view.BindingContext);
                        }
                        FireTaps(view);
                        break;
                    case View view: FireTaps(view); break;
                }
            });
            WaitIdle();
        }

        /// <summary>
        /// Types value into the input (entry, editor, search bar, picker, switch, check box, stepper, date or time picker)
        /// named by its placeholder or title, or by its #index on the screen. submit presses the keyboard's
        /// return key (Completed / search button) after typing.
        /// </summary>
        public void Type(string target, string value, bool submit = false)
        {
            Ui.Invoke(() =>
            {
                var inputs = Scan().Where(n => n.Kind == "input").ToList();
                var node = int.TryParse(target.TrimStart('#'), out var i) && i >= 0 && i < inputs.Count ? inputs[i] : Find(inputs, target, 0);
                var on = value.Trim().ToLowerInvariant() is "on" or "true" or "yes" or "1";
                var view = (IView)node.Element;
                view.IsFocused = true;
                switch (node.Element)
                {
                    case InputView input:
                        input.Text = value;
                        if (submit && input is Entry entry) entry.SendCompleted();
                        if (submit && input is SearchBar bar) ((ISearchBarController)bar).OnSearchButtonPressed();
                        break;
                    case Picker picker:
                        var index = picker.Items.ToList().FindIndex(x => Same(x, value));
                        if (index < 0) index = picker.Items.ToList().FindIndex(x => x.Contains(value, StringComparison.OrdinalIgnoreCase));
                        if (index < 0) throw new ArgumentException($"No item \"{value}\" in picker \"{node.Text}\"");
                        picker.SelectedIndex = index;
                        break;
                    case Switch s: s.IsToggled = on; break;
                    case CheckBox c: c.IsChecked = on; break;
                    case Stepper st: st.Value = double.Parse(value); break;
                    case DatePicker d: d.Date = DateTime.Parse(value); break;
                    case TimePicker t: t.Time = TimeSpan.Parse(value); break;
                }
                view.IsFocused = false;
            });
            WaitIdle();
        }

        /// <summary>The phone's back button: the top modal page, else the navigation page, handles it or pops.</summary>
        public void Back()
        {
            Ui.Invoke(() =>
            {
                var modals = Window.Navigation.ModalStack;
                if (modals.Count == 0) Window.Page.SendBackButtonPressed();
                else if (!modals[^1].SendBackButtonPressed()) Window.Navigation.PopModalAsync();
            });
            WaitIdle();
        }

        /// <summary>Swipes the top page's carousel to its next item (back: the previous one).</summary>
        public void Swipe(bool back = false)
        {
            Ui.Invoke(() =>
            {
                var carousel = ((IVisualTreeElement)TopPage()).GetVisualTreeDescendants().OfType<CarouselView>().FirstOrDefault(c => c.IsVisible)
                    ?? throw new InvalidOperationException("No carousel on the screen.");
                carousel.Position = Math.Clamp(carousel.Position + (back ? -1 : 1), 0, Math.Max(0, Items(carousel).Count - 1));
            });
            WaitIdle();
        }

        /// <summary>
        /// Switches the network between Internet and None (ConnectivityChanged is raised) and waits for the
        /// reconnect work: done once nothing has run for 3 s (it awaits file and database work between requests).
        /// </summary>
        public void SetNetwork(bool online)
        {
            Network.Set(online);
            Ui.WaitIdle(() => Dialogs.Count > 0, 60000, 3000, 3000);
        }

        /// <summary>The top page as text: title, toolbar, its views and list rows, pending dialogs and errors.</summary>
        public string Screen() => Ui.Invoke(() =>
        {
            var page = TopPage();
            var sb = new StringBuilder();
            sb.AppendLine($"== {page?.Title} ({page?.GetType().Name}){(Window.Navigation.ModalStack.Count > 0 ? " [modal]" : "")}");
            int input = 0;
            foreach (var n in Scan())
            {
                var pad = new string(' ', 2 + 2 * n.Depth);
                sb.AppendLine(n.Kind switch
                {
                    "toolbar" => $"  toolbar [{n.Text}]",
                    "button" => $"{pad}[{n.Text}]{(((VisualElement)n.Element).IsEnabled ? "" : " (disabled)")}",
                    "tap" => $"{pad}<{n.Text}>",
                    "row" => $"{pad}row {n.Index}: {n.Text}",
                    "swipe" => $"{pad}<swipe: {n.Text}>",
                    "input" => $"{pad}#{input++} {Describe(n.Element)}",
                    _ => pad + n.Text,
                });
            }
            foreach (var d in Dialogs) sb.AppendLine("!! " + d);
            lock (Ui.Errors) foreach (var e in Ui.Errors) sb.AppendLine("ERROR " + e.GetType().Name + ": " + e.Message);
            return sb.ToString();
        });

        static string Describe(Element e) => e switch
        {
            InputView i => $"{i.GetType().Name} \"{i.Placeholder}\": {i.Text}",
            Picker p => $"Picker \"{p.Title}\": {(p.SelectedIndex >= 0 ? p.Items[p.SelectedIndex] : "-")} {{{string.Join("|", p.Items)}}}",
            Switch s => $"Switch: {(s.IsToggled ? "on" : "off")}",
            CheckBox c => $"CheckBox: {(c.IsChecked ? "on" : "off")}",
            Stepper s => $"Stepper: {s.Value}",
            DatePicker d => $"DatePicker: {d.Date:yyyy-MM-dd}",
            TimePicker t => $"TimePicker: {t.Time:hh\\:mm}",
            _ => e.GetType().Name,
        };

        Page TopPage()
        {
            var modals = Window.Navigation.ModalStack;
            var page = modals.Count > 0 ? modals[^1] : Window.Page;
            while (page is NavigationPage nav) page = nav.CurrentPage;
            return page;
        }

        sealed record Node(Element Element, string Kind, string Text, int Depth, int Index = 0, Element Owner = null);

        static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        static Node Find(IEnumerable<Node> nodes, string text, int nth)
        {
            var list = nodes.ToList();
            var hits = list.Where(n => Same(n.Text, text)).ToList();
            if (hits.Count <= nth) hits = list.Where(n => n.Text?.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase) == true).ToList();
            return hits.Count > nth ? hits[nth] : throw new ArgumentException($"Nothing named \"{text}\" on the screen.");
        }

        /// <summary>What the top page shows, in order: toolbar items, then its visual tree with list rows realised.</summary>
        List<Node> Scan()
        {
            var nodes = new List<Node>();
            var page = TopPage();
            if (page == null) return nodes;
            var toolbar = page.ToolbarItems.AsEnumerable();
            for (Element p = page.Parent; p != null; p = p.Parent)
                if (p is NavigationPage nav) toolbar = toolbar.Concat(nav.ToolbarItems);
            foreach (var item in toolbar) nodes.Add(new Node(item, "toolbar", item.Text, 0));
            Walk(page, 0, false, nodes);
            return nodes;
        }

        static bool Tappable(View v) => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static void FireTaps(View v)
        {
            foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                SendTapped.Invoke(g, [v, null]);
        }

        /// <summary>The texts a view shows (its own and its descendants'), joined.</summary>
        static string Texts(Element e)
        {
            var texts = new List<string>();
            void Add(Element x)
            {
                if (x is VisualElement { IsVisible: false }) return;
                var t = x switch
                {
                    Label l => l.FormattedText?.ToString() ?? l.Text,
                    Button b => b.Text,
                    InputView i => i.Text,
                    Image i => (i.Source as FileImageSource)?.File,
                    _ => null,
                };
                if (!string.IsNullOrWhiteSpace(t)) texts.Add(t.Trim());
                var children = x is SwipeView swipe ? [swipe.Content] : ((IVisualTreeElement)x).GetVisualChildren().OfType<Element>();
                foreach (var c in children.Where(c => c != null)) Add(c);
            }
            Add(e);
            return string.Join(" | ", texts);
        }

        void Walk(Element e, int depth, bool inRow, List<Node> nodes)
        {
            if (e is VisualElement { IsVisible: false }) return;
            switch (e)
            {
                case ListView list:
                    var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        var cell = cells[i];
                        var view = (cell as ViewCell)?.View;
                        // A renderer tells a cell when it comes on screen.
                        if (appeared.TryAdd(cell, null)) cell.SendAppearing();
                        nodes.Add(new Node(cell, "row", view != null ? Texts(view) : cell is TextCell tc ? tc.Text + " | " + tc.Detail : cell.BindingContext?.ToString(), depth, i, list));
                        if (view != null) Walk(view, depth + 1, true, nodes);
                    }
                    return;
                case CarouselView carousel:
                    var slides = Items(carousel);
                    if (carousel.Position >= 0 && carousel.Position < slides.Count)
                        Walk(Realise(carousel, slides, carousel.Position), depth, inRow, nodes);
                    return;
                case ItemsView items:
                    var rows = Items(items);
                    // A renderer shows the EmptyView (a view) while there are no items.
                    if (rows.Count == 0 && items.EmptyView is View empty) Walk(empty, depth, inRow, nodes);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var view = Realise(items, rows, i);
                        nodes.Add(new Node(view, "row", Texts(view), depth, i, items));
                        Walk(view, depth + 1, true, nodes);
                    }
                    return;
                case Button b:
                    nodes.Add(new Node(b, "button", b.Text, depth));
                    return;
                case InputView or Picker or Switch or CheckBox or Stepper or DatePicker or TimePicker:
                    nodes.Add(new Node(e, "input", (e as InputView)?.Placeholder ?? (e as Picker)?.Title, depth));
                    return;
                case SwipeView swipe:
                    // The items a swipe reveals, shown as if swiped open.
                    foreach (var item in new[] { swipe.LeftItems, swipe.RightItems, swipe.TopItems, swipe.BottomItems }.SelectMany(x => x ?? []))
                        nodes.Add(new Node((Element)item, "swipe", item is SwipeItemView view ? Texts(view.Content) : (item as SwipeItem)?.Text, depth));
                    if (swipe.Content != null) Walk(swipe.Content, depth, inRow, nodes);
                    return;
                case View v when Tappable(v):
                    nodes.Add(new Node(v, "tap", Texts(v), depth));
                    if (v is Label or Image) return;
                    break;
                case Label l when !inRow:
                    var text = l.FormattedText?.ToString() ?? l.Text;
                    if (!string.IsNullOrWhiteSpace(text)) nodes.Add(new Node(l, "label", text, depth));
                    return;
            }
            foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
                Walk(child, depth, inRow, nodes);
        }

        static List<object> Items(ItemsView view) => view.ItemsSource?.Cast<object>().ToList() ?? [];

        /// <summary>
        /// What a platform renderer does for an item: the template's content (or the selector's choice) with the
        /// item as BindingContext, as a logical child of the items view. Views are kept while their item is listed and
        /// the ItemsSource is not set again (a renderer then makes them anew).
        /// </summary>
        View Realise(ItemsView owner, List<object> items, int index)
        {
            var map = realised.GetValue(owner, _ =>
            {
                var views = new Dictionary<object, View>(ReferenceEqualityComparer.Instance);
                owner.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == ItemsView.ItemsSourceProperty.PropertyName)
                    {
                        foreach (var old in views.Values) owner.RemoveLogicalChild(old);
                        views.Clear();
                    }
                };
                return views;
            });
            foreach (var gone in map.Keys.Except(items, ReferenceEqualityComparer.Instance).ToList())
            {
                owner.RemoveLogicalChild(map[gone]);
                map.Remove(gone);
            }
            var item = items[index];
            if (map.TryGetValue(item, out var view)) return view;
            var template = owner.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, owner) : owner.ItemTemplate;
            var content = template?.CreateContent();
            view = (content as ViewCell)?.View ?? content as View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            owner.AddLogicalChild(view);
            return map[item] = view;
        }
    }
}
