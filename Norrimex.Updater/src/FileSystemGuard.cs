/*
 * Resolves folders to their final on-disk paths and checks that paths and open files are ordinary
 * filesystem objects rather than links, using Win32 calls made through handles. CanonicalRoot and
 * SameDirectory both rely on FinalPath, which opens a handle with backup semantics so that a
 * folder can be opened, and then asks Windows for the resolved name. WalkIsClean checks the root
 * and then each folder below it down to the target, and stops on the first reparse point or on any
 * object it could not inspect. IsSingleFile and IsSameFile work on an already open FileStream, so
 * their answers concern the object the caller holds rather than whatever the path names later.
 */
namespace Norrimex.Updater {
  using System;
  using System.ComponentModel;
  using System.IO;
  using System.Runtime.InteropServices;
  using System.Text;
  using Microsoft.Win32.SafeHandles;

  public static class FileSystemGuard {
    const int FileFlagBackupSemantics   = 0x02000000;
    const int FileFlagOpenReparsePoint  = 0x00200000;
    const int OpenExisting              = 3;
    const int FileShareAll              = (int)(FileShare.Read | FileShare.Write | FileShare.Delete);
    const int FileIdInformation         = 18;
    const uint IdInfoSize               = 24;
    const uint VolumeNameDos            = 0;
    /// <summary>
    /// Wherever both prefixes are tested, the UNC form is tested first, because every \\?\UNC\ path
    /// also starts with \\?\.
    /// </summary>
    const string LongPrefix             = "\\\\?\\";
    const string LongUncPrefix          = "\\\\?\\UNC\\";

    struct NativeFileInformation {
      internal uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh,
                    WriteLow, WriteHigh, VolumeSerial, SizeHigh, SizeLow, NumberOfLinks,
                    IndexHigh, IndexLow;
    }

