/*
 * Stores installer preferences as JSON under local application data and reads them back, giving
 * defaults when the file is missing, damaged or mismatched.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TallaLor.Engine.Desktop;

public sealed record Preferences(string Culture, int Concurrency, string Destination, bool CreateShortcut = true);

public sealed class UserSettings
{
    internal const int DownloadConcurrency = 4;
    private readonly string file;

    public UserSettings(string? path = null)
        => file = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Age of Ymir Installer", "settings.json");

    public void Save(Preferences value)
    {
        // Values from 1 to 4 are accepted, but the file always records DownloadConcurrency.
        if (value.Concurrency is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(value));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // Writing to a unique temporary file and then moving it over the target keeps a partial
        // write from replacing good settings.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(value with
            {
                Concurrency = DownloadConcurrency
            }));
            File.Move(temp, file, true);
        }
        finally
        {
            // This removes the temporary file only when the write or move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// A missing, unreadable or damaged file, or a concurrency other than the one downloads run with, give the defaults.
    /// </summary>
    public Preferences Load()
    {
        try
        {
            var value = JsonSerializer.Deserialize<Preferences>(File.ReadAllBytes(file));
            // A JSON null, a missing culture or destination, or any other concurrency value also
            // yields defaults.
            if (value is { Culture: not null, Destination: not null, Concurrency: DownloadConcurrency }) return value;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        // Other exception types propagate to the caller.
        return Default();
    }

    private static Preferences Default()
        => new(LocalizationService.DefaultCulture(CultureInfo.CurrentUICulture.Name), DownloadConcurrency,
            @"C:\Games\Age of Ymir");
}
