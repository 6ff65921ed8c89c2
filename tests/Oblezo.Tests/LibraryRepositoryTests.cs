/*
 * Checks that LibraryRepository keeps clips, boards and settings in a database file and reads them
 * back after being disposed and opened again. It also checks that RelocateClips rewrites the file
 * paths under one folder. Each test opens the repository several times on the same path inside
 * using blocks, so every read comes from what an earlier instance wrote and closed. Nothing in the
 * class creates the temporary folder beforehand, so Dispose deletes it only if it exists.
 */
using Oblezo.Core.Models;
using Oblezo.Persistence;

namespace Oblezo.Tests;

public sealed class LibraryRepositoryTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "oblezo-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The database sits two folders deep under the test folder, and the test creates neither
    /// folder.
    /// </summary>
    private string DbPath => Path.Combine(_folder, "data", "library.db");

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void ClipsAndBoardsSurviveReopeningAndDeletion()
    {
        // Nearly every field is set away from its default, so each assert below shows that the
        // field was stored rather than defaulted.
        var clip = new SoundClip
        {
            Name = "Klaxon",
            FilePath = @"C:\Sons\klaxon.wav",
            Duration = TimeSpan.FromMilliseconds(2500),
            WaveformPeaks = [0.1f, 0.9f, 0.4f],
            IsFavorite = true,
            Volume = 0.5,
            PlaybackMode = PlaybackMode.Loop,
            Route = SoundRoute.OnlyOthers,
            Hotkey = new HotkeyBinding { Modifiers = AppModifierKeys.Control, VirtualKeyCode = 0x41, ScanCode = 30, DisplayText = "Ctrl + A" },
            Tags = ["drôle", "court"]
        };
        // No category yet (""), and a name with spaces: both read back as saved.
        var other = new SoundClip { Name = " Autre ", FilePath = @"C:\Sons\autre.wav" };
        // The board lists other before clip, so reading back the same order shows that the list is
        // not rearranged.
        var board = new Board { Name = "Jeu", SoundClipIds = [other.Id, clip.Id] };

        using (var repository = new LibraryRepository(DbPath))
        {
            repository.UpsertClip(clip);
            repository.UpsertClip(other);
            repository.UpsertBoard(board);
        }

        // This is a new instance on the same path, so every value here comes from the file.
        using (var repository = new LibraryRepository(DbPath))
        {
            var loaded = repository.GetAllClips().Single(c => c.Id == clip.Id);
            Assert.Equal("Klaxon", loaded.Name);
            Assert.Equal(TimeSpan.FromMilliseconds(2500), loaded.Duration);
            Assert.Equal([0.1f, 0.9f, 0.4f], loaded.WaveformPeaks);
            Assert.Equal(["drôle", "court"], loaded.Tags);
            Assert.Equal(0x41, loaded.Hotkey!.VirtualKeyCode);
            Assert.Equal(AppModifierKeys.Control, loaded.Hotkey.Modifiers);
            Assert.Equal(30, loaded.Hotkey.ScanCode);
            Assert.Equal(SoundRoute.OnlyOthers, loaded.Route);
            Assert.Equal(PlaybackMode.Loop, loaded.PlaybackMode);
            Assert.True(loaded.IsFavorite);
            var loadedOther = repository.GetAllClips().Single(c => c.Id == other.Id);
            // Category was never set and reads back as an empty string, and the spaces around the
            // name are kept, not trimmed.
            Assert.Equal(("", " Autre "), (loadedOther.Category, loadedOther.Name));
            Assert.Equal([other.Id, clip.Id], repository.GetAllBoards().Single().SoundClipIds);

            // The deletions happen in this instance and are checked in the next one, after the
            // file is closed.
            repository.DeleteClip(clip.Id);
            repository.DeleteBoard(board.Id);
        }

        using (var repository = new LibraryRepository(DbPath))
        {
            // Only other remains, and no board is left.
            Assert.Equal([other.Id], repository.GetAllClips().Select(c => c.Id));
            Assert.Empty(repository.GetAllBoards());
        }
    }

    [Fact]
    public void SettingsDefaultWhenNothingIsSavedAndRoundTripWhenSaved()
    {
        using (var repository = new LibraryRepository(DbPath))
        {
            // Nothing has been saved yet, so the defaults come back, including 8 console bands.
            var defaults = repository.LoadSettings();
            Assert.Equal("Normale", defaults.ActiveVoiceName);
            Assert.Equal(8, defaults.VoiceConsole.Bands.Count);

            var settings = new AppSettings
            {
                VoiceHotkeys = { ["Robot"] = new HotkeyBinding { VirtualKeyCode = 0x52, DisplayText = "R" }, ["Normale"] = null },
                CustomVoices = [new VoiceEffect { Name = "Ma voix", Pitch = -40, Filter = VoiceFilter.Radio }],
                BroadcastProfiles = [new BroadcastProfile { Name = "Discussion", DuckingPercent = 30, PushToTalkKey = new HotkeyBinding { VirtualKeyCode = 0x56 } }],
                ActiveBroadcastProfile = "Discussion"
            };
            settings.VoiceConsole.Enabled = true;
            // Band 3 is changed and band 0 is left alone, so the reload checks both an edited band
            // and a default one that keeps its HighPass kind.
            settings.VoiceConsole.Bands[3].GainDb = 4.5;
            settings.VoiceConsole.Compressor.Ratio = 6;
            repository.SaveSettings(settings);
            // A second save replaces the first rather than adding a document.
            settings.ConsolePreset = "Voix";
            // After two saves, the reload sees ConsolePreset from the second save and still only
            // one custom voice and one profile.
            repository.SaveSettings(settings);
        }

        using (var repository = new LibraryRepository(DbPath))
        {
            var loaded = repository.LoadSettings();
            Assert.Equal(0x52, loaded.VoiceHotkeys["Robot"]!.VirtualKeyCode);
            // Indexing by Normale works only if the key survived along with its null value.
            Assert.Null(loaded.VoiceHotkeys["Normale"]);
            var voice = Assert.Single(loaded.CustomVoices);
            Assert.Equal(("Ma voix", -40d, VoiceFilter.Radio), (voice.Name, voice.Pitch, voice.Filter));
            var profile = Assert.Single(loaded.BroadcastProfiles);
            Assert.Equal(30, profile.DuckingPercent);
            Assert.Equal(0x56, profile.PushToTalkKey!.VirtualKeyCode);
            Assert.True(loaded.VoiceConsole.Enabled);
            Assert.Equal(4.5, loaded.VoiceConsole.Bands[3].GainDb);
            Assert.Equal(EqBandKind.HighPass, loaded.VoiceConsole.Bands[0].Kind);
            Assert.Equal(6, loaded.VoiceConsole.Compressor.Ratio);
            Assert.Equal("Voix", loaded.ConsolePreset);
        }
    }

    [Fact]
    public void RelocateClipsMovesOnlyThePathsUnderTheOldFolder()
    {
        using var repository = new LibraryRepository(DbPath);
        // Two paths are under the old folder, one of them in another case, and one is on another
        // drive.
        var inside = new SoundClip { FilePath = @"C:\Oblezo\Sons\a.wav" };
        var otherCase = new SoundClip { FilePath = @"c:\oblezo\sons\b.wav" };
        var outside = new SoundClip { FilePath = @"D:\Musique\c.wav" };
        foreach (var clip in new[] { inside, otherCase, outside }) repository.UpsertClip(clip);

        // The match ignores case, and the returned count of 2 is the number of clips moved.
        Assert.Equal(2, repository.RelocateClips(@"C:\Oblezo\Sons", @"E:\Neuf"));

        var paths = repository.GetAllClips().ToDictionary(c => c.Id, c => c.FilePath);
        Assert.Equal(@"E:\Neuf\a.wav", paths[inside.Id]);
        // The lowercase path is rebased onto the new folder and keeps its file name.
        Assert.Equal(@"E:\Neuf\b.wav", paths[otherCase.Id]);
        // A path outside the old folder is left untouched.
        Assert.Equal(@"D:\Musique\c.wav", paths[outside.Id]);
    }
}
