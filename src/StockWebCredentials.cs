/*
 * Stores, reads and deletes a username and password per device address in the Windows Credential
 * Manager through the advapi32 credential functions. Each entry is a generic credential whose
 * target name is built from the address, whose comment holds the device model and whose blob is
 * the UTF-16 password. Load returns null for a missing or mismatched entry instead of throwing,
 * and both Load and Delete treat not-found as normal.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Toolkit720;

/// <summary>Per-device, LocalMachine-scoped stock web credentials in Credential Manager.</summary>
internal static class StockWebCredentials
{
    /// <summary>
    /// Generic is the generic credential type; LocalMachine persists the entry for this user across
    /// logon sessions on this computer.
    /// </summary>
    private const uint Generic = 1, LocalMachine = 2;
    /// <summary>
    /// Win32 not-found error code, returned by CredRead and CredDelete when no entry exists.
    /// </summary>
    private const int NotFound = 1168;
    public const int MaxPasswordLength = 1024;

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string targetName, uint type, uint flags, out nint credential);
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string targetName, uint type, uint flags);
    [DllImport("advapi32.dll", EntryPoint = "CredFree", ExactSpelling = true)]
    private static extern void CredFree(nint buffer);

    private static string Target(string ip)
    {
        // Throws ArgumentException when HashCoreControl.IsSinglePrivateAddress rejects the
        // address, before any credential call.
        if (!HashCoreControl.IsSinglePrivateAddress(ip)) throw new ArgumentException("Expected a single private IPv4 address.", nameof(ip));
        return "720Toolkit/Bitmain/" + ip;
    }

    public static NetworkCredential? Load(string ip, string model)
    {
        // CredRead allocates the buffer; it must be released with CredFree, done in the finally
        // below.
        if (!CredRead(Target(ip), Generic, 0, out var buffer))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == NotFound) return null;
            throw new Win32Exception(error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(buffer);
            // An entry saved for a different model is ignored; the size limit of 2048 bytes
            // matches MaxPasswordLength UTF-16 characters.
            var valid = credential.Comment == model && !string.IsNullOrWhiteSpace(credential.UserName) &&
                        credential.Blob != IntPtr.Zero && credential.BlobSize is > 0 and <= MaxPasswordLength * 2;
            if (!valid || credential.BlobSize % 2 != 0) return null;
            // Bytes become characters by halving, so a 16-byte blob gives an 8-character password.
            var password = Marshal.PtrToStringUni(credential.Blob, (int)credential.BlobSize / 2);
            return string.IsNullOrEmpty(password) ? null : new NetworkCredential(credential.UserName, password);
        }
        finally { CredFree(buffer); }
    }

    public static void Save(string ip, string model, string userName, string password)
    {
        var credential = new Credential
        {
            Type = Generic,
            TargetName = Target(ip),
            Comment = model,
            Persist = LocalMachine,
            UserName = userName,
            BlobSize = checked((uint)password.Length * 2)
        };
        credential.Blob = Marshal.StringToCoTaskMemUni(password);
        try
        {
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.ZeroFreeCoTaskMemUnicode(credential.Blob); }
    }

    public static void Delete(string ip)
    {
        // Deleting an entry that does not exist is not an error.
        if (CredDelete(Target(ip), Generic, 0)) return;
        var error = Marshal.GetLastWin32Error();
        if (error != NotFound) throw new Win32Exception(error);
    }

    /// <summary>
    /// Sequential field order mirrors the native CREDENTIALW layout; the strings marshal as UTF-16
    /// pointers, so fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags, Type;
        public string? TargetName, Comment;
        public FILETIME LastWritten;
        public uint BlobSize;
        public nint Blob;
        public uint Persist, AttributeCount;
        public nint Attributes;
        public string? TargetAlias, UserName;
    }
}
