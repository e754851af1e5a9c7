using System.Windows;

namespace Puerto;

public partial class MainWindow : Window
{
    private sealed class DeviceEjection
    {
        public Device device = null!;
        public MainWindow owner = null!;
        public EjectedUsb? recovery;
        public bool recoveryChecked;

        internal Device CurrentTarget() => Storage.CurrentEjectTarget(device);

        /// <summary>
        /// The port is read once, before the first attempt, while the device node is still in
        /// use. A refusal comes back with the processes found holding the device and the advice
        /// for them as its message.
        /// </summary>
        internal async Task<string> EjectAsync()
        {
            if (!recoveryChecked)
            {
                recovery = CaptureRecovery(device);
                recoveryChecked = true;
            }
            using var overlay = new DeviceOperationWindow(owner, device, owner.DeviceName(device), false);
            string message;
            try
            {
                message = await overlay.While(() => Task.Run(() => Storage.Eject(device)));
            }
            catch (EjectBlockedException refusal)
            {
                overlay.Dispose();
                var blockers = await Task.Run(() => Storage.FindEjectBlockers(device, refusal, CancellationToken.None));
                throw new EjectBlockedException(EjectionFeedback.Describe(refusal, blockers), blockers,
                    refusal.Veto, refusal.FileHint, refusal.VetoName);
            }
            await overlay.ShowEjectedAsync();
            return message;
        }
    }

    /// <summary>
    /// Restarts the USB node the ejected device still sits on, then waits for its volumes before
    /// the inventory is refreshed.
    /// </summary>
    private async Task Reactivate(EjectedUsb record)
    {
        var name = DeviceName(record.Device);
        var port = record.Port ?? throw new InvalidOperationException(
            $"No se conoce el puerto USB de {name}. Desconecta y vuelve a conectar el dispositivo.");
        PnpResult result;
        (bool Seen, Volume[] Volumes) returned = (false, []);
        using (var overlay = new DeviceOperationWindow(this, record.Device, name, true))
        {
            result = await overlay.While(() => DeviceControl.RunPnp("/restart-device", port.PhysicalId));
            // Until Windows restarts, the device does not come back, so there is nothing to wait for.
            if (result == PnpResult.Completed)
            {
                var watch = new PortReturnWatch { port = port, @record = record };
                returned = await Task.Run(() => watch.WaitForVolumes());
            }
        }
        ejectedDevices.Remove(record.Device.Id);
        await Refresh();
        model.Status = result == PnpResult.RestartRequired ? DeviceControl.RebootNotice
            : returned.Volumes.Length > 0 ? $"{name} reconectado · {string.Join(", ", returned.Volumes.Select(volume => volume.Root))}"
            : returned.Seen ? $"{name} reconectado. Windows todavía no muestra sus volúmenes."
            : $"{name} no volvió a aparecer. Desconecta y vuelve a conectar el dispositivo.";
    }
}
