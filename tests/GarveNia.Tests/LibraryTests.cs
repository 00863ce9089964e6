/*
 * Checks two pieces on their own. Manifest verification accepts the exact signed bytes and refuses
 * them once a single bit changes. The token store reads a speech token from a saved-variables file
 * and returns null for a token that is too short or a file that is missing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Norrimex.Speech;
using Norrimex.Updater;
using Xunit;

namespace GarveNia.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Both lists allow only the one HTTPS host that the manifest's file URL uses.
        /// </summary>
        private static readonly ReleaseOrigin.Set Origins = new ReleaseOrigin.Set(
            new[] { ReleaseOrigin.Https("release-host.example") }, new[] { ReleaseOrigin.Https("release-host.example") });

        [Fact]
        public void SignedManifestIsAcceptedAndOneChangedByteIsRefused()
        {
            string sha = new string('a', 64);
            // One repair file in a generation 3 manifest, with a hash of 64 a characters and a
            // size of 64.
            byte[] raw = Encoding.UTF8.GetBytes("{\"schema\":1,\"expansion\":\"vanilla\",\"generation\":3,\"files\":[" +
                "{\"path\":\"Data/patch-3.MPQ\",\"sha256\":\"" + sha + "\",\"size\":64,\"url\":\"https://release-host.example/files/patch-3.MPQ\",\"policy\":\"repair\"}]}");
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                byte[] signature = rsa.SignData(raw, "SHA256");
                string key = rsa.ToXmlString(false);

                ManifestFetchResult accepted = ManifestClient.VerifyBytes(raw, signature, Origins, key);
                Assert.True(accepted.Ok, string.Join("; ", accepted.Problems));
                Assert.Equal(3L, accepted.Manifest.Generation);
                // The reported hash is that of the raw bytes exactly as signed.
                Assert.Equal(Hashing.Sha256Bytes(raw), accepted.Sha256);

                // Flipping the lowest bit of the third-to-last byte leaves a signature that no
                // longer matches the bytes.
                raw[raw.Length - 3] ^= 1;
                ManifestFetchResult refused = ManifestClient.VerifyBytes(raw, signature, Origins, key);
                Assert.False(refused.Ok);
                Assert.Contains(refused.Problems, problem => problem.Contains("not correctly signed"));
            }
        }

        [Fact]
        public void TokenStoreReadsAccountTokenAndRefusesShortOne()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                string path = TokenStore.SavedVariablesPath(root, "PLAYER");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "NorrimexControlPanelDB = {\n  [\"speechToken\"] = \"abcdefghijklmnop\",\n}\n");
                // A 16-character token is read back.
                Assert.Equal("abcdefghijklmnop", TokenStore.Read(path));
                // The same entry with a 15-character token reads as null.
                File.WriteAllText(path, "[\"speechToken\"] = \"abcdefghijklmno\"");
                Assert.Null(TokenStore.Read(path));
                // A missing file also reads as null rather than throwing.
                Assert.Null(TokenStore.Read(Path.Combine(root, "missing.lua")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
