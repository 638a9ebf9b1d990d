namespace TallaLor.Engine.Windows;

/// <summary>
/// One folder of flat file names (a block cache, a download folder), created when missing and used
/// through plain file APIs.
/// </summary>
public sealed class OwnedDirectory : IDisposable
{
    private readonly string path;
    private bool disposed;

    public OwnedDirectory(string path)
    {
        this.path = Path.GetFullPath(path);
        Directory.CreateDirectory(this.path);
    }

    private string PathOf(string name)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return Path.Combine(path, name);
    }

    public bool Exists(string name) => File.Exists(PathOf(name));

    public Stream Open(string name, FileMode mode, FileAccess access) => Open(name, mode, access, FileShare.Read);

    public Stream Open(string name, FileMode mode, FileAccess access, FileShare share) => new FileStream(PathOf(name), mode, access, share);

    /// <summary>Throws FileNotFoundException when the name is absent.</summary>
    public long Length(string name) => new FileInfo(PathOf(name)).Length;

    /// <summary>A missing name is already deleted.</summary>
    public void Delete(string name) => File.Delete(PathOf(name));

    /// <summary>Renames within the folder, replacing a file of the target name.</summary>
    public void Move(string from, string to) => File.Move(PathOf(from), PathOf(to), true);

    public void Dispose() => disposed = true;
}
