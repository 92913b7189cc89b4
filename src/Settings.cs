using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LuaMechanic;

// Everything that survives between runs.
internal sealed class Settings {
    // ---------------------------------------------------------------- saving

    public string AddOnsFolder  { get; set; }
    public string AcceptedTerms { get; set; }
    public DateTime? AcceptedTermsAt { get; set; }

    // Keys never live here. They live next to the others, encrypted with Windows' own
    // per-user protection.

    // ------------------------------------------------------------- providers

    // Which assistant is used.
    public string Provider { get; set; } = "Claude";

    /// <summary>
    /// A stored name that no longer parses falls back to Claude instead of failing.
    /// </summary>
    public Provider Current
        => Enum.TryParse<Provider>(Provider, out var p) ? p : LuaMechanic.Provider.Claude;

    // Kept apart per assistant.
    public string ClaudeModel  { get; set; } = ClaudeAi.DefaultModel;
    public string OpenAIModel  { get; set; } = "gpt-5";
    public string GeminiModel  { get; set; } = "gemini-pro-latest";

    // Known model lists per assistant; the built-in list is the fallback when none is stored.
    public string[] ModelsFor(Provider p)
        => KnownModels.TryGetValue(p.ToString(), out var m) && m.Length > 0 ? m : Providers.Info(p).Models;

    public string ModelFor(Provider p) {
        switch (p) {
            case LuaMechanic.Provider.Claude: return ClaudeModel;
            case LuaMechanic.Provider.OpenAI: return OpenAIModel;
            case LuaMechanic.Provider.Gemini: return GeminiModel;
            default:
                // Order of choice: the stored model if non-empty, then the first known model, then
                // "".
                return OtherModels.TryGetValue(p.ToString(), out var m) && m.Length > 0
                    ? m : ModelsFor(p).FirstOrDefault() ?? "";
        }
    }

    public void SetModel(Provider p, string m) {
        if (p == LuaMechanic.Provider.OpenAI) { OpenAIModel = m; return; }
        if (p == LuaMechanic.Provider.Gemini) { GeminiModel = m; return; }
        if (p == LuaMechanic.Provider.Claude) { ClaudeModel = m; return; }
        OtherModels[p.ToString()] = m;
    }

    public static string DisplayName(Provider p) => Providers.Info(p).Name;

    public Dictionary<string, string> OtherModels  { get; set; } = new();  // DeepSeek, Mistral, …
    public Dictionary<string, string[]> KnownModels { get; set; } = new();

    // ---------------------------------------------------------------- persistence

    public static string Folder { get; set; }
        = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LuaMechanic");
    static string FilePath => Path.Combine(Folder, "settings.json");
    static string KeysPath => Path.Combine(Folder, "keys.dat");

    /// <summary>
    /// A missing, unreadable or "null" file all start from defaults.
    /// </summary>
    public static Settings Load() {
        try {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        } catch (Exception ex) { Log.Write("settings unreadable, starting fresh: " + ex.Message); }
        return new();
    }

    public void Save() {
        Directory.CreateDirectory(Folder);
        // Written whole, then moved into place — a power cut or a crash in the middle of this
        // leaves the previous file intact, rather than one that is half there and half not.
        var tmp = FilePath + ".tmp";
        Fixer.WriteDurable(tmp, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            this, new JsonSerializerOptions { WriteIndented = true })));
        Fixer.DurableMove(tmp, FilePath);
    }

    // Keys are encrypted with Windows' own per-user protection before they are written. Anyone
    // who can read the file on disk still cannot use the key from another account.

    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lua Mechanic keys v1");
    /// <summary>
    /// Guards the read-modify-write in SetKey, so two keys saved together cannot drop one another
    /// within this process.
    /// </summary>
    static readonly object KeyGate = new();

    /// <summary>
    /// A missing file is simply empty, not unreadable. Any failure, such as data protected under
    /// another Windows account or bad JSON, also gives an empty set, but flags it so SetKey does
    /// not overwrite it.
    /// </summary>
    static Dictionary<string, string> ReadKeys(out bool unreadable) {
        unreadable = false;
        try {
            if (!File.Exists(KeysPath)) return new();
            var bytes = ProtectedData.Unprotect(
                File.ReadAllBytes(KeysPath), Entropy,
                DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(bytes)) ?? new();
        } catch (Exception ex) {
            Log.Write("saved keys unreadable: " + ex.GetType().Name);
            unreadable = true;
            return new();
        }
    }

    /// <summary>
    /// The file is decrypted on every call. A missing or empty key gives null, never an empty
    /// string.
    /// </summary>
    public static string GetKey(Provider p)
        { lock (KeyGate) return ReadKeys(out _).TryGetValue(p.ToString(), out var k) && k.Length > 0 ? k : null; }

    public static void SetKey(Provider p, string key) {
        lock (KeyGate) {
            var all = ReadKeys(out bool unreadable);
            // An unreadable vault is set aside first, so the key typed here is not lost beside it.
            if (unreadable) File.Move(KeysPath, KeysPath + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // A blank or whitespace key removes that provider's entry; any other key is stored
            // trimmed.
            if (string.IsNullOrWhiteSpace(key)) all.Remove(p.ToString());
            else                         all[p.ToString()] = key.Trim();
            Directory.CreateDirectory(Folder);
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(all)), Entropy,
                DataProtectionScope.CurrentUser);
            var tmp = KeysPath + ".tmp";
            Fixer.WriteDurable(tmp, bytes);
            Fixer.DurableMove(tmp, KeysPath);
        }
    }
}

// A small trail of what the app has been doing, for bug reports. One file per day in the
// app's own folder, split when it grows too large; files older than 30 days are removed.
// Nothing here ever leaves the machine, and a failure to log is silently ignored.
internal static class Log {
    const long MaxBytes = 5_000_000;
    static readonly object Gate = new();
    static DateTime _tidied = DateTime.MinValue;

    public static void Write(string line) {
        try {
            lock (Gate) {
                var dir = Path.Combine(Settings.Folder, "logs");
                Directory.CreateDirectory(dir);
                // Runs on the first write after start, since _tidied begins at MinValue, then once
                // per calendar day.
                if (_tidied != DateTime.Today) {
                    _tidied = DateTime.Today;
                    foreach (var old in Directory.GetFiles(dir, "*.log")
                                 .Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-30))) {
                        try { File.Delete(old); } catch { }
                    }
                }
                var path = Path.Combine(dir, $"app-{DateTime.Now:yyyy-MM-dd}.log");
                int n = 2;
                // Once today's file passes 5,000,000 bytes, writes go to "-2", then "-3" when that
                // fills. The size is checked before appending, so a file can end up over the limit
                // by its last line.
                while (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    path = Path.Combine(dir, $"app-{DateTime.Now:yyyy-MM-dd}-{n++}.log");
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff}  {line}{Environment.NewLine}");
            }
        } catch { }
    }
}
