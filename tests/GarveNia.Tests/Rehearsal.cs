// Makes a development rehearsal on this machine, the way the desktop preview expects one: a test
// RSA key of its own, payload files under <root>/g<generation>/, a manifest signed with that key,
// release.json of kind rehearsal-only, desktop-preview.json and client-source.json in the settings
// folder, and the preview marker in a fake Vanilla client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norrimex.Updater;

namespace GarveNia.Tests
{
    /// <summary>
    /// Builds the whole rehearsal in the constructor, so a new instance is ready to check and
    /// update. It owns the RSA key that Dispose releases.
    /// </summary>
    internal sealed class Rehearsal : IDisposable
    {
        /// <summary>
        /// Payloads for this generation go under g12, and a successful update is expected to leave
        /// accepted-12.json. Manifest(Generation - 1) writes a separate g11 tree.
        /// </summary>
        internal const long Generation = 12;
        /// <summary>
        /// A fresh 2048-bit key is generated per instance. Its private half signs the manifest and
        /// its public XML is what Write pins by default.
        /// </summary>
        private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// Written to the client's marker and to desktop-preview.json, this value ties the two
        /// together. The "N" format gives 32 hex characters with no hyphens.
        /// </summary>
        private readonly string previewId = Guid.NewGuid().ToString("N");

        internal Rehearsal(string home, string settings = null)
        {
            Home = home;
            Settings = settings ?? Path.Combine(home, "settings");
            Root = Path.Combine(home, "rehearsal");
            // The client must exist before Write is called, because Manifest hashes its WoW.exe.
            Client = FakeClient.Create(Path.Combine(home, "clients"), "vanilla");
            Directory.CreateDirectory(Settings);
            Directory.CreateDirectory(Path.Combine(Client, ".norrimex"));
            File.WriteAllText(Path.Combine(Client, HubDesktopPreview.MarkerPath), previewId + "\n");
            File.WriteAllText(Path.Combine(Settings, HubLocalPreviewSource.FileName), "{\"mode\":\"signed-release\"}");
            PublicKey = key.ToXmlString(false);
            // Writing last means the preview file pins the manifest that was just signed with this
            // instance's key.
            Write(Manifest(), PublicKey);
        }

        internal string Home { get; }
        internal string Settings { get; }
        internal string Root { get; }
        internal string Client { get; }
        internal string PublicKey { get; }

        /// <summary>The payloads of the release: client path to bytes.</summary>
        internal static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>
        {
            { "Data/patch-3.MPQ", Archive("rehearsal patch") },
            { "Interface/AddOns/NorrimexControlPanel/NorrimexControlPanel.toc", Encoding.ASCII.GetBytes("## Interface: 11200\n## Title: Norrimex Control Panel\nMCP.lua\n") },
            { "Interface/AddOns/NorrimexControlPanel/MCP.lua", Encoding.ASCII.GetBytes("-- rehearsal control panel\n") }
        };

        /// <summary>The signed release document, as a JSON object the test may change before signing.</summary>
        internal JObject Manifest(long generation = Generation)
        {
            string generationUrl = "https://release-host.example/files/g" + generation + "/";
            // Hashing the client's own WoW.exe makes the manifest accept the executable already
            // there. Only the other files start out different.
            string exeSha256 = Hashing.Sha256File(Path.Combine(Client, "WoW.exe"));
            string patchSha256 = Hashing.Sha256Bytes(Files["Data/patch-3.MPQ"]);
            byte[] sharp = Archive("sharp visuals");
            var files = new JArray(new JObject
            {
                ["path"] = "WoW.exe", ["sha256"] = exeSha256, ["size"] = new FileInfo(Path.Combine(Client, "WoW.exe")).Length,
                ["url"] = generationUrl + "WoW.exe", ["policy"] = "repair"
            });
            // Manifest writes files to disk as a side effect: every call fills g<generation> with
            // the payloads the URLs point to.
            Payload(generation, "WoW.exe", File.ReadAllBytes(Path.Combine(Client, "WoW.exe")));
            foreach (KeyValuePair<string, byte[]> file in Files)
                files.Add(new JObject
                {
                    ["path"] = file.Key, ["sha256"] = Hashing.Sha256Bytes(file.Value), ["size"] = file.Value.Length,
                    ["url"] = generationUrl + file.Key, ["policy"] = "repair"
                });
            foreach (KeyValuePair<string, byte[]> file in Files) Payload(generation, file.Key, file.Value);
            // The graphics archive is written as a payload but listed only under the graphics
            // variant, not in files.
            Payload(generation, "Graphics/sharp.MPQ", sharp);
            // profileLogin and graphics both refer to the patch payload's hash, and profileLogin
            // also refers to the executable hash. A test that edits files therefore leaves these
            // bindings unchanged.
            return new JObject
            {
                ["schema"] = 1, ["expansion"] = "vanilla", ["generation"] = generation,
                ["files"] = files,
                ["profileLogin"] = new JObject
                {
                    ["recipe"] = ProfileLoginReview.Recipe, ["patchSha256"] = patchSha256, ["executableSha256"] = exeSha256,
                    ["glueSha256"] = ProfileLoginReview.GlueSha256, ["minimumLauncherVersion"] = GraphicsRelease.MinimumVersion
                },
                ["graphics"] = new JObject
                {
                    ["basePatchSha256"] = patchSha256, ["minimumLauncherVersion"] = GraphicsRelease.MinimumVersion,
                    ["variants"] = new JArray(new JObject
                    {
                        ["id"] = "sharp", ["label"] = "Sharp", ["description"] = "Rehearsal visuals.", ["author"] = "Tester",
                        ["sourceUrl"] = "https://example.org/sharp",
                        ["file"] = new JObject { ["sha256"] = Hashing.Sha256Bytes(sharp), ["size"] = sharp.Length, ["url"] = generationUrl + "Graphics/sharp.MPQ" }
                    })
                }
            };
        }

