// Stand-in for the Windows host's platform services that MAUI Essentials leaves unimplemented on plain
// net10.0 (its members throw NotImplementedInReferenceAssemblyException): AppInfo, MainThread,
// Preferences, FileSystem, Launcher, Clipboard and Email, installed through Essentials' own (internal)
// setters, as a platform build installs its implementations; FilePickerFileType's platform file types
// (Images, Png, Jpeg, Videos, Pdf), which it has no setter for, are given by patching their methods.
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace FireDB.Host;

internal static class HostEssentials
{
    public static void Install(UiThread ui)
    {
        // Windows always has the user's local application data folder; here it is made if missing,
        // as .NET names no folder that does not exist (the app keeps its configuration there too).
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        // A Windows profile always has its Documents and Downloads folders; a fresh profile here gets them too.
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        var fileSystem = new HostFileSystem();
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Set(typeof(FileSystem), "SetCurrent", fileSystem);
        Set(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(fileSystem.AppDataDirectory, "preferences.json")));
        Set(typeof(Launcher), "SetDefault", new HostLauncher());
        Set(typeof(Clipboard), "SetDefault", new HostClipboard());
        Set(typeof(Share), "SetDefault", new HostShare());
        Set(typeof(Email), "SetDefault", new HostEmail());
        Set(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => ui.IsCurrent), (Action<Action>)(a => ui.Post(_ => a(), null)));
        var harmony = new HarmonyLib.Harmony("FireDB.Host");
        foreach (var name in FileTypes.Keys)
            harmony.Patch(typeof(FilePickerFileType).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic), new HarmonyLib.HarmonyMethod(typeof(HostEssentials), nameof(PlatformFileType)));
    }

    /// <summary>The extensions Windows' file picker offers for each of FilePickerFileType's platform types.</summary>
    private static readonly Dictionary<string, string[]> FileTypes = new()
    {
        ["PlatformImageFileType"] = [".png", ".jpg", ".jpeg", ".gif", ".bmp"],
        ["PlatformPngFileType"] = [".png"],
        ["PlatformJpegFileType"] = [".jpg", ".jpeg"],
        ["PlatformVideoFileType"] = [".mp4", ".mov", ".avi", ".wmv", ".mkv"],
        ["PlatformPdfFileType"] = [".pdf"],
    };

    private static bool PlatformFileType(MethodBase __originalMethod, ref FilePickerFileType __result)
    {
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DevicePlatform.WinUI] = FileTypes[__originalMethod.Name] });
        return false;
    }

    private static void Set(Type type, string setter, params object[] args)
        => (type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new HostException($"MAUI Essentials has no {type.Name}.{setter}")).Invoke(null, args);
}

/// <summary>What Windows hands to the file's or address's own program is printed as one line: "Opened: ...".</summary>
internal sealed class HostLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Opened(uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Opened(request.File.FullPath);
    public Task<bool> TryOpenAsync(Uri uri) => Opened(uri.ToString());

    private static Task<bool> Opened(string what)
    {
        Console.Out.WriteLine("Opened: " + what);
        return Task.FromResult(true);
    }
}

/// <summary>A file handed to Windows' share sheet is kept as a copy in the user's documents folder, printed as "Shared: ...".</summary>
internal sealed class HostShare : IShare
{
    public Task RequestAsync(ShareTextRequest request) => Shared(request.Text);
    public Task RequestAsync(ShareFileRequest request) => Keep(request.File);
    public Task RequestAsync(ShareMultipleFilesRequest request) => Task.WhenAll(request.Files.Select(Keep));

    private static Task Keep(ShareFile file)
    {
        var copy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), file.FileName);
        File.Copy(file.FullPath, copy, overwrite: true);
        return Shared(copy);
    }

    private static Task Shared(string what)
    {
        Console.Out.WriteLine("Shared: " + what);
        return Task.CompletedTask;
    }
}

/// <summary>A message handed to Windows' mail program to compose is kept as its draft (a plain .eml in the cache's Mail folder), printed as "Mail: ..."; it is sent from there.</summary>
internal sealed class HostEmail : IEmail
{
    public bool IsComposeSupported => true;

