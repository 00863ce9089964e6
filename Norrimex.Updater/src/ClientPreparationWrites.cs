/*
 * Sends file-system changes under one root directory to a workspace while a scope is active, and
 * performs them on disk otherwise. Creating an instance makes it the current scope for the running
 * async flow and remembers the scope it replaced. Dispose puts that earlier scope back, so nested
 * scopes must be disposed innermost first. Each static helper turns a full path under the prefix
 * into a root-relative path before calling the workspace.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Norrimex.Updater
{
    public sealed class ClientPreparationWrites : IDisposable
    {
        private readonly ClientPreparationWrites previous;
        private readonly string prefix;
        private readonly IClientPreparationWorkspace workspace;

        public ClientPreparationWrites(string root, IClientPreparationWorkspace workspace)
        {
            // Trimming one trailing separator and then appending one gives "C:\root" and
            // "C:\root\" the same prefix. It also stops "C:\root2\x" from matching a root of
            // "C:\root".
            string normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            prefix = normalized + Path.DirectorySeparatorChar;
            this.workspace = workspace;
            // The replaced scope is kept so that Dispose can restore it. Nested scopes therefore
            // form a chain through this field.
            previous = Current.Value;
            Current.Value = this;
        }

        /// <summary>
        /// A path inside the scope is only reported to the workspace, and no directory is created
        /// on disk. A path outside the scope, or any path when no scope is active, is created
        /// directly.
        /// </summary>
        internal static void EnsureDirectory(string path)
        {
            ClientPreparationWrites scope = Current.Value;
            if (scope != null)
            {
                string full = Path.GetFullPath(path);
                // The comparison is ordinal and ignores case, so "C:\ROOT\a" falls inside a scope
                // whose root is "c:\root".
                if (full.StartsWith(scope.prefix, StringComparison.OrdinalIgnoreCase))
                {
                    scope.workspace.EnsureDirectory(full.Substring(scope.prefix.Length));
                    return;
                }
            }
            Directory.CreateDirectory(path);
        }

        /// <summary>Whether one path is inside the current preparation scope.</summary>
        public static bool Tracks(string path)
        {
            return Current.Value != null && Path.GetFullPath(path).StartsWith(Current.Value.prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// There is no disk fallback here: outside a scope the method does nothing, and the caller
        /// performs the write itself.
        /// </summary>
        internal static void BeforeWrite(string path)
        {
            ClientPreparationWrites scope = Current.Value;
            if (scope == null)
            {
                return;
            }

            string full = Path.GetFullPath(path);
            if (full.StartsWith(scope.prefix, StringComparison.OrdinalIgnoreCase))
            {
                scope.workspace.BeforeWrite(full.Substring(scope.prefix.Length));
            }
        }

        /// <summary>
        /// The workspace is told to forget the source of a move, so it stops treating that path as
        /// written.
        /// </summary>
        internal static void MovedFrom(string path)
        {
            if (Tracks(path))
            {
                Current.Value.workspace.Forget(Path.GetFullPath(path).Substring(Current.Value.prefix.Length));
            }
        }

        /// <summary>
        /// A tracked file is removed through the workspace with a non-recursive flag instead of
        /// being deleted from disk.
        /// </summary>
        internal static void RemoveFile(string path)
        {
            if (Tracks(path))
            {
                Current.Value.workspace.Remove(Path.GetFullPath(path).Substring(Current.Value.prefix.Length), false);
                return;
            }
            File.Delete(path);
        }

        internal static void CheckTree(string path)
        {
            if (Tracks(path))
            {
                Current.Value.workspace.CheckTree(Path.GetFullPath(path).Substring(Current.Value.prefix.Length));
            }
        }

        /// <summary>
        /// This works like RemoveFile but passes true, so the workspace removes the whole subtree.
        /// </summary>
        internal static void RemoveTree(string path)
        {
            if (Tracks(path))
            {
                Current.Value.workspace.Remove(Path.GetFullPath(path).Substring(Current.Value.prefix.Length), true);
                return;
            }
            Directory.Delete(path, true);
        }

        /// <summary>
        /// The text is encoded as UTF-8 and hashed only when a scope exists, so unscoped writes
        /// skip that cost.
        /// </summary>
        internal static void WroteText(string path, string text)
        {
            if (Current.Value != null)
            {
                WroteBytes(path, System.Text.Encoding.UTF8.GetBytes(text));
            }
        }

        internal static void WroteBytes(string path, byte[] bytes)
        {
            if (Current.Value != null)
            {
                Wrote(path, Hashing.Sha256Bytes(bytes));
            }
        }

        /// <summary>
        /// The root-relative path is recorded with its expected digest and the optional open
        /// handle. Paths outside the prefix are ignored.
        /// </summary>
        internal static void Wrote(string path, string expectedDigest, SafeFileHandle handle = null)
        {
            ClientPreparationWrites scope = Current.Value;
            if (scope == null)
            {
                return;
            }

            string full = Path.GetFullPath(path);
            if (full.StartsWith(scope.prefix, StringComparison.OrdinalIgnoreCase))
            {
                scope.workspace.Record(full.Substring(scope.prefix.Length), expectedDigest, handle);
            }
        }

        /// <summary>
        /// This restores whichever scope was current at construction. Disposing out of order
        /// therefore reinstates a stale scope.
        /// </summary>
        public void Dispose()
        {
            Current.Value = previous;
        }

        /// <summary>
        /// AsyncLocal lets each logical call chain and the tasks it starts see their own scope,
        /// without interfering with other threads.
        /// </summary>
        private static readonly AsyncLocal<ClientPreparationWrites> Current =
            new AsyncLocal<ClientPreparationWrites>();
    }
}
