/*
 * Each test works in its own temporary folder, which Dispose deletes. The tests cover preference
 * round-tripping, theme files that must not load as preferences, accent normalisation and
 * contrast, a welcome history kept per revision, and the bit helpers for the native tray setting.
 */
namespace Puerto.Tests;

/// <summary>Settings, theme and welcome files, and the rules that read them.</summary>
public sealed class SettingsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("puerto-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void PreferencesRoundTripWithCaseInsensitiveLetters()
    {
        var path = Path.Combine(folder, "preferences.json");
        var preferences = new Preferences { Reserved = "XY", Dark = true };
        // The key is saved with a lowercase letter and read back in upper case, so the
        // case-insensitive comparer must survive saving and loading.
        preferences.PreferredLetters[@"\\?\Volume{a}\"] = "E:";
        preferences.Devices["USB\\VID_1"] = new DevicePreferences("Llave", Hidden: true);
        LocalStore.Save(preferences, path);

        var loaded = LocalStore.Load(path);
        Assert.True(loaded.Dark);
        Assert.Equal("XY", loaded.Reserved);
        Assert.Equal("E:", loaded.PreferredLetters[@"\\?\VOLUME{A}\"]);
        Assert.True(loaded.Devices["USB\\VID_1"].Hidden);
        // Exactly one file remains, so saving left no temporary or backup file beside it.
        Assert.Single(Directory.GetFiles(folder));
        // A missing file loads as defaults rather than throwing.
        Assert.False(LocalStore.Load(Path.Combine(folder, "none.json")).Dark);
    }

    [Fact]
    public void ThemesAreCheckedOnImport()
    {
        var path = Path.Combine(folder, "a.puerto-theme.json");
        LocalStore.SaveTheme(new ExportedTheme(ExportedTheme.Identifier, true, "#356AE6", true), path);
        var theme = LocalStore.LoadTheme(path);
        Assert.True(theme.Dark && theme.BlackLime);
        // A theme file is refused when it is read as preferences.
        Assert.Throws<InvalidDataException>(() => LocalStore.Load(path));

        // A colour that is not hex, and then an identifier that is not the theme identifier, are
        // each refused when the theme is loaded.
        LocalStore.SaveTheme(new ExportedTheme(ExportedTheme.Identifier, false, "azul"), path);
        Assert.Throws<InvalidDataException>(() => LocalStore.LoadTheme(path));
        LocalStore.SaveTheme(new ExportedTheme("otro", false, "#356AE6"), path);
        Assert.Throws<InvalidDataException>(() => LocalStore.LoadTheme(path));
    }

    [Fact]
    public void PaletteKeepsTheAccentReadable()
    {
        // Surrounding spaces are trimmed, a # is added and the hex digits are upper-cased.
        Assert.Equal("#0B856F", ThemePalette.Normalize(" 0b856f "));
        Assert.Null(ThemePalette.Normalize("#12345"));
        var light = ThemePalette.Create(false, "#FFFF00");
        // Yellow on a light surface must be adjusted to reach at least 4.5:1 contrast.
        Assert.True(ThemePalette.Contrast(light["Accent"], light["Surface"]) >= 4.5);
        // Black and lime applies only in dark mode and overrides the accent.
        Assert.Equal(ThemePalette.Create(true, ThemePalette.Lime)["Accent"], ThemePalette.Create(true, "#356AE6", true)["Accent"]);
        // The black-and-lime flag is ignored in light mode, so the two canvases differ.
        Assert.NotEqual(ThemePalette.Create(true, "#356AE6", true)["Canvas"], ThemePalette.Create(false, "#356AE6", true)["Canvas"]);
    }

    [Fact]
    public void WelcomeShowsOncePerRevision()
    {
        var path = Path.Combine(folder, "welcome.json");
        Assert.Empty(LocalStore.LoadWelcomeHistory(path));
        LocalStore.SaveWelcomeHistory(new() { ["portable"] = 1 }, path);
        var history = LocalStore.LoadWelcomeHistory(path);
        // The welcome shows when the stored revision is lower than the current one, not when they
        // are equal, and always for a key with no history.
        Assert.True(MainWindow.ShouldShowWelcome(history, "portable", 2));
        Assert.False(MainWindow.ShouldShowWelcome(history, "portable", 1));
        Assert.True(MainWindow.ShouldShowWelcome(history, "instalado", 1));
    }

    [Fact]
    public void NativeTrayChangesOnlyTheEjectBit()
    {
        // 0x7 becomes 0x5 because only bit 0x2 is cleared, and a value with the bit already clear
        // is unchanged. Restoring sets the bit again.
        Assert.Equal(0x5, NativeTrayVisibility.HiddenValue(0x7));
        Assert.Equal(0x5, NativeTrayVisibility.HiddenValue(0x5));
        Assert.Equal(0x7, NativeTrayVisibility.RestoredValue(0x5));
        // Releasing an option Puerto never applied leaves Windows' value alone.
        using var tray = new NativeTrayVisibility();
        Assert.Equal("Opción desactivada.", tray.Apply(false));
    }
}
