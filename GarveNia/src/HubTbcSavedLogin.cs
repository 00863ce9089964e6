using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json.Linq;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>
    /// The TBC side of a saved sign-in. Config.wtf holds only a request marker naming a one-time
    /// pipe; the reviewed login screen reads the password from that pipe, which serves only the
    /// game process the launch started. A record beside the install keeps the value the marker
    /// replaced until the marker is gone.
    /// </summary>
    internal static class HubTbcSavedLogin
    {
        internal const string MarkerPrefix = "~norrimex-tbc-request-v1~";
        internal const string PipePrefix = "GarveNia.tbc-login.";
        private const string RecordName = "tbc-login.json";
        private const string RealmList = "realmlist.wtf";
        /// <summary>
        /// The logon host a signed TBC install names in its realm list (HubInstallArchive). Only
        /// the development website may send the password elsewhere.
        /// </summary>
        private const string ProductionTarget = "logon-tbc.realm.example";

        /// <summary>
        /// "~norrimex-tbc-request-v1~ nonce;user;character;realm", each part escaped so it holds no
        /// ';' or space.
        /// </summary>
        internal static string Marker(string nonce, string user, string character, string realm)
        {
            return MarkerPrefix + " " + nonce + ";" + user + ";" + character + ";" + realm;
        }

        /// <summary>
        /// Undoes a marker left by a launch that never finished: the recorded value goes back when
        /// the marker is still in place. An unrecorded marker is removed, since no game can answer it.
        /// </summary>
        internal static void Recover(string root)
        {
            string path = RecordPath(root);
            string current;
            bool absent;
            if (!GameConfig.TryRead(root, HubSavedLogin.Key, out current, out absent))
                throw new IOException("The client's login settings could not be read. They were left alone.");
            JObject record = null;
            if (File.Exists(path))
            {
                try { record = JObject.Parse(File.ReadAllText(path, Encoding.UTF8)); }
                catch (Newtonsoft.Json.JsonException) { record = null; }
            }
            bool pending = current != null && current.StartsWith(MarkerPrefix, StringComparison.Ordinal);
            string reason = null;
            bool done = true;
            if (pending && record != null && (string)record["marker"] == current)
            {
                string original = (string)record["original"];
                done = original == null
                    ? GameConfig.RemoveIfMatches(root, HubSavedLogin.Key, current, out reason)
                    : GameConfig.Apply(root, new Dictionary<string, string>(StringComparer.Ordinal) { { HubSavedLogin.Key, original } }, out reason);
            }
            else if (pending)
                done = GameConfig.RemoveIfMatches(root, HubSavedLogin.Key, current, out reason);
            if (!done) throw new IOException(reason ?? "The pending TBC sign-in could not be recovered.");
            // Without a marker in place the record has nothing left to undo.
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Holds the realm list read-only while the game starts, so the logon host the password
        /// is for cannot change under it.
        /// </summary>
        internal static IDisposable HoldTarget(string root, string target)
        {
            string path = Resolve(root, RealmList);
            var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                string named = Parse(new StreamReader(held, Encoding.ASCII, false, 4096, true).ReadToEnd());
                if (target == null || !string.Equals(named, target, StringComparison.OrdinalIgnoreCase))
                    throw new HubProfileSignInFailure("The TBC realm list changed after the sign-in was prepared. Try again.");
                return held;
            }
            catch
            {
                held.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The client's logon host; outside development it must be the Norrimex one.
        /// </summary>
        internal static bool TryTarget(string root, bool development, out string target, out string detail)
        {
            target = null;
            detail = null;
            try
            {
                string path = Resolve(root, RealmList);
                if (!File.Exists(path))
                {
                    detail = "This TBC client has no realm list. Check its required files again.";
                    return false;
                }
                target = Parse(File.ReadAllText(path, Encoding.ASCII));
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // The preview shows the reason instead of failing every slot.
                detail = error.Message;
                return false;
            }
            if (target == null)
            {
                detail = "This TBC client's realm list names no logon server.";
                return false;
            }
            if (!development && !string.Equals(target, ProductionTarget, StringComparison.OrdinalIgnoreCase))
            {
                detail = "This TBC client's realm list does not name the Norrimex logon server, so the password is not handed to it.";
                target = null;
                return false;
            }
            return true;
        }

        internal static void Remember(string root, string marker, string original)
        {
            string path = RecordPath(root);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var record = new JObject { ["schema"] = 1, ["marker"] = marker, ["original"] = original };
            AtomicFile.Write(path, Encoding.UTF8.GetBytes(record.ToString(Newtonsoft.Json.Formatting.None)));
        }

        internal static void Forget(string root)
        {
            string path = RecordPath(root);
            if (File.Exists(path)) File.Delete(path);
        }

        private static string RecordPath(string root)
        {
            return Path.Combine(InstallLock.DirectoryFor(root), RecordName);
        }

        private static string Resolve(string root, string relative)
        {
            string path, reason;
            if (!SafePath.TryResolve(root, relative, out path, out reason) || !FileSystemGuard.WalkIsClean(root, path, out reason))
                throw new IOException(reason ?? "The realm list is linked or outside the client.");
            return path;
        }

        /// <summary>
        /// "set realmlist host" as the game reads it; the last such line wins.
        /// </summary>
        private static string Parse(string text)
        {
            string host = null;
            foreach (string raw in text.Split('\n'))
            {
                string[] parts = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3 && string.Equals(parts[0], "set", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(parts[1], "realmlist", StringComparison.OrdinalIgnoreCase))
                    host = parts[2].Trim('"');
            }
            return host;
        }

        /// <summary>
        /// Serves the password once, on the pipe the marker names, to the one process it was bound
        /// to. It stops when that game exits or after two minutes.
        /// </summary>
        internal sealed class Handoff : IDisposable
        {
            private const int WaitMilliseconds = 120000;
            private readonly Func<byte[]> reveal;
            private readonly object sync = new object();
            private NamedPipeServerStream server;
            private bool bound;
            private bool closed;

            internal Handoff(string nonce, Func<byte[]> reveal)
            {
                Nonce = nonce;
                this.reveal = reveal;
            }

            internal string Nonce { get; }

            internal void Bind(Process process)
            {
                if (process == null) throw new ArgumentNullException("process");
                lock (sync)
                {
                    if (bound || closed) throw new InvalidOperationException("This sign-in was already handed off.");
                    bound = true;
                }
                int id = process.Id;
                Task.Run(() => Serve(process, id));
            }

            private void Serve(Process process, int id)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(PipePrefix + Nonce, PipeDirection.Out, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        lock (sync)
                        {
                            if (closed) return;
                            server = pipe;
                        }
                        IAsyncResult waiting = pipe.BeginWaitForConnection(null, null);
                        var clock = Stopwatch.StartNew();
                        while (!waiting.AsyncWaitHandle.WaitOne(500))
                            if (Exited(process) || clock.ElapsedMilliseconds > WaitMilliseconds) return;
                        pipe.EndWaitForConnection(waiting);
                        // Anyone on the machine may open the pipe; only the bound game is answered.
                        uint client;
                        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out client) || client != (uint)id) return;
                        byte[] secret = reveal();
                        try
                        {
                            pipe.Write(secret, 0, secret.Length);
                            pipe.WaitForPipeDrain();
                        }
                        finally { Array.Clear(secret, 0, secret.Length); }
                    }
                }
                catch (Exception error) when (error is IOException || error is ObjectDisposedException
                    || error is InvalidOperationException || error is UnauthorizedAccessException
                    || error is DllNotFoundException || error is EntryPointNotFoundException)
                {
                    // Nothing was served; the game stays at its login screen.
                }
                finally { Dispose(); }
            }

            private static bool Exited(Process process)
            {
                try { return process.HasExited; }
                catch (InvalidOperationException) { return true; }
                catch (Win32Exception) { return true; }
            }

            public void Dispose()
            {
                lock (sync)
                {
                    closed = true;
                    if (server != null) server.Dispose();
                    server = null;
                }
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);
        }
    }
}
