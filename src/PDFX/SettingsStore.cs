/*
 * Loads and saves application settings as indented JSON, at a path chosen by the verification
 * flag, and keeps a list of recent documents, newest first and capped at 20. Load replaces Value
 * and falls back to defaults when the file is missing, unreadable or malformed. Save returns false
 * on file errors instead of throwing. Remember updates the entry for a path, or adds one, and
 * moves it to the front. RecentFile also derives a display name and a summary of size and
 * last-opened time.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PDFX;

/// <summary>Theme, window size and recent documents with their reading positions, kept as JSON.</summary>
sealed class SettingsStore(bool verification)
{
    const int RecentLimit = 20;
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    // Checks keep their own file beside the program, so they never touch the user's history.
    readonly string _path = verification
        ? Path.Combine(AppContext.BaseDirectory, "verification", "settings.json")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFX", "settings.json");

    public AppSettings Value { get; private set; } = new();

    public void Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which is replaced by
            // defaults.
            Value = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Options) ?? new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Value = new();
        }
    }

    public bool Save()
    {
        try
        {
            // Creates the folder first, since it may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Value, Options));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Remember(string path, int page, double fraction, bool opened = false)
    {
        // Paths match case-insensitively, so differently cased spellings share one entry.
        RecentFile recent = Value.Recent.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))
            ?? new RecentFile { Path = path };
        recent.Page = page;
        recent.Fraction = fraction;
        if (opened)
        {
            recent.LastOpenedAt = DateTime.Now;
        }
        // Remove then Insert moves an existing entry to the front; for a new entry the Remove does
        // nothing.
        Value.Recent.Remove(recent);
        Value.Recent.Insert(0, recent);
        if (Value.Recent.Count > RecentLimit)
        {
            // Drops the entries beyond the limit, which are the oldest and sit at the end.
            Value.Recent.RemoveRange(RecentLimit, Value.Recent.Count - RecentLimit);
        }
    }
}

sealed class AppSettings
{
    public string Theme { get; set; } = "System";
    public double Width { get; set; } = 1200;
    public double Height { get; set; } = 820;
    public bool Maximized { get; set; }
    public List<RecentFile> Recent { get; set; } = [];
}

public sealed class RecentFile
{
    public string Path { get; set; } = "";
    public int Page { get; set; }
    public double Fraction { get; set; }
    public DateTime? LastOpenedAt { get; set; }
    public long? SizeBytes { get; set; }

    [JsonIgnore]
    public string Name => System.IO.Path.GetFileName(Path);

    [JsonIgnore]
    public string Details => string.Join(" · ", new[] { SizeText(), OpenedText() }.Where(part => part != null));

    public void RefreshFileSize()
    {
        try
        {
            var file = new FileInfo(Path);
            // A missing file clears the size instead of keeping an old value.
            SizeBytes = file.Exists ? file.Length : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            SizeBytes = null;
        }
    }

    /// <summary>
    /// 1023 shows as 1023 bytes, 1536 as 1.5 KB, and 2,621,440 as 2.5 MB.
    /// </summary>
    string? SizeText() => SizeBytes switch
    {
        null => null,
        < 1024 => $"{SizeBytes} bytes",
        < 1_048_576 => $"{SizeBytes / 1024.0:0.#} KB",
        _ => $"{SizeBytes / 1_048_576.0:0.#} MB"
    };

    string? OpenedText()
    {
        if (LastOpenedAt is not DateTime opened)
        {
            return null;
        }
        DateTime today = DateTime.Today;
        // Today and yesterday show the time; older dates show day, month and year.
        return opened.Date == today ? $"Today {opened:HH:mm}"
            : opened.Date == today.AddDays(-1) ? $"Yesterday {opened:HH:mm}"
            : $"{opened:d MMM yyyy}";
    }
}