    struct FileIdInfo {
      public ulong Volume;
      public ulong Low;
      public ulong High;
    }

    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle handle, out NativeFileInformation information);

    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int informationClass,
                                                    out FileIdInfo id, uint size);

    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern IntPtr CreateFileW(string fileName, uint access, int shareMode, IntPtr security,
                                     int creation, int flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern uint GetFinalPathNameByHandleW(IntPtr file, StringBuilder path, uint size, uint flags);

    [DllImport("kernel32.dll", SetLastError=true)]
    static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Passes only when the native query succeeds, the open file has exactly one hard link and it
    /// is not a reparse point; a failed query counts as not single.
    /// </summary>
    internal static bool IsSingleFile(FileStream file) {
      NativeFileInformation information;
      return GetFileInformationByHandle(file.SafeFileHandle, out information)
        && information.NumberOfLinks == 1
        && (information.Attributes & (uint)FileAttributes.ReparsePoint) == 0;
    }

    /// <summary>
    /// Opens the other path without following a final link and compares its volume serial and
    /// 128-bit identifier with those of the held stream. An unopenable path, a failed query or a
    /// held identifier whose two halves are both zero gives false, so two files that cannot be
    /// identified never compare equal.
    /// </summary>
    internal static bool IsSameFile(FileStream held, string otherPath) {
      using (var handle = new SafeFileHandle(CreateFileW(otherPath, 0, FileShareAll, IntPtr.Zero,
                                                         OpenExisting, FileFlagOpenReparsePoint, IntPtr.Zero),
                                             true)) {
        FileIdInfo left, right;
        return !handle.IsInvalid
            && GetFileInformationByHandleEx(held.SafeFileHandle, FileIdInformation, out left, IdInfoSize)
            && GetFileInformationByHandleEx(handle, FileIdInformation, out right, IdInfoSize)
            && (left.Low != 0 || left.High != 0)
            && left.Volume == right.Volume && left.Low == right.Low && left.High == right.High;
      }
    }

    /// <summary>
    /// Returns the fully resolved folder with links followed, the \\?\ prefix removed and no
    /// trailing separator except on a drive root. It returns null and a reason when the folder is missing, unresolvable or
    /// on a network.
    /// </summary>
    public static string CanonicalRoot(string folder, out string reason) {
      // The checks run in a fixed order: presence, then resolution, then the UNC test on the
      // resolved text, then the drive type of its root; the first failure sets reason and returns
      // null.
      reason = null;
      if (string.IsNullOrEmpty(folder)) { reason = "no folder given"; return null; }
      if (!Directory.Exists(folder)) { reason = "that folder does not exist"; return null; }

      string full;
      try { full = FinalPath(folder); }
      catch (Exception exception) { reason = "the folder could not be resolved: " + exception.Message; return null; }

      // FinalPath keeps the prefix only on UNC results, so a resolved network path is recognised
      // here by its text alone.
      if (full.StartsWith(LongUncPrefix, StringComparison.Ordinal)) {
        reason = "the game folder is on a network share, which this cannot update safely";
        return null;
      }

      try {
        // A failure to read the drive is swallowed and the folder is accepted, so only a drive
        // that reports itself as a network drive is refused at this step.
        var drive = new System.IO.DriveInfo(Path.GetPathRoot(full));
        if (drive.DriveType == DriveType.Network) {
          reason = "the game folder is on a network drive, which this cannot update safely";
          return null;
        }
      } catch (Exception) {
      }

      // A drive root keeps its separator, because trimming C:\ would leave C:, which is a
      // drive-relative form; any other path loses its trailing separators.
      return full == Path.GetPathRoot(full) ? full : full.TrimEnd(Path.DirectorySeparatorChar);
    }

    public static bool WalkIsClean(string root, string fullPath, out string reason) {
      reason = null;
      if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(fullPath)) { reason = "no path to check"; return false; }

      // An inspection error on the root comes back as false with a reason set, which is why reason
      // is tested separately on the next line.
      if (IsReparsePoint(root, out reason)) return false;
      if (reason != null) return false;

      // Comparing lengths acts as a prefix test: every ancestor longer than the trimmed root is
      // collected, starting with the target itself. For root C:\Games\WoW and target
      // C:\Games\WoW\WTF\Config.wtf, the list is ...\Config.wtf then ...\WTF, and the loop stops
      // when it reaches the root.
      int rootLength = root.TrimEnd(Path.DirectorySeparatorChar).Length;
      var below = fullPath.TrimEnd(Path.DirectorySeparatorChar);
      var folders = new System.Collections.Generic.List<string>();
      while (below.Length > rootLength) {
        folders.Add(below);
        var parent = Path.GetDirectoryName(below);
        // Stops if GetDirectoryName reaches a root or does not shorten the path, so the loop
        // cannot spin.
        if (string.IsNullOrEmpty(parent) || parent.Length >= below.Length) break;
        below = parent;
      }

      // Walks from the folder nearest the root down to the target, so the first link reported is
      // the outermost one; missing objects are not links, so paths that are still to be created
      // pass.
      for (int i = folders.Count - 1; i >= 0; i--) {
        if (IsReparsePoint(folders[i], out reason)) {
          reason = "'" + folders[i] + "' is a junction or a link, so it is refused";
          return false;
        }
        if (reason != null) return false;
      }

      return true;
    }

    public static bool IsReparsePoint(string path, out string reason) {
      reason = null;
      try {
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
      } catch (FileNotFoundException) {
        // Missing objects are ordinary: a first install starts out empty.
        return false;
      } catch (DirectoryNotFoundException) {
        return false;
      } catch (Exception exception) {
        // An object that cannot be inspected is not reported as a link; the reason lets the walk stop on it.
        reason = "could not inspect '" + path + "': " + exception.Message;
        return false;
      }
    }

    public static bool SameDirectory(string a, string b) {
      if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
      try {
        return string.Equals(FinalPath(a).TrimEnd(Path.DirectorySeparatorChar),
                             FinalPath(b).TrimEnd(Path.DirectorySeparatorChar),
                             StringComparison.OrdinalIgnoreCase);
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Opens the path with no access rights and with backup semantics, which lets a folder be
    /// opened, and asks for the final name in drive-letter form. Throws Win32Exception on failure;
    /// the local \\?\ prefix is stripped, but the UNC prefix is kept for CanonicalRoot's network
    /// test.
    /// </summary>
    static string FinalPath(string folder) {
      var handle = CreateFileW(folder, 0, FileShareAll, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
      if (handle == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());

      try {
        // A buffer that is too small returns the length needed, so the call is repeated with that size.
        var buffer = new StringBuilder(1024);
        uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, VolumeNameDos);
        if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        // Example: if the path needs 1500 characters, the first call returns 1500 and the retry
        // uses a buffer of 1501.
        if (length > buffer.Capacity) {
          buffer = new StringBuilder((int)length + 1);
          length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, VolumeNameDos);
          if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        var result = buffer.ToString();
        if (result.StartsWith(LongUncPrefix, StringComparison.Ordinal)) return result;
        if (result.StartsWith(LongPrefix, StringComparison.Ordinal)) return result.Substring(LongPrefix.Length);
        return result;
      } finally {
        // The handle is a raw IntPtr, not a SafeFileHandle, so it is closed here on every path,
        // including after an exception.
        CloseHandle(handle);
      }
    }
  }
}
