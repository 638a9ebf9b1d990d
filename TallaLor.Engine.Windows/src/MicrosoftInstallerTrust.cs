/*
 * Checks whether a file's signature verifies through the Windows trust API and whether its leaf
 * signer certificate lists Microsoft Corporation as organization. IsTrusted copies a file-info
 * structure into unmanaged memory, points the trust data at it and calls WinVerifyTrust to open
 * verification state. From that state it walks to the provider data, the first signer, that
 * signer's first certificate and the certificate context, stopping with false at any zero pointer.
 * The encoded certificate is copied into managed memory and its subject is read. The same trust
 * data is passed again in finally to close the state before both unmanaged buffers are freed.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TallaLor.Engine.Windows;

public static class MicrosoftInstallerTrust
{
    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, uint index, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterIndex);

    /// <summary>
    /// Returns true only when verification succeeds and the organization line matches; every failed
    /// check and each caught exception type yield false instead of throwing.
    /// </summary>
    public static bool IsTrusted(string file)
    {
        // The path is unmanaged memory that only the finally block frees, after the close call.
        var info = new FileInfoData { Size = (uint)Marshal.SizeOf<FileInfoData>(), Path = Marshal.StringToCoTaskMemUni(file) };
        // TrustData holds only a pointer to the file info, so the structure is copied into its own
        // HGlobal block; false skips freeing old contents because the block is new.
        IntPtr infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoData>());
        Marshal.StructureToPtr(info, infoPointer, false);
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(), UI = 2, Revocation = 1, Choice = 1, File = infoPointer, Action = 1, Flags = 0x00000080
        };
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        try
        {
            // Any nonzero result means the signature did not verify; the finally block still
            // closes the state.
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) return false;
            // State was written by the first WinVerifyTrust call through the ref parameter, which
            // is why data is passed by ref and reused for the close.
            IntPtr provider = WTHelperProvDataFromStateData(data.State);
            if (provider == IntPtr.Zero) return false;
            IntPtr signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            if (signer == IntPtr.Zero) return false;
            var signerData = Marshal.PtrToStructure<SignerData>(signer);
            if (signerData.Count == 0 || signerData.Certificates == IntPtr.Zero) return false;
            var providerCertificate = Marshal.PtrToStructure<ProviderCertificate>(signerData.Certificates);
            if (providerCertificate.Context == IntPtr.Zero) return false;
            var context = Marshal.PtrToStructure<CertificateContext>(providerCertificate.Context);
            // Rejects empty or over-64 KiB certificate lengths before copying from native memory.
            if (context.Length == 0 || context.Length > 65536 || context.Encoded == IntPtr.Zero) return false;
            // Length was capped at 65536 just above, so this cast to int cannot overflow.
            var certificateBytes = new byte[(int)context.Length];
            Marshal.Copy(context.Encoded, certificateBytes, 0, certificateBytes.Length);
            using var certificate = X509CertificateLoader.LoadCertificate(certificateBytes);
            // Only the leaf signer's subject is examined; an exact, case-sensitive organization
            // line is required.
            return certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n').Any(line => line.Trim().Equals("O=Microsoft Corporation", StringComparison.Ordinal));
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // Action 2 closes the verification state; it runs even on early returns so provider
            // data is not leaked.
            data.Action = 2;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.FreeHGlobal(infoPointer);
            Marshal.FreeCoTaskMem(info.Path);
        }
    }

    /// <summary>
    /// These layouts mirror the native structures and their field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FileInfoData
    {
        /// <summary>
        /// Each Size field holds the marshalled size of its own structure, set from Marshal.SizeOf
        /// before the call.
        /// </summary>
        public uint Size;
        public IntPtr Path;
        public IntPtr Handle;
        public IntPtr Subject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public uint Size;
        public IntPtr Policy;
        public IntPtr Sip;
        public uint UI;
        public uint Revocation;
        public uint Choice;
        public IntPtr File;
        /// <summary>
        /// Set to 1 for the verifying call and changed to 2 only in the finally block.
        /// </summary>
        public uint Action;
        public IntPtr State;
        public IntPtr Url;
        public uint Flags;
        public uint Context;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SignerData
    {
        public uint Size;
        public uint TimeLow;
        public uint TimeHigh;
        /// <summary>
        /// Number of entries at Certificates; only the first entry, the leaf, is read.
        /// </summary>
        public uint Count;
        public IntPtr Certificates;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ProviderCertificate
    {
        public uint Size;
        public IntPtr Context;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CertificateContext
    {
        public uint Encoding;
        public IntPtr Encoded;
        public uint Length;
    }
}
