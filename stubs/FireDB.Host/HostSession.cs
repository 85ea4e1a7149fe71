// Stand-in for the Windows host of the FireDB app (what WinUI does for it): starts the app's real
// start, FireDB.MauiProgram.CreateMauiApp(), on the host's UI thread, creates its window, hands
// MAUI's dialogs (DisplayAlert, DisplayActionSheet, DisplayPrompt) to the user, and takes a user's
// commands one line at a time, printing the page (or the dialog) on top after each.
// Tests drive it the same way: HostSession.Start() and Execute("click BtnLogin") (or Run on a reader).
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace FireDB.Host;

public sealed class HostSession : IDisposable
{
    /// <summary>The app's start, looked up at run time.</summary>
    public const string AppStart = "FireDB.MauiProgram, FireDB";

    public const string Commands =
        "show, click <name|text>, type <name|placeholder> <text>, pick <name> <item>, check <name>, select <list> <index>, back, quit";

    private sealed record Dialog(string Text, Func<string, bool> TryAnswer);

    private readonly UiThread _ui = new();
    private readonly List<Window> _windows = new();
    private readonly List<Dialog> _dialogs = new();
    private readonly List<string> _notes = new();
    private MauiApp? _app;
    private IApplication? _application;
    private IServiceProvider? _hostServices;
    private CommandMapper<IView, HostViewHandler>? _viewCommands;

    static HostSession()
    {
        DispatcherProvider.SetCurrent(UiDispatcherProvider.Instance);
        HttpWatch.Start();
    }

