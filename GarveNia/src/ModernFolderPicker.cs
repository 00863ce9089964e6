/*
 * Opens the Windows shell folder-selection dialog over a caller's window and returns the chosen
 * folder's file-system path, or null when the user cancels. Show first checks that it runs on an
 * STA thread, then creates the dialog through COM, adds folder-picking options to its defaults and
 * seeds its starting folder from FolderHint. FolderHint turns free-form text into an existing
 * absolute folder or, for download destinations, that path's existing parent. The COM interfaces
 * are declared locally in native slot order, and every shell object Show obtains is released in
 * its finally block. Under Mono no dialog opens and the hint itself is returned.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Norrimex.Updater;

namespace GarveNia
{
    // Windows' own folder picker, driven through the shell's IFileOpenDialog.
    public static class ModernFolderPicker
    {
        /// <summary>
        /// Option bits OR-ed onto the dialog's existing options in Show; together they make it pick
        /// existing file-system folders and leave the process's current directory as it was.
        /// </summary>
        private const uint PickFolders = 0x00000020;
        private const uint ForceFileSystem = 0x00000040;
        private const uint NoChangeDirectory = 0x00000008;
        private const uint PathMustExist = 0x00000800;
        /// <summary>
        /// Compared with Show's return value so a user cancel becomes a null result, while any
        /// other failing result is thrown.
        /// </summary>
        private const int Cancelled = unchecked((int)0x800704C7);
        /// <summary>
        /// Display-name kind passed to GetDisplayName so the result is a plain file-system path
        /// rather than a shell display name.
        /// </summary>
        private const uint FileSystemPath = 0x80058000;

        // The whole conversation is STA with explicit COM reference counting. The caller is the
        // launcher UI thread, so the dialog's modality is its owner's.
        public static string Show(IntPtr owner, string initialFolder = null,
            string title = "Choose a World of Warcraft client folder", string buttonLabel = "Select folder")
        {
            // The shell dialog is created and shown on this very thread, so a caller outside a
            // single-threaded apartment is refused before any COM object exists.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new InvalidOperationException("The folder picker must open on the launcher UI thread.");
            }
            // Off Windows there is no shell dialog; the folder the page names is the choice.
            if (Type.GetType("Mono.Runtime") != null) return ExistingFolder(initialFolder);

            // Creating the ComImport class and casting it performs COM activation and the
            // interface query; if this throws, the try has not started and there is nothing to
            // release.
            IFileOpenDialog dialog = (IFileOpenDialog)new FileOpenDialog();
            IShellItem suggested = null;
            IShellItem result = null;

            try
            {
                uint options;
                // Reading the current options first keeps the dialog's own defaults, so the folder
                // flags are added to them instead of replacing them.
                dialog.GetOptions(out options);
                dialog.SetOptions(options | PickFolders | ForceFileSystem | NoChangeDirectory | PathMustExist);
                dialog.SetTitle(title);
                dialog.SetOkButtonLabel(buttonLabel);

                // The starting folder is set only when the hint resolves to an existing folder and
                // the shell can parse it into an item; otherwise the dialog keeps its own starting
                // folder.
                string existing = ExistingFolder(initialFolder);
                if (existing != null)
                {
                    Guid iid = typeof(IShellItem).GUID;
                    if (SHCreateItemFromParsingName(existing, IntPtr.Zero, ref iid, out suggested) >= 0)
                    {
                        dialog.SetFolder(suggested);
                    }
                }

                // Show is declared with PreserveSig, so both a cancel and a failure come back as
                // an HRESULT instead of an exception.
                int shown = dialog.Show(owner);
                if (shown == Cancelled)
                {
                    return null;
                }

                // Any other failing HRESULT becomes an exception here; a success code passes
                // through without effect.
                Marshal.ThrowExceptionForHR(shown);
                dialog.GetResult(out result);
                IntPtr name;
                // The name is allocated by the shell with the COM task allocator, so it is copied
                // into a managed string and then freed in the inner finally, even when the copy
                // throws.
                result.GetDisplayName(FileSystemPath, out name);
                try
                {
                    return Marshal.PtrToStringUni(name);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(name);
                }
            }
            finally
            {
                // Runs on every exit from the try, including cancel and exceptions; each wrapper
                // is fully released so the native dialog and items are not kept alive until
                // finalization.
                if (result != null) Marshal.FinalReleaseComObject(result);
                if (suggested != null) Marshal.FinalReleaseComObject(suggested);
                Marshal.FinalReleaseComObject(dialog);
            }
        }

        // The folder itself must exist, and becomes the hint.
        internal static string ExistingFolder(string value)
        {
            // Example: an existing "C:\Games\WoW" returns its full path; a missing folder returns
            // null.
            return FolderHint(value, false);
        }

        // A download destination may name a file or folder that does not exist yet; then the
        // dialog opens at its existing parent folder.
        internal static string DownloadFolderHint(string destination)
        {
            // Example: "D:\Downloads\client.zip" that does not exist yet, with D:\Downloads
            // present, gives "D:\Downloads".
            return FolderHint(destination, true);
        }

        // allowParent accepts a path whose own last segment does not exist, and hints at its
        // parent instead. Relative, drive-relative and malformed text gives no hint.
        private static string FolderHint(string value, bool allowParent)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                value = value.Trim();
                // In parent mode a quote at only one end is treated as malformed text; in folder
                // mode quotes are simply stripped below.
                if (allowParent && value.StartsWith("\"") != value.EndsWith("\""))
                {
                    return null;
                }

                // Strips every leading and trailing quote, so "\"C:\Games\"" becomes C:\Games.
                value = value.Trim('"');
                if (!Path.IsPathRooted(value))
                {
                    return null;
                }

                string root = Path.GetPathRoot(value);
                if (allowParent)
                {
                    // On Windows a root of "\" or "/" has no drive, and a root ending in ":" is
                    // drive-relative, as in "C:Games". Parent mode rejects both. Folder mode
                    // leaves them to Directory.Exists. Off Windows "/" is every absolute path's root.
                    if (root == "\\" || (root == "/" && Path.DirectorySeparatorChar == '\\') || root.EndsWith(":"))
                    {
                        return null;
                    }
                }

                // GetFullPath normalises the text; an existing directory is returned in this
                // normalised form in either mode.
                string full = Path.GetFullPath(value);
                if (Directory.Exists(full))
                {
                    return full;
                }

                if (!allowParent)
                {
                    return null;
                }

                // Trailing separators are removed so the last segment is the name itself, e.g.
                // "C:\Games\New\" gives "New". A missing bare drive such as "D:\" trims to "D:",
                // whose file name is empty, so it gives no hint.
                string trimmed = value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string lastSegment = Path.GetFileName(trimmed);
                // The last segment must be a name that could still be created: no invalid
                // characters, no trailing dot or space, not a reserved device name, and not an
                // existing file.
                if (lastSegment.Length == 0
                    || lastSegment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || lastSegment.EndsWith(".")
                    || lastSegment.EndsWith(" ")
                    || SafePath.IsReservedDeviceName(lastSegment)
                    || File.Exists(trimmed))
                {
                    return null;
                }

                // Only an existing parent is returned; a path with no parent, or a parent that is
                // missing too, gives null.
                DirectoryInfo parent = new DirectoryInfo(full).Parent;
                return parent != null && parent.Exists ? parent.FullName : null;
            }
            catch (ArgumentException)
            {
                // The path helpers above throw these for malformed text; each is turned into "no
                // hint" so it never reaches Show's caller.
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
            catch (PathTooLongException)
            {
                return null;
            }
        }

        /// <summary>
        /// The dialog's coclass; new on this ComImport class creates the COM object, and the cast
        /// in Show queries it for the dialog interface.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }

        /// <summary>
        /// Calls are dispatched by slot position, so the methods must stay in native vtable order,
        /// including the inherited ones; removing or reordering an unused member would send every
        /// later call to the wrong slot.
        /// </summary>
        [ComImport]
        [Guid("D57C7288-D4AD-4768-BE02-9D969532D960")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig]
            int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr filters);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem folder);
            void SetFolder(IShellItem folder);
            void GetFolder(out IShellItem folder);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName(out IntPtr name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, uint alignment);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            void Close(int result);
            void SetClientGuid(ref Guid client);
            void ClearClientData();
            void SetFilter(IntPtr filter);
            void GetResults(out IntPtr items);
            void GetSelectedItems(out IntPtr items);
        }

        /// <summary>
        /// Same slot-order rule; only GetDisplayName is called, and the other members hold their
        /// positions.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid interfaceId, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint kind, out IntPtr name);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }

        /// <summary>
        /// Turns a path string into a shell item for SetFolder; the HRESULT is returned and the
        /// item comes back through the out parameter.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext,
            ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);
    }
}
