/*
 * Stores sound clips, boards and app settings in one LiteDB file, opened in the constructor and
 * held until Dispose. Clips and boards use typed collections and are deleted by Guid. Settings are
 * kept as a single raw document under a fixed id and go through the same mapper, which stores
 * texts unchanged.
 */
using LiteDB;
using Oblezo.Core.Models;

namespace Oblezo.Persistence;

public sealed class LibraryRepository : IDisposable
{
    private const string SettingsDocId = "app-settings";

    private readonly LiteDatabase _db;
    private readonly ILiteCollection<SoundClip> _clips;
    private readonly ILiteCollection<BsonDocument> _settings;
    private readonly ILiteCollection<Board> _boards;

    public LibraryRepository(string databasePath)
    {
        // Creates the database's folder before the file is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        // LiteDB's default mapper would read "" back as null and trim spaces: texts stay as saved.
        _db = new LiteDatabase(databasePath, new BsonMapper { EmptyStringToNull = false, TrimWhitespace = false });
        _clips = _db.GetCollection<SoundClip>("clips");
        _settings = _db.GetCollection<BsonDocument>("settings");
        _boards = _db.GetCollection<Board>("boards");
    }

    public List<SoundClip> GetAllClips() => _clips.FindAll().ToList();

    public void UpsertClip(SoundClip clip) => _clips.Upsert(clip);

    public void DeleteClip(Guid id) => _clips.Delete(id);

    public List<Board> GetAllBoards() => _boards.FindAll().ToList();

    public void UpsertBoard(Board board) => _boards.Upsert(board);

    public void DeleteBoard(Guid id) => _boards.Delete(id);

    public int RelocateClips(string oldFolder, string newFolder)
    {
        var moved = 0;
        // ToList snapshots every clip first, so updates happen outside the enumeration.
        foreach (var clip in _clips.FindAll().ToList())
        {
            // The test is a case-insensitive prefix match; for example, old "C:\Sounds" and new
            // "D:\Clips" turn "c:\sounds\a.wav" into "D:\Clips\a.wav".
            if (!clip.FilePath.StartsWith(oldFolder, StringComparison.OrdinalIgnoreCase)) continue;
            clip.FilePath = newFolder + clip.FilePath[oldFolder.Length..];
            _clips.Update(clip);
            moved++;
        }
        return moved;
    }

    public AppSettings LoadSettings()
    {
        var doc = _settings.FindById(SettingsDocId);
        // If no settings have been saved yet, the defaults are returned.
        return doc != null ? _db.Mapper.ToObject<AppSettings>(doc) : new AppSettings();
    }

    public void SaveSettings(AppSettings settings)
    {
        var doc = _db.Mapper.ToDocument(settings);
        // The fixed id makes Upsert overwrite the single settings document instead of adding
        // another.
        doc["_id"] = SettingsDocId;
        _settings.Upsert(doc);
    }

    public void Dispose() => _db.Dispose();
}
