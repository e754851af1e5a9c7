/*
 * Checks the dashboard's filtered device rows, the tray state and its icon tint, drive letter
 * choices and the text explaining them, the USB connect and remove diff, the disk benchmark, and
 * the elevated mount entry. Volume and Usb are helpers that build sample volumes and USB devices.
 * A Usb device's instance path is its id with a USB prefix.
 */
namespace Puerto.Tests;

/// <summary>The inventory rows, letters and USB changes the devices tab and tray rest on.</summary>
public sealed class InventoryTests
{
    /// <summary>
    /// 64L &lt;&lt; 30 is 64 GiB and 16L &lt;&lt; 30 is 16 GiB. The volume id falls back to the
    /// root when no id is given.
    /// </summary>
    static Volume Volume(string root, string id = "") => new(id.Length > 0 ? id : root, root, "Datos", 64L << 30, 16L << 30);

    static Device Usb(string id, params Volume[] volumes) => new(id, "Llave " + id, "USB", "USB\\" + id, volumes);

    [Fact]
    public void FilterGroupsSearchesAndHidesEmptyReaders()
    {
        // B has no volumes, so it counts as an empty reader once HideEmptyReaders is turned on.
        var model = new Dashboard { Inventory = [Usb("A", Volume(@"E:\")), Usb("B"), Usb("C", Volume(@"F:\"))] };
        model.Preferences.Devices["C"] = new DevicePreferences("Copias", Hidden: true);
        model.Preferences.Devices["A"] = new DevicePreferences(Icon: "★");
        model.Filter();
        // A preference icon replaces the device symbol, and B keeps the default ▣.
        Assert.Equal(["★", "▣"], model.Devices.Take(2).Select(d => d.Symbol));
        // C shows its preference name. Being hidden does not remove it from the list; it moves it
        // to the hidden tray group.
        Assert.Equal(["Llave A", "Llave B", "Copias"], model.Devices.Select(d => d.Name));
        Assert.Equal(["Mostrados en el menú", "Mostrados en el menú", "Ocultos del menú"], model.Devices.Select(d => d.TrayGroup));

        model.Preferences.HideEmptyReaders = true;
        // Setting Search refilters without calling Filter, and the match against the preference
        // name ignores case.
        model.Search = "copias";
        Assert.Equal("C", Assert.Single(model.Devices).Id);
        model.Search = "";
        // After the search is cleared, the empty-reader rule still removes B.
        Assert.DoesNotContain(model.Devices, d => d.Id == "B");

        // An ejected record stands in for its inventory entry.
        model.Ejected = [Usb("A") with { EjectId = "", RecoveryStatus = "Expulsado" }];
        model.Filter();
        Assert.Equal("Expulsado", model.Devices.Single(d => d.Id == "A").RecoveryStatus);
        // An inventory-only device never appears in the tray.
        Assert.False(model.InTray(Usb("D") with { InventoryOnly = true }));
    }

    [Fact]
    public void TrayIsReadyWithADeviceAndTintsItsArtwork()
    {
        var reader = Usb("R") with { InventoryOnly = true };
        // Any device that is not inventory-only makes the tray Ready. With only a reader and the
        // flag set, the state is Recovery.
        Assert.Equal(TrayState.Ready, TrayBadges.ForInventory([reader, Usb("A")], false));
        Assert.Equal(TrayState.Recovery, TrayBadges.ForInventory([reader], true));
        using var badges = new TrayBadges();
        // The green placeholder takes the Recovery teal: blue rises above red.
        using var image = badges.Get(TrayState.Recovery).ToBitmap();
        // The centre pixel must be opaque, and its blue must exceed its red by more than 50.
        var centre = image.GetPixel(16, 16);
        Assert.Equal(255, centre.A);
        Assert.True(centre.B > centre.R + 50, centre.ToString());
    }

    [Fact]
    public void LetterChoicesSkipReservedAndOccupied()
    {
        // The current letter C: stays first. Reserved letters are given in lower case and still
        // excluded. An occupied letter is excluded with or without a trailing backslash. A: is
        // never offered.
        var choices = MainWindow.DriveLetterChoices("C:", "xy", [@"D:\", "E:"]);
        Assert.Equal("C:", choices[0]);
        Assert.DoesNotContain("D:", choices);
        Assert.DoesNotContain("X:", choices);
        Assert.Contains("Z:", choices);
        Assert.DoesNotContain("A:", choices);
    }

    [Fact]
    public void PreferredLetterStatusExplainsWhyItWaits()
    {
        var volume = Volume(@"E:\");
        // The status names, in order: no preference set, the letter occupied, the letter reserved
        // (matched regardless of case), a protected volume in query mode, and otherwise waiting
        // for the preferred letter.
        Assert.EndsWith("Preferida: Sin definir", MainWindow.DescribeVolumeLetters(volume, null, "", []));
        Assert.EndsWith("F: está ocupada.", MainWindow.DescribeVolumeLetters(volume, "F:", "", [@"F:\"]));
        Assert.EndsWith("reservada en la configuración.", MainWindow.DescribeVolumeLetters(volume, "F:", "f", []));
        Assert.EndsWith("modo de consulta.", MainWindow.DescribeVolumeLetters(volume with { Protected = true }, "F:", "", []));
        Assert.EndsWith("la letra preferida.", MainWindow.DescribeVolumeLetters(volume, "F:", "", []));
    }

    [Fact]
    public void UsbChangesSkipConfirmedEjections()
    {
        Device[] before = [Usb("A"), Usb("B"), new("S", "Sata", "SATA", "", [])];
        Device[] after = [Usb("a"), Usb("C"), Usb("P") with { InventoryOnly = true }];
        // Ids are compared without case, so A and a are one device. S is not USB and P is
        // inventory-only, so both are ignored. B was removed but appears in the confirmed set.
        // That leaves only C, which is connected.
        var changes = MainWindow.UsbChanges(before, after, new HashSet<string> { "B" }).ToArray();
        Assert.Equal(("C", MainWindow.UsbChange.Connected), (changes.Single().Device.Id, changes.Single().Change));
        changes = MainWindow.UsbChanges(before, after, new HashSet<string>()).ToArray();
        // Without the confirmed set, B's removal is reported.
        Assert.Contains(changes, c => c.Device.Id == "B" && c.Change == MainWindow.UsbChange.Removed);
    }

    [Fact]
    public async Task BenchmarkMeasuresATemporaryFolder()
    {
        var folder = Directory.CreateTempSubdirectory("puerto-").FullName;
        try
        {
            var reports = new List<int>();
            var text = await Storage.Measure(folder, new SyncProgress(reports), CancellationToken.None);
            // Six steps report floor(k*100/6), so step 1 gives 100/6 = 16.67, truncated to 16. The
            // folder must be empty afterwards, and a token that is already canceled must throw.
            Assert.Equal([16, 33, 50, 66, 83, 100], reports);
            Assert.Contains("100 MiB → lectura", text);
            Assert.Empty(Directory.GetFiles(folder));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                Storage.Measure(folder, new SyncProgress(reports), new CancellationToken(true)));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Records each report at once, in order. Progress&lt;T&gt; would instead post reports through
    /// the captured context, so they could arrive after the await returns.
    /// </summary>
    sealed class SyncProgress(List<int> values) : IProgress<int>
    {
        public void Report(int value) => values.Add(value);
    }

    [Fact]
    public void ElevatedMountReportsAChangedVolume()
    {
        // The mount mode takes a volume path, a target root and three more arguments. This
        // combination is expected to end with code 2.
        Assert.Equal(2, App.Main(["--mount-local", @"\\?\Volume{00000000-0000-0000-0000-000000000000}\", @"Q:\", "R", "1", ""]));
    }
}