    private HostSession()
    {
        _ui.Unhandled = e => { Note("unhandled exception: " + Describe(e)); Console.Error.WriteLine(e); };
        HostEssentials.Install(_ui);
        typeof(FilePicker).GetMethod("SetDefault", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new HostFilePicker(this)]);
    }

    /// <summary>The file picker Windows shows: the user answers with the file's path ("cancel" picks none).</summary>
    private sealed class HostFilePicker(HostSession host) : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            var result = new TaskCompletionSource<FileResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
            host.Open("FILE PICKER", options?.PickerTitle, null, "answer with a file's path; \"cancel\" picks none", answer =>
                IsNo(answer) ? result.TrySetResult(null)
                : File.Exists(answer.Trim()) && result.TrySetResult(HostFiles.Open(Path.GetFullPath(answer.Trim()))));
            return result.Task;
        }

        public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) => [await PickAsync(options)];
    }

    /// <summary>The longest the host waits for the app to settle after a command.</summary>
    public TimeSpan MaxWait { get; set; } = TimeSpan.FromSeconds(
        int.TryParse(Environment.GetEnvironmentVariable("FIREDB_HOST_WAIT_SECONDS"), out int s) ? s : 30);

    /// <summary>True once the user quit or the app closed its last window.</summary>
    public bool Ended { get; private set; }

    /// <summary>Starts the app (by default its real start, <see cref="AppStart"/>) and waits until it settled.</summary>
    public static HostSession Start(Func<MauiApp>? createApp = null)
    {
        var session = new HostSession();
        var create = createApp ?? FindAppStart();
        session._ui.Invoke(() => { session.Boot(create); return 0; });
        session.WaitIdle();
        return session;
    }

    /// <summary>The start command's loop: prints the page, then runs each line of <paramref name="input"/>.</summary>
    public static int Run(TextReader input, TextWriter output, Func<MauiApp>? createApp = null)
    {
        HostSession session;
        try { session = Start(createApp); }
        catch (Exception e)
        {
            output.WriteLine("! the app did not start: " + Describe(e));
            if (e is not HostException) Console.Error.WriteLine(e);
            return 1;
        }
        using (session)
        {
            output.Write(session.Show());
            output.Flush();
            string? line;
            while (!session.Ended && (line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                output.WriteLine("> " + line.Trim());
                output.Write(session.Execute(line));
                output.Flush();
            }
        }
        return 0;
    }

    /// <summary>Runs one command (or answers the dialog on top), waits until the app settled, returns what is printed.</summary>
    public string Execute(string line)
    {
        if (Ended) return "";
        line = line.Trim();
        var dialog = TopDialog();
        if (dialog != null && !line.Equals("show", StringComparison.OrdinalIgnoreCase) && !line.Equals("quit", StringComparison.OrdinalIgnoreCase))
        {
            if (dialog.TryAnswer(line)) lock (_dialogs) _dialogs.Remove(dialog);
            else Note($"'{line}' does not answer the dialog: answer yes, no or a button's text");
        }
        else
        {
            try { RunCommand(line); }
            catch (HostException e) { Note(e.Message); }
            catch (Exception e) { Note("unhandled exception: " + Describe(e)); }
        }
        if (Ended) return TakeNotes();
        WaitIdle();
        return Show();
    }

    /// <summary>What the user sees now: the dialog on top, or the page (popup/modal) on top.</summary>
    public string Show()
    {
        var dialog = TopDialog();
        var text = dialog?.Text ?? _ui.Invoke(() => CurrentScreen().Text);
        return TakeNotes() + text;
    }

    private void RunCommand(string line)
    {
        int space = line.IndexOf(' ');
        string verb = (space < 0 ? line : line[..space]).ToLowerInvariant(), rest = space < 0 ? "" : line[(space + 1)..].Trim();
        string first = rest.Split(' ', 2)[0], second = rest.Contains(' ') ? rest.Split(' ', 2)[1] : "";
        switch (verb)
        {
            case "show": return;
            case "quit": Quit(); return;
            case "back": _ui.Invoke(() => { Back(); return 0; }); return;
        }
        if (rest.Length == 0) throw new HostException($"unknown command '{line}'; commands: {Commands}");
        _ui.Invoke(() =>
        {
            var screen = CurrentScreen();
            switch (verb)
            {
                case "click": screen.Click(rest); break;
                case "type": screen.Type(rest); break;
                case "pick": screen.Pick(first, second); break;
                case "check": screen.Check(rest); break;
                case "select": screen.Select(first, second); break;
                default: throw new HostException($"unknown command '{line}'; commands: {Commands}");
            }
            return 0;
        });
    }

    // ---- start, windows, pages ----

    private static Func<MauiApp> FindAppStart()
    {
        var method = Type.GetType(AppStart)?.GetMethod("CreateMauiApp", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes);
        if (method == null)
            throw new HostException($"the app's start {AppStart.Split(',')[0]}.CreateMauiApp() is not in the build of FireDB yet");
        return () =>
        {
            try { return (MauiApp)method.Invoke(null, null)!; }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
        };
    }

    private void Boot(Func<MauiApp> create)
    {
        _app = create();
        var own = new ServiceCollection();
        own.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) => OnAlert);
        own.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", (_, _) => OnActionSheet);
        own.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt", (_, _) => OnPrompt);
        _hostServices = own.BuildServiceProvider();

        var platformApplication = new HostPlatformApplication(new HostServices(_app.Services, _hostServices));
        IPlatformApplication.Current = platformApplication;
        _application = platformApplication.Application = _app.Services.GetRequiredService<IApplication>();
        var appCommands = new CommandMapper<IElement, HostElementHandler>
        {
            ["OpenWindow"] = (_, _, args) => OpenWindow((args as OpenWindowRequest)?.State),
            ["CloseWindow"] = (_, _, args) => CloseWindow((Window)args!),
            ["ActivateWindow"] = (_, _, args) => { if (_windows.Remove((Window)args!)) _windows.Add((Window)args!); },
            ["Terminate"] = (_, _, _) => Quit(),
        };
        Attach(_application, new HostElementHandler(appCommands), new MauiContext(platformApplication.Services));
        OpenWindow(null);
    }

    private void OpenWindow(IPersistedState? state)
    {
        var scope = _app!.Services.CreateScope();
        var context = new MauiContext(new HostServices(scope.ServiceProvider, _hostServices!));
        foreach (var init in context.Services.GetServices<IMauiInitializeScopedService>())
            init.Initialize(context.Services);
        var window = (Window)_application!.CreateWindow(state == null ? new ActivationState(context) : new ActivationState(context, state));
        Attach(window, new HostElementHandler(new CommandMapper<IElement, HostElementHandler>()), context);
        _windows.Add(window);
        // As WinUI realizes each element shown, every view that enters the window gets its handler.
        window.DescendantAdded += (_, e) => AttachTree(e.Element, context);
        AttachTree(window, context);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    private void CloseWindow(Window window)
    {
        if (!_windows.Remove(window)) return;
        ((IWindow)window).Destroying();
        if (_windows.Count == 0) Quit();
    }

    private static void Attach(IElement element, IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    private void AttachTree(Element element, IMauiContext context)
    {
        if (element is VisualElement { Handler: null } view)
        {
            Attach(view, new HostViewHandler(ViewCommands()), context);
            // As WinUI does, new content gets its handler before its Loaded: MAUI sends Loaded while parenting it,
            // after this event and before the window's DescendantAdded.
            if (view is IContentView holder)
                view.PropertyChanged += (_, e) => { if (e.PropertyName == "Content" && holder.Content is Element content) AttachTree(content, context); };
        }
        foreach (var child in ((IElementController)element).LogicalChildren) AttachTree(child, context);
    }

    private CommandMapper<IView, HostViewHandler> ViewCommands() => _viewCommands ??= new()
    {
        // The platform shows the requested stack and reports it shown (as WinUI's navigation does, once the UI is free).
        ["RequestNavigation"] = (handler, view, args) =>
        {
            var request = (NavigationRequest)args!;
            foreach (var page in request.NavigationStack.OfType<Element>()) AttachTree(page, handler.MauiContext!);
            _ui.Post(_ => ((IStackNavigation)view).NavigationFinished(request.NavigationStack), null);
        },
        // Nothing is drawn: a scroll is done at once, a script finds no page to run in.
        ["RequestScrollTo"] = (_, view, _) => ((IScrollView)view).ScrollFinished(),
        ["EvaluateJavaScriptAsync"] = (_, _, args) => (args as EvaluateJavaScriptAsyncRequest)?.TrySetResult(null!),
        // A focus request is granted: there is no keyboard focus to move.
        ["Focus"] = (_, _, args) => (args as FocusRequest)?.TrySetResult(true),
    };

    private Screen CurrentScreen()
    {
        var window = _windows.LastOrDefault() ?? throw new HostException("the app has no window open");
        var modal = window.Navigation.ModalStack.LastOrDefault();
        var page = Innermost(modal ?? window.Page ?? throw new HostException("the window shows no page"));
        string where = (modal != null ? "popup" : "page") + (_windows.Count > 1 ? $", window {_windows.Count} of {_windows.Count}" : "");
        string title = string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\"";
        return Screen.Of(page, $"== {page.GetType().Name}{title} ({where})");
    }

    private static Page Innermost(Page page) => page switch
    {
        NavigationPage { CurrentPage: { } p } => Innermost(p),
        Shell { CurrentPage: { } p } => Innermost(p),
        FlyoutPage { Detail: { } p } => Innermost(p),
        TabbedPage { CurrentPage: { } p } => Innermost(p),
        _ => page,
    };

    private void Back()
    {
        var window = _windows.LastOrDefault() ?? throw new HostException("the app has no window open");
        var top = window.Navigation.ModalStack.LastOrDefault() ?? window.Page;
        if (top != null && top.SendBackButtonPressed()) return;
        if (_windows.Count > 1) _application!.CloseWindow(window);   // the user closes the extra window
        else Note("nothing to go back to");
    }

    private void Quit()
    {
        if (Ended) return;
        Ended = true;
        Note("the app has ended");
        try
        {
            _ui.Invoke(() =>
            {
                // The process end closes the start page's card-reader connection (it reconnects until stopped).
                foreach (var page in _windows.SelectMany(w => w.Page is null ? [] : w.Page.Navigation.NavigationStack.Append(w.Page)).OfType<FireDB.MainPage>().Distinct())
                    (typeof(FireDB.MainPage).GetField("_rfidStream", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(page) as IAsyncDisposable)?.DisposeAsync();
                // A window's end may close another (the main window closes the PIM window): each is destroyed once.
                foreach (var window in _windows.ToList()) if (_windows.Remove(window)) ((IWindow)window).Destroying();
                _windows.Clear();
                return 0;
            }, TimeSpan.FromSeconds(10));
        }
        catch (Exception e) { Note("unhandled exception: " + Describe(e)); }
    }

    public void Dispose()
    {
        Quit();
        _ui.Dispose();
        // DisposeAsync: the app holds services that only dispose asynchronously (the assistant bridge listener)
        try { _app?.DisposeAsync().AsTask().GetAwaiter().GetResult(); } catch (Exception) { /* the process ends with it */ }
    }

    // ---- dialogs (the host's keyed delegates) ----

    private Task<bool> OnAlert(Page page, AlertArguments a)
    {
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        string buttons = (a.Accept != null ? $"[{a.Accept}] " : "") + $"[{a.Cancel}]";
        Open("ALERT", a.Title, a.Message, buttons, answer =>
        {
            if (a.Accept != null && (Is(answer, a.Accept) || IsYes(answer))) return result.TrySetResult(true);
            if (Is(answer, a.Cancel) || IsNo(answer) || (a.Accept == null && IsYes(answer))) return result.TrySetResult(false);
            return false;
        });
        return result.Task;
    }

    private Task<string> OnActionSheet(Page page, ActionSheetArguments a)
    {
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var choices = a.Buttons.Append(a.Destruction).Append(a.Cancel).Where(b => b != null).ToList();
        Open("ACTION SHEET", a.Title, null, string.Join(" ", choices.Select(b => $"[{b}]")), answer =>
        {
            var chosen = choices.FirstOrDefault(b => Is(answer, b)) ?? (IsNo(answer) ? a.Cancel : null);
            return chosen != null && result.TrySetResult(chosen);
        });
        return result.Task;
    }

    private Task<string> OnPrompt(Page page, PromptArguments a)
    {
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        string hint = string.IsNullOrEmpty(a.Placeholder) ? "" : $" ({a.Placeholder})";
        Open("PROMPT", a.Title, a.Message, $"[{a.Accept}] [{a.Cancel}]  answer with the text{hint}; \"{a.Accept}\" keeps \"{a.InitialValue}\", \"{a.Cancel}\" cancels", answer =>
        {
            if (Is(answer, a.Cancel)) return result.TrySetResult(null!);
            string text = Is(answer, a.Accept) ? a.InitialValue ?? "" : answer;
            return result.TrySetResult(a.MaxLength > 0 && text.Length > a.MaxLength ? text[..a.MaxLength] : text);
        });
        return result.Task;
    }

    private void Open(string kind, string? title, string? message, string buttons, Func<string, bool> answer)
    {
        var text = new StringBuilder($"== {kind}: {title}\n");
        foreach (var line in (message ?? "").Split('\n').Where(l => l.Trim().Length > 0)) text.Append("  ").AppendLine(line.TrimEnd());
        text.Append("  ").AppendLine(buttons);
        lock (_dialogs) _dialogs.Add(new Dialog(text.ToString(), answer));
    }

    private Dialog? TopDialog()
    {
        lock (_dialogs) return _dialogs.FirstOrDefault();
    }

    private static bool Is(string answer, string? button) => button != null && string.Equals(answer.Trim(), button.Trim(), StringComparison.OrdinalIgnoreCase);
    private static bool IsYes(string answer) => answer.Trim().ToLowerInvariant() is "yes" or "y" or "ok" or "ja";
    private static bool IsNo(string answer) => answer.Trim().ToLowerInvariant() is "no" or "n" or "nein" or "cancel";

    // ---- waiting, notes ----

    /// <summary>Waits until the UI thread is idle, no HTTP request is in flight and both stayed so a moment (or a dialog waits).</summary>
    private void WaitIdle()
    {
        const int quietMs = 300;
        var deadline = Environment.TickCount64 + (long)MaxWait.TotalMilliseconds;
        long queued = 0;   // when work was last seen waiting for the thread pool (the app's file reads and writes run there, then post back)
        while (Environment.TickCount64 < deadline && !Ended)
        {
            if (ThreadPool.PendingWorkItemCount > 0) queued = Environment.TickCount64;
            bool idle = _ui.IsIdle && HttpWatch.InFlight <= 0;
            if (idle && TopDialog() != null) return;
            long quiet = Environment.TickCount64 - Math.Max(Math.Max(_ui.LastActivity, HttpWatch.LastActivity), queued);
            if (idle && quiet >= quietMs) return;
            Thread.Sleep(10);
        }
        if (!Ended) Note($"the app was still busy after {MaxWait.TotalSeconds:0} s");
    }

    private void Note(string text)
    {
        lock (_notes) _notes.Add(text);
    }

    private string TakeNotes()
    {
        lock (_notes)
        {
            var text = string.Concat(_notes.Select(n => "! " + n + "\n"));
            _notes.Clear();
            return text;
        }
    }

    private static string Describe(Exception e) =>
        e is HostException ? e.Message : $"{e.GetType().Name}: {e.Message}" + (e.InnerException != null ? " <- " + Describe(e.InnerException) : "");
}
