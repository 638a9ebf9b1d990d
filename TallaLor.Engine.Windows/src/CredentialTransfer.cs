/*
 * Creates a 4096-bit RSA key pair, keeps the private half in the vault and returns the public half
 * as PEM. Decrypt reloads that private key to OAEP-SHA256 decrypt an envelope, so CreatePublicKey
 * must run first, and each call replaces the stored key.
 */
using System.Security.Cryptography;

namespace TallaLor.Engine.Windows;

public static class CredentialTransfer
{
    public static string CreatePublicKey(CredentialVault vault)
    {
        using var key = RSA.Create(4096);
        byte[] secret = key.ExportPkcs8PrivateKey();
        try { vault.Save("credential-import", secret); }
        finally { CryptographicOperations.ZeroMemory(secret); }
        return key.ExportSubjectPublicKeyInfoPem();
    }

    public static byte[] Decrypt(CredentialVault vault, byte[] envelope)
    {
        // A 4096-bit modulus gives ciphertext of exactly 512 bytes.
        if (envelope.Length != 512) throw new CryptographicException("Invalid credential envelope.");
        byte[] secret = vault.Load("credential-import");
        using var key = RSA.Create();
        try
        {
            key.ImportPkcs8PrivateKey(secret, out var consumed);
            if (consumed != secret.Length || key.KeySize != 4096) throw new CryptographicException();
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
        return key.Decrypt(envelope, RSAEncryptionPadding.OaepSHA256);
    }
}
