/*
 * Loads or creates an ECDSA signing key in the credential vault while holding a named mutex. The
 * loaded key is checked against the stored public key and against any expected public key supplied
 * by the caller. A new key is generated only when neither check has anything to compare against,
 * so a lost key file cannot silently turn into a new identity.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TallaLor.Engine.Core.Protocol;
using System.Threading;

namespace TallaLor.Engine.Windows;

/// <summary>Provisions the signer without letting accidental file loss silently create a new signing identity.</summary>
public sealed class SigningKeyStore
{
    /// <summary>
    /// expectedPublic is a DER SubjectPublicKeyInfo; null or empty means no pinned key.
    /// </summary>
    private CredentialVault vault; private byte[] expectedPublic;
    public SigningKeyStore(CredentialVault vault, byte[] expectedPublic = null) { this.vault = vault; this.expectedPublic = expectedPublic; }
    public ECDsa Open()
    {
        // The mutex name comes from a hash of the vault root. Processes sharing a vault within the
        // same session are serialized while those using different vaults are not.
        using var gate = new Mutex(false, @"Local\TallaLor.SigningKey." + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(vault.Root))));
        // An abandoned mutex still counts as acquired. A five-second timeout fails with
        // KeyStoreFailure.
        bool entered; try { entered = gate.WaitOne(TimeSpan.FromSeconds(5)); } catch (AbandonedMutexException) { entered = true; }
        if (!entered) throw new InstallerEngineException(ErrorCode.KeyStoreFailure);
        try
        {
            var wrappedPath = Path.Combine(vault.Root, "signing-key.dpapi"); var publicPath = Path.Combine(vault.Root, "publisher-public.der");
            // The import must consume the whole PKCS#8 blob. The plaintext copy is zeroed whether
            // or not the import succeeds.
            ECDsa key; if (File.Exists(wrappedPath)) { var pkcs8 = vault.Load("signing-key"); try { key = ECDsa.Create(); try { key.ImportPkcs8PrivateKey(pkcs8, out var read); if (read != pkcs8.Length) throw new CryptographicException(); } catch { key.Dispose(); throw; } } finally { CryptographicOperations.ZeroMemory(pkcs8); } }
            else
            {
                // A missing private key next to an existing public key, or with a pinned key,
                // means the key was lost, so generating a replacement is refused.
                if (File.Exists(publicPath) || expectedPublic is { Length: > 0 }) throw new InstallerEngineException(ErrorCode.KeyStoreFailure, "Restore the original signing key. A new key requires a new installer.");
                key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var pkcs8 = key.ExportPkcs8PrivateKey(); try { vault.Save("signing-key", pkcs8); } finally { CryptographicOperations.ZeroMemory(pkcs8); }
            }
            try
            {
                var exported = key.ExportSubjectPublicKeyInfo();
                // The key must use the listed curve OID, match any pinned key, and match the saved
                // public key byte for byte.
                if (key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7" || (expectedPublic is { Length: > 0 }) && !exported.AsSpan().SequenceEqual(expectedPublic) || File.Exists(publicPath) && !exported.AsSpan().SequenceEqual(File.ReadAllBytes(publicPath))) throw new InstallerEngineException(ErrorCode.KeyStoreFailure, "Signing key mismatch. Restore the original key.");
                // The first successful open records the public key for later comparisons.
                if (!File.Exists(publicPath)) File.WriteAllBytes(publicPath, exported);
            }
            catch { key.Dispose(); throw; }
            return key;
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException) { throw new InstallerEngineException(ErrorCode.KeyStoreFailure, "Restore the original signing key; do not replace it.", exception); }
        finally { gate.ReleaseMutex(); }
    }
    /// <summary>
    /// Goes through the full Open checks, then disposes the key and returns only its public part.
    /// </summary>
    public byte[] ExportPublic() { using var key = Open(); return key.ExportSubjectPublicKeyInfo(); }
}
