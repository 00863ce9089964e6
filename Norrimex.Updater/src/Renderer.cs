/*
 * Holds data shapes for the renderer. RendererStatus carries its installed state, the actions that
 * may be offered, its version and a message. RendererIntent records an action with its payload
 * hash, size, version and trust record.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    public sealed class RendererStatus
    {
        public bool Installed { get; set; }
        public bool CanInstall { get; set; }
        public bool CanRemove { get; set; }
        public bool CanUpdate { get; set; }
        public bool RecoveryPending { get; set; }
        public string Version { get; set; }
        public string Message { get; set; }
        public bool CustomConfiguration { get; set; }
    }

    internal sealed class RendererIntent
    {
        public int Schema { get; set; }
        public string Action { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string Version { get; set; }
        public RendererTrustRecord Trust { get; set; }
        /// <summary>
        /// Each intent can hold the intent it followed, which forms a chain that ends at a null
        /// Previous.
        /// </summary>
        public RendererIntent Previous { get; set; }
    }
}
