/*
 * Reads, writes and deletes a password in the Windows credential store through advapi32. Save
 * stores it under the profile's Credential target and User, Read returns it for a target, and
 * Delete removes it. Read and Delete treat error 1168 as a credential that is absent, not as a
 * failure.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Puerto;

public static class Credentials
{
    /// <summary>
    /// CredRead fills this structure and CredWrite reads it field by field in sequence, so the
    /// declared order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credential
    {
        public uint Flags, Type;
        public string Target, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint Size;
        public nint Blob;
        public uint Persist, AttributeCount;
        public nint Attributes;
        public string? Alias, User;
    }

    public static string? Read(string target)
    {
        if (!CredRead(target, 1, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            // A missing credential yields null, and any other error throws with its Win32 code.
            return error is 1168 ? null : throw new Win32Exception(error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // Size is in bytes, so halving it gives UTF-16 characters. The checked cast throws on
            // a size above int.MaxValue instead of wrapping.
            return Marshal.PtrToStringUni(credential.Blob, checked((int)credential.Size) / 2);
        }
        finally { CredFree(pointer); }
    }

    public static void Save(Profile profile, string password)
    {
        if (password.Length > 1280) throw new ArgumentException("La contraseña supera el límite del almacén de Windows.");
        // The unmanaged copy is zeroed and freed in the finally block whether or not CredWrite
        // succeeds.
        var blob = Marshal.StringToCoTaskMemUni(password);
        try
        {
            // Size is the password's byte length without a terminator, at most 2560 bytes because
            // of the 1280-character cap.
            var credential = new Credential { Type = 1, Persist = 2, Target = profile.Credential, User = profile.User, Size = (uint)(password.Length * 2), Blob = blob };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
    }

    public static void Delete(string target)
    {
        // Deleting a target that does not exist (1168) is not an error.
        if (!CredDelete(target, 1, 0) && Marshal.GetLastWin32Error() != 1168) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredRead(string target, uint type, uint flags, out nint credential);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWrite(ref Credential credential, uint flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32.dll")]
    static extern void CredFree(nint credential);
}
