using Puerto;

namespace Puerto.Tests;

/// <summary>SMB profile rules and the credentials kept in the Windows store.</summary>
public sealed class NetworkTests
{
    static Profile Profile(string unc, string letter = "", string user = "ana") => new(Guid.NewGuid(), "Datos", unc, letter, user, true);

    [Fact]
    public void ValidateNormalizesPathAndLetter()
    {
        var profile = Network.Validate(Profile(@" \\srv\datos\ ", "e"));
        Assert.Equal(@"\\srv\datos", profile.Unc);
        Assert.Equal("E:", profile.Letter);
        Assert.Equal("", Network.Validate(Profile(@"\\srv\datos")).Letter);
        Assert.Equal("Puerto/SMB/SRV/ANA", profile.Credential);
        foreach (var unc in new[] { @"\\srv", @"C:\datos", @"\\?\srv\datos", @"\\srv\..\datos", @"\\srv\da*tos" })
            Assert.Throws<ArgumentException>(() => Network.Validate(Profile(unc)));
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
        Assert.Null(Credentials.Read(profile.Credential));
        Credentials.Delete(profile.Credential);
        Assert.Throws<ArgumentException>(() => Credentials.Save(profile, new string('x', 1281)));
    }
}
