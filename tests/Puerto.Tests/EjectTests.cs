/*
 * Checks the message shown when an eject is vetoed, the advice given for failed actions, which
 * blocking processes may be closed, and how ejecting treats a device with no eject node. Blocker
 * builds one volume blocker with defaults, and each test changes a single value.
 */
using System.ComponentModel;

namespace Puerto.Tests;

/// <summary>The eject feedback and the rules for blocking processes.</summary>
public sealed class EjectTests
{
    static VolumeBlocker Blocker(string name = "editor.exe", uint pid = 4242, uint type = 1) =>
        new(pid, 133_000_000_000_000_000, name, type, 1, @"E:\informe.docx");

    [Fact]
    public void FeedbackNamesTheWriterAndTheSource()
    {
        var writer = Blocker() with { MayWrite = true };
        // The writer is listed second but the text still opens with it, and it ends with the veto
        // source reported by Windows.
        var text = EjectionFeedback.Describe(new EjectBlockedException("x", [], 5, "", @"USB\VID_1"), [Blocker("visor.exe"), writer]);
        Assert.StartsWith("editor.exe (PID 4242) tiene acceso de escritura", text);
        Assert.EndsWith(@"Origen indicado por Windows: USB\VID_1", text);

        // With no blockers, the text ends by saying no responsible process was found.
        text = EjectionFeedback.Describe(new EjectBlockedException("x", [], 6, "", @"\Device\HarddiskVolume3"), []);
        Assert.EndsWith("No se identificó el proceso responsable.", text);
        // Veto code 12 leads with the permissions message even when a writer is present.
        Assert.StartsWith("Windows rechazó la expulsión por permisos", EjectionFeedback.Describe(new EjectBlockedException("x", [], 12), [writer]));
    }

    [Fact]
    public void ActionFailuresGetTheirAdvice()
    {
        // Win32 errors 5 and 1223 each get their own advice, and any other exception's message is
        // passed through unchanged.
        Assert.StartsWith("Windows denegó el acceso", EjectionFeedback.ActionFailure(new Win32Exception(5)));
        Assert.StartsWith("Se canceló el permiso", EjectionFeedback.ActionFailure(new Win32Exception(1223)));
        Assert.Equal("otro", EjectionFeedback.ActionFailure(new IOException("otro")));
    }

    [Fact]
    public void OnlyOrdinaryProcessesMayBeClosed()
    {
        // Only the default blocker may be closed. A system service host, PID 4, this test's own
        // process, type 4 and a zero start time are each refused.
        Assert.True(RestartManager.CanClose(Blocker()));
        Assert.False(RestartManager.CanClose(Blocker("svchost.exe")));
        Assert.False(RestartManager.CanClose(Blocker(pid: 4)));
        Assert.False(RestartManager.CanClose(Blocker(pid: (uint)Environment.ProcessId)));
        Assert.False(RestartManager.CanClose(Blocker(type: 4)));
        Assert.False(RestartManager.CanClose(Blocker() with { Started = 0 }));
    }

    [Fact]
    public void EjectNeedsAnEjectNode()
    {
        var device = new Device("SATA\\1", "Disco", "SATA", "", []);
        Assert.Throws<InvalidOperationException>(() => Storage.Eject(device));
        // With no file hint and a veto no scan explains, only the refusal's own blockers remain.
        var refusal = new EjectBlockedException("x", [Blocker()], 11);
        Assert.False(refusal.CanScan);
        // The same instance comes back, so no new scan ran and nothing was merged into the
        // refusal's list.
        Assert.Same(refusal.Blockers, Storage.FindEjectBlockers(device, refusal, CancellationToken.None));
    }
}
