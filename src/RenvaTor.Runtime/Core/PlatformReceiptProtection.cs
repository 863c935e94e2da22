/*
 * Encrypts or decrypts a byte array through Windows DPAPI for the current user, with entropy
 * supplied by the caller. Transform pins both arrays and passes them as native blobs to
 * CryptProtectData or CryptUnprotectData. It copies the native result into a new array, then
 * clears and frees the native buffer.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Windows DPAPI protection bound to the current user: protect (true) or unprotect (false) a buffer
/// with the caller's entropy. Only Windows offers it; elsewhere it refuses, and callers that store
/// plain records off Windows never call it there.
/// </summary>
internal static class PlatformReceiptProtection
{
    /// <summary>
    /// Passed as the flags to both calls, so DPAPI fails instead of showing a prompt.
    /// </summary>
    private const int UiForbidden = 0x1;

    /// <summary>
    /// Sequential layout mirrors the native DATA_BLOB: a 32-bit byte count followed by a pointer,
    /// in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob input, IntPtr description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    internal static byte[] Transform(byte[] data, bool protect, byte[] entropy, string description)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(entropy);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Current-user data protection is only available on Windows.");
        // Pinning stops the garbage collector from moving either array while native code reads its
        // address; both are unpinned in the finally block.
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        var salt = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        // Starts with a zero pointer, so the finally block frees the native buffer only when a
        // call actually produced one.
        var output = default(DataBlob);
        try
        {
            var inputBlob = new DataBlob { Size = data.Length, Data = input.AddrOfPinnedObject() };
            var entropyBlob = new DataBlob { Size = entropy.Length, Data = salt.AddrOfPinnedObject() };
            var done = protect
                ? CryptProtectData(ref inputBlob, description, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output)
                : CryptUnprotectData(ref inputBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output);
            // GetLastPInvokeError is meaningful here only because both imports set SetLastError.
            if (!done) throw new CryptographicException(Marshal.GetLastPInvokeError());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            if (output.Data != IntPtr.Zero)
            {
                // The native buffer held the plaintext or ciphertext; it is cleared before release.
                for (var index = 0; index < output.Size; index++) Marshal.WriteByte(output.Data, index, 0);
                // LocalFree releases the buffer DPAPI allocated for its output; result already
                // holds its own copy.
                LocalFree(output.Data);
            }
            salt.Free();
            input.Free();
        }
    }
}
