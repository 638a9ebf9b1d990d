/*
 * Declares a disposable destination that hands out staging write streams and read streams by
 * relative path, commits staged files and creates directories.
 */
using System;
using System.IO;

namespace TallaLor.Engine.Windows
{
    public interface IDestinationWriter : IDisposable
    {
        Stream CreateStaging(string relativePath);
        Stream OpenRead(string relativePath);
        void CommitStaging(string relativePath);
        void CreateDirectory(string relativePath);
    }
}