    public Task ComposeAsync(EmailMessage? message)
    {
        var draft = Path.Combine(Directory.CreateDirectory(Path.Combine(FileSystem.CacheDirectory, "Mail")).FullName, Guid.NewGuid().ToString("N") + ".eml");
        File.WriteAllText(draft, $"To: {string.Join(", ", message?.To ?? [])}\nSubject: {message?.Subject}\n{string.Concat(message?.Attachments?.Select(a => $"X-Attachment: {a.FullPath}\n") ?? [])}\n{message?.Body}");
        Console.Out.WriteLine("Mail: " + draft);
        return Task.CompletedTask;
    }
}

/// <summary>The clipboard's text, held in this process.</summary>
internal sealed class HostClipboard : IClipboard
{
    private string? text;

    public bool HasText => !string.IsNullOrEmpty(text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;
    public Task<string?> GetTextAsync() => Task.FromResult(text);

    public Task SetTextAsync(string? value)
    {
        text = value;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}

/// <summary>The app's name and version as its assembly states them (Windows reads them from the package).</summary>
internal sealed class HostAppInfo : IAppInfo
{
    private static readonly AssemblyName App = (Type.GetType(HostSession.AppStart)?.Assembly ?? typeof(HostAppInfo).Assembly).GetName();

    public string PackageName => App.Name ?? "FireDB";
    public string Name => App.Name ?? "FireDB";
    public Version Version => App.Version ?? new Version(1, 0);
    public string VersionString => Version.ToString(3);
    public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() { }
}

/// <summary>The app's folders under the user's local application data, as for an unpackaged Windows app.</summary>
internal sealed class HostFileSystem : IFileSystem
{
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "FireDB");

    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Root, "Data")).FullName;
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Root, "Cache")).FullName;

    /// <summary>App package files are the files shipped beside the program.</summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename)
        => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename)
        => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>Preferences kept in one JSON file (shared name → key → value as invariant text).</summary>
internal sealed class HostPreferences(string path) : IPreferences
{
    private readonly object _gate = new();
    private Dictionary<string, Dictionary<string, string>>? _data;

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_gate) return Shared(sharedName).ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_gate) { if (Shared(sharedName).Remove(key)) Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_gate) { Shared(sharedName).Clear(); Save(); }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_gate)
        {
            if (value is null) Shared(sharedName).Remove(key);
            else Shared(sharedName)[key] = value switch
            {
                DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
                DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? "",
            };
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_gate)
        {
            if (!Shared(sharedName).TryGetValue(key, out var text)) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                object value = type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return (T)value;
            }
            catch (FormatException) { return defaultValue; }
        }
    }

    private Dictionary<string, string> Shared(string? sharedName)
    {
        _data ??= File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new()
            : new();
        var name = sharedName ?? "";
        return _data.TryGetValue(name, out var values) ? values : _data[name] = new();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(_data));
    }
}

/// <summary>
/// A picked file that opens its stream as WinUI's does (MAUI's portable Essentials opens none: its
/// internal PlatformOpenReadAsync is overridden in a type made at run time).
/// </summary>
public static class HostFiles
{
    private static readonly Type s_type = Build();

    public static FileResult Open(string path)
    {
        var file = (FileResult)Activator.CreateInstance(s_type, path)!;
        file.ContentType = "application/octet-stream";
        return file;
    }

    // The file's bytes, read when the app opens it: reading them then runs on the UI thread, so the host
    // waits for the app's work on them (a FileStream would read on the thread pool, unseen by the host).
    public static Task<Stream> Read(FileBase file) => Task.FromResult<Stream>(new MemoryStream(File.ReadAllBytes(file.FullPath), false));

    private static Type Build()
    {
        var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("HostFiles"), AssemblyBuilderAccess.Run);
        asm.SetCustomAttribute(new CustomAttributeBuilder(typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructors()[0], ["Microsoft.Maui.Essentials"]));
        var type = asm.DefineDynamicModule("HostFiles").DefineType("HostFileResult", TypeAttributes.Public, typeof(FileResult));
        var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string)]).GetILGenerator();
        ctor.Emit(OpCodes.Ldarg_0); ctor.Emit(OpCodes.Ldarg_1); ctor.Emit(OpCodes.Call, typeof(FileResult).GetConstructor([typeof(string)])!); ctor.Emit(OpCodes.Ret);
        var baseOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var open = type.DefineMethod(baseOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(Task<Stream>), Type.EmptyTypes);
        var il = open.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Call, typeof(HostFiles).GetMethod(nameof(Read))!); il.Emit(OpCodes.Ret);
        type.DefineMethodOverride(open, baseOpen);
        return type.CreateType();
    }
}
