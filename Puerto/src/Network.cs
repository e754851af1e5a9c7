/*
 * Lists, validates, connects and disconnects mapped network drives through mpr.dll. List merges
 * two enumerations into one entry per letter, or per UNC for a connection without a letter.
 * Connect validates the profile and uses that list to reuse or reject an existing mapping and to
 * pick a free letter. It then adds the connection with the given or stored password. Every native
 * status passes through Check, which turns a non-zero code into a Win32Exception carrying a
 * Spanish reason.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Puerto;

public static class Network
{
    /// <summary>
    /// Connect picks UpdateProfile or Temporary from profile.Restore, and Disconnect passes
    /// UpdateProfile only when asked to forget.
    /// </summary>
    const uint UpdateProfile = 0x00000001, Temporary = 0x00000004;

    public static Mapping[] List()
    {
        var mappings = new Dictionary<string, Mapping>(StringComparer.OrdinalIgnoreCase);
        // The pass with 3 marks entries Persistent and the pass with 1 marks them Active. The
        // second pass overwrites keys, so the remembered check carries persistence over to entries
        // seen in both.
        foreach (var flags in new[] { 0x00000003u, 0x00000001u })
        {
            Check(WNetOpenEnum(flags, 0x00000001, 0, nint.Zero, out var enumerator));
            nint buffer = nint.Zero;
            try
            {
                // Starts at 16384 bytes.
                var bufferSize = 1u << 14;
                buffer = Marshal.AllocHGlobal((int)bufferSize);
                while (true)
                {
                    var size = bufferSize;
                    // uint.MaxValue asks for as many entries as fit, and on return count holds how
                    // many were written.
                    var count = uint.MaxValue;
                    var result = WNetEnumResource(enumerator, ref count, buffer, ref size);
                    // Status 259 ends the enumeration.
                    if (result is 259) break;
                    if (result is 234)
                    {
                        // The buffer grows to the reported size or to double, whichever is larger,
                        // and the call repeats. For example, with 16384 bytes and 20000 reported,
                        // it grows to 32768.
                        bufferSize = Math.Max(size, bufferSize * 2);
                        buffer = Marshal.ReAllocHGlobal(buffer, (nint)bufferSize);
                        continue;
                    }
                    Check(result);
                    var entrySize = Marshal.SizeOf<Resource>();
                    for (var index = 0; index < count; index++)
                    {
                        var item = Marshal.PtrToStructure<Resource>(buffer + index * entrySize);
                        // Only entries whose remote name starts with \\ are kept.
                        if (item.Remote?.StartsWith(@"\\", StringComparison.Ordinal) != true) continue;
                        var letter = item.Local ?? "";
                        var name = letter.Length == 0 ? item.Remote : letter;
                        // This is true only when the first pass stored the same UNC under this
                        // key. If Z: was remembered for \\a\b but is active for \\c\d, it ends up
                        // not Persistent.
                        var remembered = mappings.TryGetValue(name, out var current) && string.Equals(current.Unc, item.Remote, StringComparison.OrdinalIgnoreCase);
                        mappings[name] = new(letter, item.Remote, flags == 0x00000001, flags == 0x00000003 || remembered);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                // The buffer and enumeration are released even when Check throws inside the loop.
                WNetCloseEnum(enumerator);
            }
        }
        // Connections without a letter have an empty Letter, so they sort first.
        return mappings.Values.OrderBy(item => item.Letter).ToArray();
    }

    public static Profile Validate(Profile profile)
    {
        // For example, " \\srv\share\ " becomes \\srv\share.
        var unc = profile.Unc.Trim().TrimEnd('\\');
        // This rejects device-namespace prefixes, empty or dot segments, a path with fewer than a
        // server and a share, control characters, and the listed characters. For example, both
        // \\srv and \\srv\\x fail.
        if (!unc.StartsWith(@"\\") || unc.StartsWith(@"\\?\") || unc.StartsWith(@"\\.\") || unc[2..].Split('\\').Any(part => part.Length == 0 || part is "." or "..") || unc[2..].Split('\\').Length < 2 || unc.Any(char.IsControl) || unc.IndexOfAny(['/', '*', '?', '"', '<', '>', '|', ':']) >= 0)
            throw new ArgumentException(@"Introduce una ruta UNC como \\10.10.40.3\Compartida.");

        // Both "e" and "e:" become "E:". An empty value stays empty, and Connect picks the letter
        // later.
        var letter = profile.Letter.Trim().TrimEnd(':').ToUpperInvariant();
        if (letter.Length > 0 && (letter.Length != 1 || letter[0] is < 'D' or > 'Z'))
            throw new ArgumentException("Elige una letra entre D y Z o deja el campo vacío.");
        return profile with { Unc = unc, Letter = letter.Length == 0 ? "" : letter + ":" };
    }

    public static string Connect(Profile profile, string? password, string reserved)
    {
        profile = Validate(profile);
        var mappings = List();
        // This matches a lettered mapping of the same UNC, either on the requested letter or on
        // any letter when none was requested.
        var existing = mappings.FirstOrDefault(item => item.Letter.Length > 0 && (item.Letter == profile.Letter || profile.Letter == "") &&
            string.Equals(item.Unc, profile.Unc, StringComparison.OrdinalIgnoreCase));
        // An already live mapping with the same persistence is returned without reconnecting.
        if (existing is { Active: true } && existing.Persistent == profile.Restore) return existing.Letter;
        // A live mapping with the other persistence, or a remembered one when Restore is off, must
        // be removed by the user first.
        if (existing is { Active: true } || existing is { Persistent: true } && !profile.Restore)
            throw new InvalidOperationException(@"Quita el mapeo existente para cambiar su persistencia.");
        // Occupied letters are the local drives (for example "C:\" becomes "C:") plus every listed
        // mapping.
        var occupied = DriveInfo.GetDrives().Select(drive => drive.Name[..2]).Concat(mappings.Select(item => item.Letter)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var letter = existing?.Letter ?? profile.Letter;
        // The automatic pick scans from Z down to D, skipping occupied and reserved letters. For
        // example, with Z: in use and "Y" reserved, it returns X:.
        letter = letter.Length > 0 ? letter : Enumerable.Range('D', 'Z' - 'D' + 1).Reverse().Select(value => $"{(char)value}:").FirstOrDefault(value => !occupied.Contains(value) && !reserved.ToUpperInvariant().Contains(value[0])) ?? throw new InvalidOperationException("No quedan letras disponibles.");
        // An existing remembered mapping appears in occupied itself, so its letter skips this
        // check.
        if (existing is null && (occupied.Contains(letter) || reserved.ToUpperInvariant().Contains(letter[0]))) throw new InvalidOperationException($"La letra {letter} está ocupada o reservada.");

        var resource = new Resource { Type = 1, Local = letter, Remote = profile.Unc };
        try
        {
            // A null password falls back to the stored credential, and a blank user is passed as
            // null.
            Check(WNetAddConnection2(ref resource, password ?? Credentials.Read(profile.Credential), string.IsNullOrWhiteSpace(profile.User) ? null : profile.User, profile.Restore ? UpdateProfile : Temporary));
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1219)
        {
            // The active mappings on the same server are gathered into CredentialConflict so the
            // caller can show or remove them.
            var sessions = mappings.Where(mapping => mapping.Active && mapping.Unc.StartsWith(@"\\" + profile.Server + @"\", StringComparison.OrdinalIgnoreCase)).ToArray();
            throw new CredentialConflict($"Windows detectó credenciales incompatibles para el mismo servidor (1219). {(sessions.Length == 0 ? "Windows no enumeró las sesiones afectadas." : "Sesiones visibles: " + string.Join(", ", sessions.Select(mapping => mapping.Display)) + ".")}", sessions, error);
        }
        return letter;
    }

    /// <summary>
    /// A remembered password is stored under the profile's credential only after the connection
    /// succeeds.
    /// </summary>
    public static string Connect(Profile profile, string? password, bool remember, string reserved)
    {
        var letter = Connect(profile, password, reserved);
        ChangeLogon(profile, password, remember);
        return letter;
    }

    /// <summary>
    /// The live mapping stays as it is; a remembered password replaces the stored credential that
    /// the next connection of the profile uses.
    /// </summary>
    public static void ChangeLogon(Profile profile, string? password, bool remember)
    {
        if (remember && password is not null) Credentials.Save(profile, password);
    }

    /// <summary>
    /// Moves the profile to its letter. The profile's previous mapping and a mapping of another
    /// share under the target letter are removed first, so neither is restored at logon nor keeps
    /// the letter occupied.
    /// </summary>
    public static string Map(Profile profile, string? password, bool remember, Mapping? current, string reserved, Mapping? previous)
    {
        profile = Validate(profile);
        // The previous mapping goes only when the letter changed, and the current one only when it
        // points to another share, both before connecting.
        if (previous is not null && previous.Letter != profile.Letter) Disconnect(previous, true);
        if (current is not null && !current.Unc.Equals(profile.Unc, StringComparison.OrdinalIgnoreCase)) Disconnect(current, true);
        return Connect(profile, password, remember, reserved);
    }

    public static void Disconnect(string letter, bool forget)
    {
        var result = WNetCancelConnection2(letter, forget ? UpdateProfile : 0, false);
        // Status 2250 counts as success only when a re-read list shows no matching entry: none at
        // all when forgetting, or no active one otherwise.
        if (result is 2250 && !List().Any(mapping => Name(mapping) == letter && (forget || mapping.Active))) return;
        Check(result);
    }

    /// <summary>
    /// Re-reads the list so a letter reassigned to another share since it was shown is not
    /// disconnected. A connection without a letter is found and cancelled by its UNC.
    /// </summary>
    public static void Disconnect(Mapping expected, bool forget)
    {
        // The lookup uses the same key as List, so a connection without a letter is matched by its
        // UNC.
        var current = List().FirstOrDefault(mapping => Name(mapping) == Name(expected));
        if (current is null || !current.Unc.Equals(expected.Unc, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Cambió el mapeo {Name(expected)}. Actualiza la lista antes de volver a intentar.");
        Disconnect(Name(expected), forget);
    }

    // The name List keys a connection by: its letter, or its UNC when it has none.
    static string Name(Mapping mapping) => mapping.Letter.Length == 0 ? mapping.Unc : mapping.Letter;

    static void Check(int status)
    {
        // Zero is success.
        if (status is 0) return;
        var reason = status switch
        {
            5 => "Acceso denegado",
            53 => "Servidor o ruta de red inaccesible",
            67 => "Recurso de red inexistente",
            85 => "Letra ocupada",
            86 or 1326 => "Usuario o contraseña incorrectos",
            1201 => "La conexión está recordada pero no disponible",
            2401 => "Hay archivos abiertos en la conexión",
            _ => new Win32Exception(status).Message,
        };
        // For example, 85 becomes "Letra ocupada (85).". NativeErrorCode keeps the status, which
        // Connect's 1219 filter relies on.
        throw new Win32Exception(status, $"{reason} ({status}).");
    }

    /// <summary>
    /// WNetEnumResource writes an array of these, and List reads them at multiples of the marshaled
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Resource
    {
        public uint Scope, Type, DisplayType, Usage;
        public string? Local, Remote, Comment, Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetAddConnection2(ref Resource resource, string? password, string? user, uint flags);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetCancelConnection2(string name, uint flags, [MarshalAs(UnmanagedType.Bool)] bool force);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetOpenEnum(uint scope, uint type, uint usage, nint resource, out nint handle);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetEnumResource(nint handle, ref uint count, nint buffer, ref uint size);
    [DllImport("mpr.dll")]
    static extern int WNetCloseEnum(nint handle);
}
