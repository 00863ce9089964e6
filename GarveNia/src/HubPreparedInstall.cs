/*
 * Takes a snapshot of a prepared client folder by walking its tree and keeping an open handle to
 * every directory and file, so the tree is held for as long as the object lives. Each relative
 * path maps to an identity string, with files also carrying a content digest, and the sorted list
 * of these entries is hashed into Digest. Other code compares the snapshot with a HubCopyRecovery
 * journal, and Retire deletes a stage only while it still matches. The nested Writes class records
 * each folder and file that preparation creates and refuses to overwrite or delete anything whose
 * identity differs from the journal's record.
 */
using Norrimex.Updater;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace GarveNia
{
	internal sealed class HubPreparedInstall : IDisposable
	{
		private readonly string root;
		private readonly List<IDisposable> handles = new List<IDisposable>();
		/// <summary>
		/// Keys are compared case-insensitively. Directory values are a bare identity and file
		/// values are "identity|digest", and Retire separates files from directories by that "|".
		/// </summary>
		private readonly Dictionary<string, string> items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		internal string Digest { get; }
		internal long TotalBytes { get; private set; }

		internal HubPreparedInstall(string root, CancellationToken cancel, Action<int> bytesRead = null)
		{
			this.root = root;
			// One 1 MiB buffer is reused for every file digest in the walk.
			byte[] buffer = new byte[1024 * 1024];
			try
			{
				HubInstallArchive.Walk(root, "",
					delegate(string relative)
					{
						SafeFileHandle handle = HubCopyRecovery.PinDirectory(Path.Combine(root, relative));
						handles.Add(handle); items.Add(relative, HubLibrary.CopyIdentity(handle, true));
					},
					delegate(string relative)
					{
						FileStream stream = File.OpenRead(Path.Combine(root, relative));
						// checked turns an overflowing byte total into an OverflowException
						// instead of a wrapped negative count.
						handles.Add(stream); TotalBytes = checked(TotalBytes + stream.Length);
						items.Add(relative, HubLibrary.CopyIdentity(stream.SafeFileHandle, false) + "|" +
							HubInstallArchive.Digest(stream, stream.Length, buffer, cancel, bytesRead));
					}, cancel);
				StringBuilder ledger = new StringBuilder();
				// Sorting by ordinal key makes Digest independent of walk order, so two walks of
				// an identical tree give equal digests. Each ledger line has the form
				// "path|value\n".
				foreach (KeyValuePair<string, string> pair in items.OrderBy(p => p.Key, StringComparer.Ordinal))
					ledger.Append(pair.Key).Append('|').Append(pair.Value).Append('\n');
				Digest = HubCopyRecovery.Key(ledger.ToString());
			}
			catch { Dispose(); throw; }
		}

		/// <summary>
		/// Passes only if the journal accepts this key set and every recorded path's value equals
		/// the value the journal holds for it.
		/// </summary>
		internal bool MatchesJournal(HubCopyRecovery attempt)
		{
			return attempt.IncludesRecordedObjects(items.Keys) && items.All(
				(KeyValuePair<string, string> pair) => attempt.MatchesPreparedObject(pair.Key, pair.Value));
		}

		/// <summary>
		/// Throws, and leaves files in place, if any expected base file is absent from the snapshot
		/// or the snapshot disagrees with the journal.
		/// </summary>
		internal void RequireOwned(HubCopyRecovery attempt, IEnumerable<string> baseFiles)
		{
			if (baseFiles.Any(path => !items.ContainsKey(path)) || !MatchesJournal(attempt))
				throw new IOException("The installation contains independent changes. Its contents were preserved.");
		}

		/// <summary>
		/// Compares path names only, not content. A new path throws at once. A deleted path leaves
		/// the count short and throws after the walk, and a rename is caught as a new path.
		/// </summary>
		internal void RequireUnchanged(CancellationToken cancel)
		{
			int count = 0;
			Action<string> accept = delegate(string path)
			{
				if (!items.ContainsKey(path)) throw new IOException("A file was added to the prepared client. Retry the install.");
				count++;
			};
			HubInstallArchive.Walk(root, "", accept, accept, cancel);
			if (count != items.Count) throw new IOException("The prepared client changed. Retry the install.");
		}

		/// <summary>
		/// Deletes the stage only while a fresh snapshot has the same Digest as this one. On any
		/// mismatch it returns quietly and leaves the stage and the journal entry in place,
		/// possibly part-way through deletion.
		/// </summary>
		internal void Retire(HubCopyRecovery attempt, CancellationToken cancel)
		{
			// The fresh snapshot's handles are released when the using block ends, before files
			// are reopened with FileShare.None for removal.
			using (HubPreparedInstall current = new HubPreparedInstall(attempt.Stage, cancel, null))
			{
				if (current.Digest != Digest) return;
				current.RequireUnchanged(cancel);
			}
			byte[] buffer = new byte[1024 * 1024];
			foreach (var pair in items.Where(p => p.Value.Contains("|")))
			{
				// Each file is hashed again under an exclusive handle, so it is deleted only if it
				// is still exactly the recorded file at deletion time.
				using (FileStream stream = HubCopyRecovery.OpenOwnedFile(Path.Combine(attempt.Stage, pair.Key), true, FileShare.None))
				{
					string identity = HubLibrary.CopyIdentity(stream.SafeFileHandle, false) + "|" +
						HubInstallArchive.Digest(stream, stream.Length, buffer, cancel, null);
					if (identity != pair.Value) return;
					HubCopyRecovery.Remove(stream);
				}
			}
			// Longer paths are removed first, so a child folder such as "a/b" goes before its
			// parent "a".
			foreach (var pair in items.Where(p => !p.Value.Contains("|")).OrderByDescending(p => p.Key.Length))
				HubCopyRecovery.RemoveEmptyDirectory(Path.Combine(attempt.Stage, pair.Key), pair.Value);
			// attempt.Forget runs only after every file and folder above was removed.
			attempt.RemoveDirectory(null);
			attempt.Forget();
		}

		/// <summary>
		/// Clearing the list makes a second Dispose call do nothing. The constructor also calls
		/// Dispose before it rethrows a failure.
		/// </summary>
		public void Dispose() { foreach (IDisposable handle in handles) handle.Dispose(); handles.Clear(); }

		/// <summary>
		/// EnsureDirectory, Record and Forget take gate so concurrent preparation work updates the
		/// journal one call at a time.
		/// </summary>
		internal sealed class Writes : IClientPreparationWorkspace
		{
			private readonly string root;
			private readonly HubCopyRecovery attempt;
			private readonly object gate = new object();
			internal Writes(HubCopyRecovery attempt) { this.attempt = attempt; root = attempt.Stage; }
			public void EnsureDirectory(string relative)
			{
				// An empty relative path is the stage root, which ends the recursion through
				// parent folders.
				if (string.IsNullOrEmpty(relative)) return;
				lock (gate)
				{
					// Parents are created first. Monitor locks are re-entrant, so the recursive
					// call on the same thread does not deadlock.
					EnsureDirectory(Path.GetDirectoryName(relative));
					string path = Path.Combine(root, relative);
					// A folder that already existed, or that CreateDirectoryW failed to create,
					// must match a journal entry. Only a folder this call created is recorded as
					// new output.
					bool created = !Directory.Exists(path) && HubCopyRecovery.CreateDirectoryW(path, IntPtr.Zero);
					using (SafeFileHandle handle = HubCopyRecovery.PinDirectory(path))
					{
						string identity = HubLibrary.CopyIdentity(handle, true);
						if (created) attempt.RecordOutput(relative, identity);
						else if (!attempt.MatchesPreparedObject(relative, identity))
							throw new IOException("An independent folder appeared during preparation. Choose another destination or retry.");
					}
				}
			}
			public void Record(string path, string hash, SafeFileHandle openHandle)
			{
				lock (gate)
				{
					string identity;
					// When the caller still has the file open, its handle gives the identity and
					// no second open is needed.
					if (openHandle != null) identity = HubLibrary.CopyIdentity(openHandle, false);
					else using (FileStream stream = File.OpenRead(Path.Combine(root, path))) identity = HubLibrary.CopyIdentity(stream.SafeFileHandle, false);
					attempt.RecordOutput(path, identity + "|" + hash);
				}
			}
			/// <summary>
			/// A missing target needs no check. An existing one may be overwritten only if the
			/// journal recorded it with this identity and content.
			/// </summary>
			public void BeforeWrite(string relative)
			{
				string path = Path.Combine(root, relative);
				if (!File.Exists(path)) return;
				using (FileStream stream = File.OpenRead(path))
				{
					string identity = HubLibrary.CopyIdentity(stream.SafeFileHandle, false) + "|" +
						HubInstallArchive.Digest(stream, stream.Length, new byte[64 * 1024], CancellationToken.None, null);
					if (!attempt.MatchesPreparedObject(relative, identity))
						throw new IOException("An independent client file was preserved. Retry with another destination.");
				}
			}
			public void Forget(string relative) { lock (gate) attempt.ForgetOutput(relative); }
			/// <summary>
			/// Checks the folder itself and then every entry beneath it. The nested snapshot's keys
			/// are relative to path, so they are joined with relative before the lookup.
			/// </summary>
			public void CheckTree(string relative)
			{
				string path = Path.Combine(root, relative);
				using (SafeFileHandle handle = HubCopyRecovery.PinDirectory(path))
				{
					if (!attempt.MatchesPreparedObject(relative, HubLibrary.CopyIdentity(handle, true)))
						throw new IOException("An independent folder in the update workspace was preserved.");
					HubPreparedInstall files = new HubPreparedInstall(path, CancellationToken.None, null);
					using (files)
					{
						if (files.items.Any(pair => !attempt.MatchesPreparedObject(Path.Combine(relative, pair.Key), pair.Value)))
							throw new IOException("An independent file in the update workspace was preserved.");
					}
				}
			}
			/// <summary>
			/// A missing path returns early without touching the journal.
			/// </summary>
			public void Remove(string relative, bool tree)
			{
				string path = Path.Combine(root, relative);
				if (tree)
				{
					// Children are removed depth-first before their folder, which is then checked
					// against the journal again and removed only while empty.
					if (!Directory.Exists(path)) return; CheckTree(relative);
					foreach (string child in Directory.EnumerateFileSystemEntries(path))
						Remove(Path.Combine(relative, Path.GetFileName(child)), (File.GetAttributes(child) & FileAttributes.Directory) != 0);
					string identity;
					using (SafeFileHandle handle = HubCopyRecovery.PinDirectory(path)) identity = HubLibrary.CopyIdentity(handle, true);
					if (!attempt.MatchesPreparedObject(relative, identity))
						throw new IOException("An independent folder was preserved.");
					HubCopyRecovery.RemoveEmptyDirectory(path, identity);
				}
				else
				{
					if (!File.Exists(path)) return;
					using (FileStream stream = HubCopyRecovery.OpenOwnedFile(path, true, FileShare.None))
					{
						string identity = HubLibrary.CopyIdentity(stream.SafeFileHandle, false) + "|" +
							HubInstallArchive.Digest(stream, stream.Length, new byte[64 * 1024], CancellationToken.None, null);
						if (!attempt.MatchesPreparedObject(relative, identity))
							throw new IOException("An independent file was preserved.");
						HubCopyRecovery.Remove(stream);
					}
				}
				// The journal entry is dropped only after the file or folder was actually removed.
				Forget(relative);
			}
		}
	}

	internal sealed class HubProfileSignInFailure : IOException
	{
		internal HubProfileSignInFailure(string message) : base(message) { }
	}
}
