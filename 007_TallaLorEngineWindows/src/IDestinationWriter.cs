using System;
using System.IO;
using TallaLor.Installer.Compatibility;

namespace TallaLor.Engine.Windows
{
    /// <summary>
    /// Files are written to staging first and only become visible at their final path after
    /// CommitStaging.
    /// </summary>
    public interface IDestinationWriter : IDisposable
    {
        Stream CreateStaging(string relativePath);
        Stream OpenRead(string relativePath);
        void CommitStaging(string relativePath);
        void CreateDirectory(string relativePath);
    }
}
