/*
 * Keeps string secrets in the Windows Credential Manager as generic credentials, calling advapi32
 * through P/Invoke. Values are stored as UTF-16 bytes in a native buffer that StoreAsync allocates
 * and frees itself. Buffers returned by CredRead are released with CredFree. Every method
 * completes synchronously and returns a finished task.
 */
using System.Runtime.InteropServices;
using System.Text;
using SmartMail.Application.Interfaces;

namespace SmartMail.Infrastructure.Secrets;

/// <summary>
/// ISecretStore implementatie via Windows Credential Manager (CredRead/CredWrite).
/// Gegevens worden versleuteld met DPAPI en zijn gebonden aan de Windows-gebruikersaccount.
/// </summary>
public sealed class WindowsCredentialStore : ISecretStore
{
    private const int CredTypeGeneric = 1;
    /// <summary>
    /// Persists the credential for this user on this machine across logon sessions.
    /// </summary>
    private const int PersistLocalMachine = 2;

    /// <summary>
    /// Field order and types mirror the native CREDENTIALW layout; reordering them would misalign
    /// the data that CredWrite and CredRead exchange.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public int Type;
        [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
        [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        [MarshalAs(UnmanagedType.LPWStr)] public string TargetAlias;
        [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree([In] IntPtr buffer);

    public Task StoreAsync(string key, string value, CancellationToken ct = default)
    {
        // UTF-16 uses two bytes per char, so a 10-character value gives a 20-byte blob.
        var blobBytes = Encoding.Unicode.GetBytes(value);
        var cred = new CREDENTIAL
        {
            Type = CredTypeGeneric,
            TargetName = key,
            CredentialBlobSize = (uint)blobBytes.Length,
            CredentialBlob = Marshal.AllocHGlobal(blobBytes.Length),
            Persist = PersistLocalMachine,
            UserName = Environment.UserName
        };

        try
        {
            Marshal.Copy(blobBytes, 0, cred.CredentialBlob, blobBytes.Length);
            var success = CredWrite(ref cred, 0);
            if (!success)
                throw new InvalidOperationException($"Opslaan in Credential Manager mislukt voor sleutel '{key}'.");
        }
        finally
        {
            // Freed in finally, so the unmanaged copy is released both when CredWrite succeeds and
            // when the exception is thrown.
            Marshal.FreeHGlobal(cred.CredentialBlob);
        }

        return Task.CompletedTask;
    }

    public Task<string?> RetrieveAsync(string key, CancellationToken ct = default)
    {
        if (!CredRead(key, CredTypeGeneric, 0, out var credPtr))
            return Task.FromResult<string?>(null);

        try
        {
            // PtrToStructure copies only the struct, and the blob still points into the native
            // buffer, so its bytes are copied out before CredFree runs in finally.
            var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
            // A zero-size blob reads as null, the same result as a missing key.
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0)
                return Task.FromResult<string?>(null);

            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            return Task.FromResult<string?>(Encoding.Unicode.GetString(bytes));
        }
        finally
        {
            CredFree(credPtr);
        }
    }

    public Task DeleteAsync(string key, CancellationToken ct = default)
    {
        // The result is ignored, so deleting a key that does not exist completes without error.
        CredDelete(key, CredTypeGeneric, 0);
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string key, CancellationToken ct = default)
    {
        var found = CredRead(key, CredTypeGeneric, 0, out var credPtr);
        // CredFree is called only on success because a failed CredRead returns no buffer.
        if (found) CredFree(credPtr);
        return Task.FromResult(found);
    }
}
