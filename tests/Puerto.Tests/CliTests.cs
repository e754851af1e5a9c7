/*
 * Runs each command-line command through the program's own entry point in this process, with both
 * console streams captured, against a preferences file written where the program reads it. A
 * snapshot of that file is taken when each test instance is created, and Dispose puts it back or
 * deletes it, so the machine's preferences end as they began. A test first calls Write to save
 * profiles, then calls Run and checks the exit code and text. The exit codes checked are 0 for
 * success, 1 for an operation or file error, 2 for usage, and 3 for a missing or ambiguous target.
 */
using System.Reflection;
using System.Text.Json;

namespace Puerto.Tests;

/// <summary>
/// Each puerto-cli command through its own entry point, with a preferences file the test writes
/// at the place the program reads it from.
/// </summary>
[Collection("Preferences")]
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this snapshot is taken before each test. Null
    /// means no file existed, and Dispose must then remove the one the test created.
    /// </summary>
    readonly string? saved = File.Exists(LocalStore.Location) ? File.ReadAllText(LocalStore.Location) : null;

    public void Dispose()
    {
        if (saved is null) File.Delete(LocalStore.Location);
        else File.WriteAllText(LocalStore.Location, saved);
    }

    static (int Code, string Output, string Error) Run(params string[] args)
    {
        // Loading the assembly by name and calling its entry point sends the arguments through the
        // same parsing as a real launch. The null-forgiving operator assumes the assembly declares
        // an entry point.
        var entry = Assembly.Load("puerto-cli").EntryPoint!;
        // The original writers are kept so that the finally block restores them even when the
        // command throws. Without this, later output in the process would go into a discarded
        // StringWriter.
        TextWriter output = Console.Out, error = Console.Error;
        StringWriter captured = new(), failure = new();
        Console.SetOut(captured);
        Console.SetError(failure);
        // The arguments are wrapped once more because Invoke takes the parameter list, and the
        // single parameter is the string array. The cast to int requires the entry point to return
        // its exit code.
        try { return ((int)entry.Invoke(null, [args])!, captured.ToString(), failure.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    static Profile Write(params Profile[] profiles)
    {
        var preferences = new Preferences();
        preferences.Profiles.AddRange(profiles);
        LocalStore.Save(preferences, LocalStore.Location);
        // Returns the first profile so a test can compare its Id. With no arguments this returns
        // null.
        return profiles.FirstOrDefault()!;
    }

    [Fact]
    public void HelpListsTheCommands()
    {
        var (code, output, _) = Run("help");
        Assert.Equal(0, code);
        Assert.Contains("puerto-cli eject E:", output);
    }

    [Fact]
    public void UnknownCommandPrintsUsage()
    {
        var (code, _, error) = Run("expulsar");
        Assert.Equal(2, code);
        Assert.StartsWith("Uso: puerto-cli", error);
    }

    [Fact]
    public void ListPrintsTheInventoryAsJson()
    {
        var (code, output, _) = Run("list");
        Assert.Equal(0, code);
        Assert.Equal(JsonValueKind.Array, JsonDocument.Parse(output).RootElement.ValueKind);
    }

    [Fact]
    public void NetworkReportsTheHostsAnswer()
    {
        // Wine has no SMB provider: the WNet error comes back as a message and exit code 1.
        var (code, output, error) = Run("network");
        // Either outcome passes. Success must print a JSON array, and failure must be code 1 with
        // an error text that contains a parenthesis.
        if (code == 0) Assert.Equal(JsonValueKind.Array, JsonDocument.Parse(output).RootElement.ValueKind);
        else Assert.True(code == 1 && error.Contains('('), error);
    }

    [Fact]
    public void ProfilesPrintsTheSavedProfilesAndRefusesATheme()
    {
        var profile = Write(new Profile(Guid.NewGuid(), "Compartida", @"\\srv\datos", "S:", "ana", true));
        var (code, output, _) = Run("profiles");
        Assert.Equal(0, code);
        // The printed profile must be the one just written, matched by its freshly generated Id.
        Assert.Equal(profile.Id, JsonSerializer.Deserialize<Profile[]>(output)!.Single().Id);

        // Overwriting the preferences file with a theme file makes the next run refuse it with
        // code 1 and an error saying the file is a theme.
        LocalStore.SaveTheme(new ExportedTheme(ExportedTheme.Identifier, true, "#0B856F"), LocalStore.Location);
        (code, _, var error) = Run("profiles");
        Assert.Equal(1, code);
        Assert.Contains("es un tema", error);
    }

    [Fact]
    public void EjectNeedsOneMatchingDevice()
    {
        var (code, _, error) = Run("eject", "Q:");
        Assert.Equal(3, code);
        Assert.Contains("dispositivo único", error);
    }

    [Fact]
    public void ConnectAndDisconnectNeedOneProfile()
    {
        Write(new Profile(Guid.NewGuid(), "Compartida", @"\\srv\datos", "S:", "", false),
            new Profile(Guid.NewGuid(), "compartida", @"\\srv\otros", "", "", false));
        // A name two profiles share is refused before any network call.
        var (code, _, error) = Run("connect", "Compartida");
        Assert.Equal(3, code);
        Assert.Contains("Usa su identificador", error);
        (code, _, error) = Run("disconnect", "Nadie");
        Assert.Equal(3, code);
    }

    [Fact]
    public void ConnectAndDisconnectReachTheNetwork()
    {
        var profile = Write(new Profile(Guid.NewGuid(), "Compartida", @"\\127.0.0.1\datos", "", "", false));
        // Passing the Id string picks the single profile without matching by name.
        var (code, _, error) = Run("connect", profile.Id.ToString());
        // With no SMB provider Windows' refusal is reported; on Windows the share is missing.
        Assert.Equal(1, code);
        Assert.NotEmpty(error);
        (code, _, error) = Run("disconnect", "Compartida");
        // By name, disconnect may either fail at the network with code 1 or find nothing to act on
        // with code 3. Both are accepted.
        Assert.True(code is 1 or 3, error);
    }
}
