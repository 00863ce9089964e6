using Norrimex.Updater;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace GarveNia
{
	/// <summary>
	/// Replaces this client's WoW.exe with a rebuilt copy. It requires the client's own update lock
	/// and no game running from root, and it backs up the original before anything is staged.
	/// </summary>
	internal static class HubOptionalUpdate
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool MoveFileExW(string existingFileName, string newFileName, int flags);

		internal static bool Apply(string root, InstallLock held, ValidatedFile signedExecutable,
			long generation, IEnumerable<string> selection, CancellationToken cancel, out string note)
		{
			List<string> desired = HubExecutableTweaks.ValidateSelection(selection);
			BackupVault vault = new BackupVault(root);
			return ApplyCore(root, held,
				delegate(Stream current) { return HubExecutableTweaks.Build(current, signedExecutable, desired); },
				delegate(string originalHash)
				{
					// The vault must hold exactly this one file, and its hash must equal the hash
					// read during the build. Otherwise the backup might not be the bytes about to
					// be replaced.
					BackupSet backup = vault.Capture(new string[] { "WoW.exe" }, generation, DateTime.UtcNow);
					if (backup.Records.Count != 1 || !Hashing.ConstantTimeEquals(backup.Records[0].Sha256, originalHash))
						throw new IOException("The executable changed while its backup was being verified.");
				},
				delegate() { vault.Prune(3); }, cancel, out note);
		}

		internal static bool ApplyLocalPreview(string root, InstallLock held, string pinnedSourceSha256,
			IEnumerable<string> selection, CancellationToken cancel, out string note)
		{
			List<string> desired = HubExecutableTweaks.ValidateSelection(selection);
			return ApplyCore(root, held,
				delegate(Stream current) { return HubExecutableTweaks.BuildLocalPreview(current, pinnedSourceSha256, desired); },
				delegate(string originalHash)
				{
					// A timestamp plus a GUID keeps two applies in the same second from sharing a
					// folder. This path passes no pruning step, so these backups accumulate.
					string backup = Path.Combine(InstallLock.DirectoryFor(root), "local-preview", "options-" +
						DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"), "WoW.exe.before");
					RequireSafe(root, backup);
					Directory.CreateDirectory(Path.GetDirectoryName(backup));
					File.Copy(Path.Combine(root, "WoW.exe"), backup);
					if (!Hashing.ConstantTimeEquals(Hashing.Sha256File(backup), originalHash))
						throw new IOException("The local executable changed while its backup was being verified.");
				}, null, cancel, out note);
		}

		private static bool ApplyCore(string root, InstallLock held, Func<Stream, byte[]> build,
			Action<string> backup, Action prune, CancellationToken cancel, out string note)
		{
			note = null;
			// Only update.lock in this client's lock directory is accepted. A lock held for
			// another root is rejected. Paths are compared case-insensitively.
			if (held == null || !held.IsHeld || !string.Equals(held.Path,
				Path.Combine(InstallLock.DirectoryFor(root), "update.lock"), StringComparison.OrdinalIgnoreCase))
				throw new IOException("Optional settings require this client's update lock.");
			string destination = Path.Combine(root, "WoW.exe");
			string directory = InstallLock.DirectoryFor(root);
			// The GUID name lets FileMode.CreateNew succeed even if an earlier attempt left a
			// staged file behind.
			string staged = Path.Combine(directory, "executable-options-" + Guid.NewGuid().ToString("N") + ".new");
			RequireSafe(root, destination); RequireSafe(root, staged); RequireStopped(root);
			if ((File.GetAttributes(destination) & FileAttributes.ReadOnly) != 0)
				throw new IOException("WoW.exe is read-only. Its optional settings were left unchanged.");
			cancel.ThrowIfCancellationRequested();
			try
			{
				byte[] output; string originalHash;
				using (FileStream current = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					output = build(current);
					// The hash is taken while the read handle is open with FileShare.Read, so no
					// writer can change the file between the build and this hash.
					originalHash = Hashing.Sha256File(destination);
					string comparedHash = Hashing.Sha256Bytes(output);
					// An identical result means there is nothing to change. It returns false
					// before any backup or staged file exists.
					if (Hashing.ConstantTimeEquals(originalHash, comparedHash)) return false;
					cancel.ThrowIfCancellationRequested();
					// The backup comes before staging, so a failed backup leaves no staged file
					// and no replacement.
					backup(originalHash);
					RequireSafe(root, staged);
					using (FileStream stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write,
						FileShare.None, 4096, FileOptions.WriteThrough))
					{
						// Flush(true) pushes the bytes to disk before they are re-read for
						// verification and moved.
						stream.Write(output, 0, output.Length); stream.Flush(true);
					}
					if (!Hashing.ConstantTimeEquals(Hashing.Sha256File(staged), comparedHash))
						throw new IOException("The staged optional settings did not verify.");
				}
				cancel.ThrowIfCancellationRequested();
				// These checks repeat because links, a started client or changed contents may
				// appear once the read handle is closed.
				RequireSafe(root, destination); RequireSafe(root, staged); RequireStopped(root);
				if (!Hashing.ConstantTimeEquals(Hashing.Sha256File(destination), originalHash))
					throw new IOException("The executable changed before optional settings could be applied.");
				if ((File.GetAttributes(destination) & FileAttributes.ReadOnly) != 0)
					throw new IOException("WoW.exe is read-only. Its optional settings were left unchanged.");
				// 0x1 is MOVEFILE_REPLACE_EXISTING and 0x8 is MOVEFILE_WRITE_THROUGH, so the call
				// returns only after the move is flushed.
				const int replaceExisting = 0x1, writeThrough = 0x8; // live client is stopped-checked
				if (!MoveFileExW(staged, destination, replaceExisting | writeThrough))
					throw new IOException("Optional settings could not replace WoW.exe; its backup is preserved.",
						new Win32Exception(Marshal.GetLastWin32Error()));
				if (!Hashing.ConstantTimeEquals(Hashing.Sha256File(destination), Hashing.Sha256Bytes(output)))
					throw new IOException("The applied optional settings could not be verified. The original executable backup is preserved.");
				// A prune failure does not undo the applied change. It only sets note.
				try { if (prune != null) prune(); }
				catch (Exception ex) { note = "Optional settings were applied; older backups could not be cleaned up: " + ex.Message; }
				return true;
			}
			finally
			{
				string reason;
				// After a successful move the staged file no longer exists. Otherwise it is
				// deleted only through a clean path, and delete errors are swallowed so they don't
				// hide the original exception.
				if (File.Exists(staged) && FileSystemGuard.WalkIsClean(root, staged, out reason))
				{
					try { File.Delete(staged); }
					catch (IOException) { }
					catch (UnauthorizedAccessException) { }
				}
			}
		}

		private static void RequireSafe(string root, string path)
		{
			string reason;
			if (!FileSystemGuard.WalkIsClean(root, path, out reason)) throw new IOException(reason ?? "A client path is a link.");
		}

		private static void RequireStopped(string root)
		{
			string reason;
			if (GameProcess.IsRunningFrom(root, out reason))
				throw new IOException(reason ?? "Close this client before changing optional settings.");
		}
	}
}
