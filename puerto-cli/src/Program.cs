/*
 * Runs a command-line front end that picks one command by matching the argument array against
 * fixed shapes, prints results as JSON or plain text, and returns an exit code. Eject, connect and
 * disconnect resolve their argument to exactly one device, profile or active mapping before
 * acting. Exit codes are 0 on success, 2 on unrecognised usage, 3 when a lookup is not unique, and
 * 1 when any exception escapes.
 */
using System.Text;
using System.Text.Json;
using Puerto;
Console.OutputEncoding = Encoding.UTF8;
try
{
    switch (args)
    {
        case ["help" or "--help"]:
            Console.WriteLine("Puerto · comandos\n  puerto-cli list\n  puerto-cli network\n  puerto-cli profiles\n  puerto-cli eject E:\n  puerto-cli connect Compartida\n  puerto-cli disconnect Compartida\nEl último argumento puede ser el nombre o el identificador de un perfil.\nLa desconexión conserva un mapeo persistente.");
            return 0;
        case ["list"]:
            Console.WriteLine(JsonSerializer.Serialize(Storage.List()));
            return 0;
        case ["network"]:
            Console.WriteLine(JsonSerializer.Serialize(Network.List()));
            return 0;
        case ["profiles"]:
            Console.WriteLine(JsonSerializer.Serialize(LocalStore.Load(LocalStore.Location).Profiles));
            return 0;
        case ["eject", var target]:
            // Normalises any drive form to a root: "E", "E:" and "E:\" all become "E:\".
            string letter = target.Trim().TrimEnd('\\', ':') + ":\\";
            // The untrimmed argument is also compared against device ids, so one input can match
            // by id or by volume root.
            var matches = Storage.List().Where(device => device.Id.Equals(target, StringComparison.OrdinalIgnoreCase) || device.Volumes.Any(volume => volume.Root.Equals(letter, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (matches.Length != 1)
            {
                return Fail("No se encontró un dispositivo único.");
            }

            Console.WriteLine(Storage.Eject(matches[0]));
            return 0;
        case ["connect" or "disconnect", var name]:
            var preferences = LocalStore.Load(LocalStore.Location);
            // A profile can be named by its name or by the text of its Id, ignoring case.
            var profiles = preferences.Profiles.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || p.Id.ToString().Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (profiles.Length != 1)
            {
                return Fail("No se encontró un perfil único. Usa su identificador.");
            }

            var profile = profiles[0];
            if (args[0] == "connect")
            {
                Console.WriteLine(Network.Connect(profile, null, preferences.Reserved));
                return 0;
            }

            // A profile with an empty letter accepts a mapping on any letter, and the UNC path is
            // compared ignoring case.
            var active = Network.List().Where(m => m.Active && m.Letter.Length > 0 && (profile.Letter == string.Empty || profile.Letter == m.Letter) && profile.Unc.Equals(m.Unc, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (active.Length != 1)
            {
                return Fail("No se encontró un mapeo activo único.");
            }

            Network.Disconnect(active[0], false);
            return 0;
        default:
            Console.Error.WriteLine("Uso: puerto-cli list | network | profiles | eject <letra|id> | connect <perfil> | disconnect <perfil>");
            return 2;
    }
}
catch (Exception exception)
{
    // Only the message is printed, without the exception type or stack trace.
    Console.Error.WriteLine(exception.Message);
    return 1;
}

// Reports a failed unique lookup and returns 3.
static int Fail(string text)
{
    Console.Error.WriteLine(text);
    return 3;
}
