/*
 * Keeps a supplier login session as a JSON file under the user's local application data folder.
 * `LoadAsync` tells apart three outcomes: no usable session, an expired one, and a valid one. It
 * deletes the file whenever the content is missing a token, is expired or cannot be read.
 * `SaveAsync` writes the file, and `ClearAsync` removes it, ignoring any failure.
 */
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Text.Json.Serialization;
using CloudLabelPrinter.App.Models;

namespace CloudLabelPrinter.App.Services;

public sealed class SessionStore
{
    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _sessionPath;

    public SessionStore()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _sessionPath = Path.Combine(root, "SelvinixShop", "CloudLabelPrinter", "session.json");
    }

    public async Task<SessionLoad> LoadAsync()
    {
        try
        {
            if (!File.Exists(_sessionPath)) return SessionLoad.None;
            // Read whole and closed at once, so ClearAsync below can delete the file on Windows.
            var session = JsonSerializer.Deserialize<StoredSupplierSession>(await File.ReadAllBytesAsync(_sessionPath), JsonOptions);
            // A blank token counts as no session, and the leftover file is removed.
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                await ClearAsync();
                return SessionLoad.None;
            }
            if (session.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                await ClearAsync();
                // Only an expired session returns `true` as the second argument, so callers can
                // tell expiry apart from absence.
                return new SessionLoad(null, true);
            }
            return new SessionLoad(session, false);
        }
        catch
        {
            await ClearAsync();
            return SessionLoad.None;
        }
    }

    public async Task SaveAsync(StoredSupplierSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
        // `File.Create` truncates any existing file, so the new session fully replaces the old
        // one.
        await using var stream = File.Create(_sessionPath);
        await JsonSerializer.SerializeAsync(stream, session, JsonOptions);
    }

    public Task ClearAsync()
    {
        // Deletion errors are swallowed, so clearing never throws; the work is synchronous and
        // returns an already completed task.
        try { if (File.Exists(_sessionPath)) File.Delete(_sessionPath); } catch { }
        return Task.CompletedTask;
    }
}