        /// <summary>Signs the manifest with signingKey's private half and pins it in the preview setting.</summary>
        internal void Write(JObject manifest, string previewKey, RSACryptoServiceProvider signingKey = null)
        {
            // These exact bytes, UTF-8 without a byte-order mark and with no formatting, are
            // signed, written and hashed. Any change afterwards, even one trailing space, no
            // longer matches the pinned manifestSha256.
            byte[] raw = new UTF8Encoding(false).GetBytes(manifest.ToString(Formatting.None));
            // RSACryptoServiceProvider.SignData with "SHA256" gives a PKCS#1 v1.5 signature, which
            // is stored as Base64 text. Passing a different signingKey lets a test sign with a key
            // other than the one it pins.
            byte[] signature = Encoding.ASCII.GetBytes(Convert.ToBase64String((signingKey ?? key).SignData(raw, "SHA256")));
            File.WriteAllBytes(Path.Combine(Root, "manifest.json"), raw);
            File.WriteAllBytes(Path.Combine(Root, "manifest.sig"), signature);
            File.WriteAllText(Path.Combine(Root, "release.json"),
                new JObject { ["kind"] = "rehearsal-only", ["rehearsalPublicKey"] = previewKey }.ToString());
            // The preview file pins the client folder, root, key and the hashes of both manifest
            // and signature. Because previewKey is separate from the signing key, a test can pin
            // the release key or a key that did not sign.
            File.WriteAllText(Path.Combine(Settings, HubDesktopPreview.FileName), new JObject
            {
                ["schema"] = 1, ["kind"] = "signed-desktop-preview", ["previewId"] = previewId,
                ["clientFolder"] = Client, ["root"] = Root,
                ["manifestSha256"] = Hashing.Sha256Bytes(raw), ["signatureSha256"] = Hashing.Sha256Bytes(signature),
                ["publicKey"] = previewKey
            }.ToString());
        }

        /// <summary>The registered desktop preview client, as the library keeps it.</summary>
        internal HubClient NewClient()
        {
            // Built anew on each call, so a test can change its State without affecting later
            // clients.
            return new HubClient { Id = "preview", Name = "Rehearsal", Folder = Client, Expansion = "vanilla", DesktopPreview = true };
        }

        /// <summary>The service the form builds from the settings folder in development.</summary>
        internal HubLaunchService Service()
        {
            HubLaunchService service = null;
            // Reload assigns the service through ref, and true turns on development. Each call
            // builds a fresh service from whatever the settings folder holds now, which is why
            // tests call Service again after rewriting it.
            HubClientSourceSettings.Reload(Settings, true, ref service, Path.Combine(Home, "cache"));
            return service;
        }

        private void Payload(long generation, string path, byte[] bytes)
        {
            // Manifest paths use forward slashes and are converted to the local separator under
            // g<generation>.
            string target = Path.Combine(Root, "g" + generation, path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, bytes);
        }

        // An MPQ v0 header (see FakeClient) followed by text that makes each archive distinct.
        private static byte[] Archive(string text)
        {
            var bytes = new List<byte>();
            // Eight 32-bit values give 32 bytes. With the 32 zero bytes that follow, every archive
            // has a 64-byte header before its text; "rehearsal patch" therefore makes 79 bytes.
            foreach (uint value in new uint[] { 0x1A51504Du, 32u, 64u, 3u << 16, 32u, 48u, 1u, 1u }) bytes.AddRange(BitConverter.GetBytes(value));
            bytes.AddRange(new byte[32]);
            bytes.AddRange(Encoding.ASCII.GetBytes(text));
            return bytes.ToArray();
        }

        public void Dispose()
        {
            key.Dispose();
        }
    }
}
