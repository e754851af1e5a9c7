/*
 * Checks that profile validation trims the UNC path, normalises the drive letter and derives the
 * credential target name. It also checks that passwords round-trip through the Windows credential
 * store, and that a password is stored only when logon is asked to remember it.
 */
namespace Puerto.Tests;

/// <summary>SMB profile rules and the credentials kept in the Windows store.</summary>
public sealed class NetworkTests
{
    static Profile Profile(string unc, string letter = "", string user = "ana") => new(Guid.NewGuid(), "Datos", unc, letter, user, true);

    [Fact]
    public void ValidateNormalizesPathAndLetter()
    {
        // Surrounding spaces and the trailing backslash are trimmed, and "e" becomes "E:". The
        // credential target is built from the server and user in upper case.
        var profile = Network.Validate(Profile(@" \\srv\datos\ ", "e"));
        Assert.Equal(@"\\srv\datos", profile.Unc);
        Assert.Equal("E:", profile.Letter);
        Assert.Equal("", Network.Validate(Profile(@"\\srv\datos")).Letter);
        Assert.Equal("Puerto/SMB/SRV/ANA", profile.Credential);
        // Rejected in turn: a bare server, a local path, a device-namespace prefix, a parent
        // segment and a wildcard.
        foreach (var unc in new[] { @"\\srv", @"C:\datos", @"\\?\srv\datos", @"\\srv\..\datos", @"\\srv\da*tos" })
            Assert.Throws<ArgumentException>(() => Network.Validate(Profile(unc)));
        // Letter C and a two-letter value are both refused.
        Assert.Throws<ArgumentException>(() => Network.Validate(Profile(@"\\srv\datos", "C")));
        Assert.Throws<ArgumentException>(() => Network.Validate(Profile(@"\\srv\datos", "EF")));
    }

    [Fact]
    public void CredentialsAreSavedReadAndDeleted()
    {
        var profile = Profile(@"\\srv\prueba-" + Guid.NewGuid().ToString("N"), user: "prueba");
        Credentials.Save(profile, "secreto ñ");
        try { Assert.Equal("secreto ñ", Credentials.Read(profile.Credential)); }
        finally { Credentials.Delete(profile.Credential); }
        // After Delete, Read returns null, and a second Delete on the missing entry does not
        // throw.
        Assert.Null(Credentials.Read(profile.Credential));
        Credentials.Delete(profile.Credential);
        // A 1281-character password is refused before it is stored.
        Assert.Throws<ArgumentException>(() => Credentials.Save(profile, new string('x', 1281)));
    }

    [Fact]
    public void RememberedPasswordsAreKeptOnlyWhenAsked()
    {
        var profile = Profile(@"\\127.0.0.1\prueba-" + Guid.NewGuid().ToString("N"), user: "logon");
        try
        {
            // A connection that fails leaves nothing stored.
            Assert.ThrowsAny<Exception>(() => Network.Connect(profile, "clave", true, ""));
            Assert.Null(Credentials.Read(profile.Credential));
            // With remember set to false, nothing is stored; with true, the password is written.
            Network.ChangeLogon(profile, "clave", false);
            Assert.Null(Credentials.Read(profile.Credential));
            Network.ChangeLogon(profile, "clave", true);
            Assert.Equal("clave", Credentials.Read(profile.Credential));
        }
        finally { Credentials.Delete(profile.Credential); }
    }
}
