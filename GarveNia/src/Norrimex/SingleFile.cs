/*
 * Serves resources embedded in the executing assembly. Install hooks assembly resolution so that
 * dependencies load from resources named after their simple name plus ".dll". Read returns a
 * resource's bytes, and WriteTo copies one to disk through a temporary sibling file.
 */
using System;
using System.IO;
using System.Reflection;

namespace Norrimex
{
    internal static class SingleFile
    {
        /// <summary>
        /// Set by the first Install so that repeated calls do not attach Resolve again.
        /// </summary>
        private static bool _installed;

        public static void Install()
        {
            if (_installed)
            {
                return;
            }
            _installed = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            var simple = new AssemblyName(e.Name).Name + ".dll";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(simple))
            {
                if (stream == null)
                {
                    return null;
                }
                var data = new byte[stream.Length];
                var offset = 0;
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full; a short stream yields null and resolution fails as it would without
                // this handler.
                while (offset < data.Length)
                {
                    var read = stream.Read(data, offset, data.Length - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }
                return offset == data.Length ? Assembly.Load(data) : null;
            }
        }

        // Writes a resource atomically enough for our use: unique sibling, sync
        // flush, length check, then replace/move. A temp file never becomes canonical.
        public static bool WriteTo(string name, string path)
        {
            var data = Read(name);
            if (data == null)
            {
                return false;
            }
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // The temp name is the target plus "." plus the first 8 hex digits of a new GUID plus
            // ".part". It sits beside the target so the later replace or move stays in one
            // directory.
            var temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".part";
            try
            {
                using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                {
                    file.Write(data, 0, data.Length);
                    // Flush(true) also asks the operating system to write its buffers to disk
                    // before the length is checked.
                    file.Flush(true);
                }
                if (new FileInfo(temp).Length != data.Length)
                {
                    TryDelete(temp);
                    return false;
                }
                // File.Replace needs an existing destination and File.Move fails on one, hence the
                // branch; no backup copy is kept.
                if (File.Exists(path))
                {
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception removes the temp file and reports false instead of throwing.
                TryDelete(temp);
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // The write is already rejected; next write uses a new temp name.
            }
        }

        /// <summary>
        /// Returns null when no resource has exactly this name; otherwise the whole resource is
        /// buffered in memory.
        /// </summary>
        public static byte[] Read(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    return null;
                }
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }
    }
}
