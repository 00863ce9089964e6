/*
 * Declares a workspace keyed by relative paths that ensures directories, announces writes, records
 * digests with handles, forgets, removes and checks trees.
 */
using Microsoft.Win32.SafeHandles;

namespace Norrimex.Updater
{
    public interface IClientPreparationWorkspace
    {
        void EnsureDirectory(string relative);
        void BeforeWrite(string relative);
        void Record(string relative, string expectedDigest, SafeFileHandle handle);
        void Forget(string relative);
        void Remove(string relative, bool tree);
        void CheckTree(string relative);
    }
}
