/*
 * Stores named secrets as DPAPI-protected files under a per-user root. Each blob is bound to the
 * current Windows user and, through the entropy bytes, to its own name. Save and Load share
 * PathFor's name check and turn crypto, I/O and access failures into CredentialsUnavailable.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TallaLor.Engine.Core.Protocol;

namespace TallaLor.Engine.Windows;

public sealed class CredentialVault
{
    readonly string? root;
    public CredentialVault(string? root = null) { this.root = root; }
    public string Root => root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Age of Ymir Installer", "Publisher");

    string PathFor(string name)
    {
        // Only 1 to 64 ASCII letters, digits, underscores or hyphens pass, so a name can hold no
        // separators or dots and the file stays directly inside Root.
        if (string.IsNullOrEmpty(name) || name.Length > 64 || name.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-')))
        {
            throw new ArgumentException("Invalid vault name.");
        }
        return Path.Combine(Root, name + ".dpapi");
    }

    public void Save(string name, byte[] secret)
    {
        string path = PathFor(name);
        try
        {
            Directory.CreateDirectory(Root);
            byte[] protectedData = ProtectedData.Protect(secret, Encoding.UTF8.GetBytes("TallaLor:" + name), DataProtectionScope.CurrentUser);
            // Writing a uniquely named temp file, flushing it to disk and then moving it over the
            // target with overwrite means the target file is replaced only after the full blob is
            // written.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(protectedData);
                file.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new InstallerEngineException(ErrorCode.CredentialsUnavailable, innerException: ex);
        }
    }

    public byte[] Load(string name)
    {
        string path = PathFor(name);
        try
        {
            // A missing file, another user's data or a mismatched name all surface as
            // CredentialsUnavailable.
            return ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes("TallaLor:" + name), DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new InstallerEngineException(ErrorCode.CredentialsUnavailable, innerException: ex);
        }
    }
}
