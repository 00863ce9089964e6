using System;
using System.IO;
using System.Linq;
using System.Text;
using Norrimex.Updater;
using Newtonsoft.Json;

namespace GarveNia
{
    internal static class HubSettingsFile
    {
        // The whole chain from the root down to the settings is checked: a
        // junction in a directory above the file would lead elsewhere without
        // ever touching the file itself.
        internal static void Check(string path)
        {
            string problem;
            if (!FileSystemGuard.WalkIsClean(Path.GetPathRoot(path), path, out problem))
            {
                // A path the guard names already spells its reason out.
                throw new IOException(problem ?? "The launcher settings location is unavailable.");
            }
        }

        // Every settings read opens through here, so a shared-write file - a
        // hard link aliasing another identity - cannot answer for the
        // reviewed path.
        internal static FileStream OpenRead(string path)
        {
            Check(path);
            // FileShare.Read lets others read but refuses writers and deleters while this handle
            // lives, which is what Hold relies on.
            var source = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                HubLibrary.RefuseSharedWritableFile(source, path);
                return source;
            }
            catch
            {
                // A refused file must not stay open, or the handle would keep other writers out.
                source.Dispose();
                throw;
            }
        }

        // Reads at most `maximum` bytes. A larger file is handed to
        // `oversized` before it is refused.
        internal static byte[] Read(string path, int maximum, Action<FileStream> oversized = null)
        {
            Check(path);
            try
            {
                using (FileStream source = OpenRead(path))
                {
                    // `maximum` is an int, so a file within it always fits the int cast below.
                    // With a maximum of 65536, a 65537-byte file is refused.
                    if (source.Length > maximum)
                    {
                        if (oversized != null)
                        {
                            // Gets the still-open stream; the refusal below follows unless the
                            // callback throws first.
                            oversized(source);
                        }

                        throw new InvalidDataException(
                            "The settings file exceeds the supported size. Its original was kept.");
                    }

                    using (var reader = new BinaryReader(source))
                    {
                        return reader.ReadBytes((int)source.Length);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file or folder reads as null, "nothing written yet", which matches a
                // null `previous` in Replace.
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        }

        // What is on disk now must be the bytes that were reviewed before, or
        // nothing is written over them.
        internal static void Expect(string path, byte[] expected, int maximum)
        {
            byte[] actual = Read(path, maximum);
            // A null `expected` means the file must still be absent. An empty file reads as a
            // zero-length array, not null, so it counts as a change.
            if (expected == null ? actual != null
                : actual == null || !expected.SequenceEqual(actual))
            {
                throw new IOException(
                    "The settings file changed. Reopen the launcher and review the current file.");
            }
        }

        // Keeps `path` open without write or delete sharing once its bytes are
        // proven to be the reviewed ones, so they cannot change while held.
        internal static FileStream Hold(string path, byte[] expected)
        {
            FileStream source = OpenRead(path);
            try
            {
                // leaveOpen keeps the returned stream open when the reader is disposed; the caller
                // receives it positioned at the end.
                using (var verify = new BinaryReader(source, Encoding.UTF8, true))
                {
                    // Length is compared first, so a longer file that merely starts with the
                    // reviewed bytes is refused.
                    if (source.Length != expected.Length
                        || !verify.ReadBytes(expected.Length).SequenceEqual(expected))
                    {
                        throw new IOException(
                            "The settings file changed. Reopen the launcher and review the current file.");
                    }
                }

                return source;
            }
            catch
            {
                source.Dispose();
                throw;
            }
        }

        internal static FileStream Lock(string path, bool forMigration = false)
        {
            // A lock file is coordination, not data. It is never read, and its
            // contents must not be renderable as the settings the user edited.
            string lockPath = path + ".lock";
            Check(lockPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A migration lock must not exist yet and disappears when closed. The ordinary lock
            // reuses an existing empty file and leaves it behind. FileShare.None makes a second
            // Lock on the same path fail while one is held.
            FileStream lockFile = forMigration
                ? new FileStream(
                    lockPath, FileMode.CreateNew, FileAccess.ReadWrite,
                    FileShare.None, 4096, FileOptions.DeleteOnClose)
                : new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                HubLibrary.RefuseSharedWritableFile(lockFile, lockPath);
                // Anything written into the lock file means it is not ours to hold.
                if (lockFile.Length != 0)
                {
                    throw new IOException(
                        "The launcher settings lock contains other data.");
                }

                return lockFile;
            }
            catch
            {
                lockFile.Dispose();
                throw;
            }
        }

        // A brand new settings file: `contents` are the whole file, and only
        // land once `beforeMove` has let them through.
        internal static void Create(string path, byte[] contents, Action beforeMove)
        {
            Create(path, stream => stream.Write(contents, 0, contents.Length), beforeMove);
        }

        internal static void Create(string path, Action<FileStream> write, Action beforeMove)
        {
            Check(path);
            // A unique name beside the target keeps the move on one volume, and CreateNew never
            // reuses a leftover file.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".new";
            try
            {
                using (var file = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    write(file);
                    // Flush(true) pushes the bytes to disk before the rename, so a crash cannot
                    // leave a renamed but empty file.
                    file.Flush(true);
                }

                beforeMove();
                // The parent chain between the beforeMove decision and the
                // move is re-proven: nothing along the way may have been
                // replaced in the meantime.
                Check(path);
                // File.Move refuses an existing destination, so a settings file that appeared
                // meanwhile is never overwritten.
                File.Move(temporary, path);
            }
            finally
            {
                // Runs on every failure, including a refusal from beforeMove; after a successful
                // move the temporary is already gone.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        // `previous` null means no settings file has been written yet. Right
        // before the new bytes land, `verify` runs and the file on disk must
        // still be `previous`.
        internal static void Replace(
            string path, byte[] previous, byte[] next, int maximum,
            Action verify = null)
        {
            // `verify` runs before the comparison, so both see the same moment just before the
            // write.
            Action ready = () =>
            {
                if (verify != null)
                {
                    verify();
                }
                Expect(path, previous, maximum);
            };

            if (previous == null)
            {
                Create(path, next, ready);
                return;
            }

            AtomicFile.Write(path, next, ready);
        }

        // A damaged file must be reported rather than silently reinterpreted
        // into garbage settings.
        internal static string Decode(byte[] bytes)
        {
            using (var reader = new StreamReader(
                new MemoryStream(bytes, writable: false),
                Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                // Peek makes the reader consume the byte order mark; before any read
                // CurrentEncoding is only the default passed in.
                reader.Peek();
                // The shared Encoding instances are read-only, and setting a fallback on them
                // throws, hence the clone.
                Encoding strict = (Encoding)reader.CurrentEncoding.Clone();
                // Invalid bytes now throw instead of silently becoming U+FFFD.
                strict.DecoderFallback = DecoderFallback.ExceptionFallback;
                string text = strict.GetString(bytes);
                // The BOM is an encoding signature, not JSON: the same settings
                // must load whether or not it is present.
                return text.TrimStart('\uFEFF');
            }
        }

        // The schema a file declares at its top level. Only an integer or a
        // string holding one counts; a number too large to hold is still a
        // written marker and reads as long.MaxValue.
        internal static Nullable<long> ReadDeclaredSchema(string text)
        {
            // No depth limit, so deep nesting elsewhere cannot stop the scan, and date-like
            // strings stay raw text.
            var scan = new JsonTextReader(new StringReader(text))
            {
                MaxDepth = null,
                DateParseHandling = DateParseHandling.None,
            };
            try
            {
                while (scan.Read())
                {
                    // Depth 1 is a property of the root object. The match ignores case, so
                    // "Schema" counts too, and the first match decides.
                    if (scan.Depth == 1 && scan.TokenType == JsonToken.PropertyName
                        && string.Equals(
                            (string)scan.Value, "schema", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!scan.Read()
                            || (scan.TokenType != JsonToken.Integer
                                && scan.TokenType != JsonToken.String))
                        {
                            return null;
                        }
                        long declared;
                        // An integer beyond long arrives as a big number whose digits fail
                        // TryParse. 99999999999999999999 therefore reads as long.MaxValue, while
                        // an unparsable string reads as null.
                        if (long.TryParse(scan.Value.ToString(), out declared))
                        {
                            return declared;
                        }
                        return scan.TokenType == JsonToken.Integer ? (long?)long.MaxValue : null;
                    }
                }
            }
            catch (JsonException)
            {
                // The real parse runs right after this and owns the verdict.
            }
            finally
            {
                scan.Close();
            }

            return null;
        }

        // A file that declares any schema other than 1 is refused, so it is
        // never rewritten by this launcher.
        internal static void RequireSupportedSchema(string text)
        {
            var scan = new JsonTextReader(new StringReader(text))
            {
                MaxDepth = null,
                DateParseHandling = DateParseHandling.None,
            };
            try
            {
                // Unlike ReadDeclaredSchema, the scan goes on after a match, so "schema": 1
                // followed by "SCHEMA": 2 is refused. Malformed JSON throws out of here, and a
                // file without a schema passes.
                while (scan.Read())
                {
                    if (scan.Depth == 1 && scan.TokenType == JsonToken.PropertyName
                        && string.Equals(
                            (string)scan.Value, "schema", StringComparison.OrdinalIgnoreCase))
                    {
                        long schema;
                        if (!scan.Read()
                            || (scan.TokenType != JsonToken.Integer
                                && scan.TokenType != JsonToken.String)
                            || !long.TryParse(scan.Value.ToString(), out schema)
                            || schema != 1)
                        {
                            throw new NotSupportedException(
                                "These settings require a different launcher version. The original file was kept.");
                        }
                    }
                }
            }
            finally
            {
                scan.Close();
            }
        }
    }
}
