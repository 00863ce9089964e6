/*
 * Receives authorization callbacks from another process over a local named pipe and hands each
 * parsed callback to the receive delegate. Start runs a background loop that creates a
 * one-instance, inbound-only pipe server, waits for a client, reads what it sends, and then makes
 * a new server for the next sender. Send is the sending side: it connects within three seconds and
 * writes the callback address as ASCII. Dispose cancels the loop, disposes the waiting server so a
 * blocked wait ends, and gives the loop up to three seconds to finish.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarveNia
{
    sealed class HubAuthorizationPipe : IDisposable
    {
        private readonly string name;
        private readonly Action<HubAuthorizationCallback> receive;
        private readonly object sync = new object();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// The server currently waiting or reading, shared with Dispose under sync so Dispose can
        /// break a blocking WaitForConnection.
        /// </summary>
        private NamedPipeServerStream active;
        private Task worker;
        internal HubAuthorizationPipe(string instanceName, Action<HubAuthorizationCallback> receive)
        {
            name = PipeName(instanceName);
            this.receive = receive ?? throw new ArgumentNullException("receive");
        }
        private static string PipeName(string instanceName)
        {
            // Drops the Local\ namespace prefix and appends a suffix, e.g. Local\App1 becomes
            // App1.authorization; sender and receiver must derive the name the same way.
            return instanceName.Replace(@"Local\", "") + ".authorization";
        }
        internal void Start()
        {
            worker = Task.Run(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    var access = new PipeSecurity();
                    // On Windows NT the single access rule added grants read/write to the current
                    // user's SID.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    access.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                        PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    // One server instance at a time and zero buffer sizes; each server is disposed
                    // at the end of its iteration before the loop creates the next.
                    using (var server = new NamedPipeServerStream(name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, access))
                    {
                        lock (sync)
                            active = server;
                        // A broken or disposed pipe ends only this connection; the loop then
                        // rechecks the stop token.
                        try
                        {
                            server.WaitForConnection();
                            // One byte beyond the 200-byte limit is read so oversized messages can
                            // be told apart: a sender of 201 bytes or more fills the buffer and is
                            // dropped unparsed.
                            var bytes = new byte[200 + 1];
                            int count = 0, read;
                            // Keeps reading until the sender closes its end or the buffer is full.
                            while (count < bytes.Length && (read = server.Read(bytes, count, bytes.Length - count)) > 0)
                                count += read;
                            if (count < bytes.Length &&
                                HubWebsiteProtocol.TryParseAuthorizationCallback(
                                    Encoding.ASCII.GetString(bytes, 0, count), out var callback))
                                receive(callback);
                        }
                        catch (IOException) { }
                        catch (ObjectDisposedException) { }
                        finally
                        {
                            // Compared first so only this iteration's own server is cleared.
                            lock (sync)
                                if (active == server)
                                    active = null;
                        }
                    }
                }
            });
        }
        internal static void Send(string instanceName, HubAuthorizationCallback callback)
        {
            using (var client = new NamedPipeClientStream(".", PipeName(instanceName), PipeDirection.Out))
            {
                // Throws TimeoutException after 3000 ms when no server is listening; an address
                // over 200 ASCII bytes is discarded by the receiver.
                client.Connect(3000);
                var bytes = Encoding.ASCII.GetBytes(callback.Address);
                client.Write(bytes, 0, bytes.Length);
                client.Flush();
            }
        }
        public void Dispose()
        {
            // Cancel comes before disposing the active server, so the loop exits instead of
            // building a new server after the wait breaks.
            stop.Cancel();
            lock (sync)
                active?.Dispose();
            if (worker != null)
            {
                try { worker.Wait(3000); }
                catch (AggregateException) { }
            }
            stop.Dispose();
        }
    }
}
