using System;
using System.IO;
using System.Text.Json;

namespace Oblerio;

/// <summary>
/// The user's settings, read from settings.json in Folder; a missing or unreadable file keeps the
/// defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Where the app keeps its files: settings, the telemetry queue, the crash file and the models.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblerio");

    /// <summary>Stops telemetry from recording and empties its queue at the next ship.</summary>
    public bool PrivateMode { get; set; }

    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(Folder, "settings.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new(); }
        catch { return new(); }
    }
}
