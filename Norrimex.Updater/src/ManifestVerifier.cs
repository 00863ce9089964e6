/*
 * Checks that manifest bytes carry a valid RSA signature under a given public key, and reports a
 * reason string for each failure. DecodeSignature turns base64 signature text into bytes, and Utf8
 * turns manifest text into bytes. Both results then feed Verify, which rejects empty inputs, a
 * missing key, keys under 2048 bits, mismatched signatures and any thrown exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Norrimex.Updater {
    public static class ManifestVerifier {
        /// <summary>
        /// RSA public key in the XML form that FromXmlString reads. Verify takes its key from a
        /// parameter, so callers must pass this constant in.
        /// </summary>
        public const string PublicKeyXml =
            "<RSAKeyValue><Modulus>" +
            "oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==" +
            "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // true only when the signature verifies AND the signing key is big enough.
        // Everything that goes wrong collapses into one answer: untrusted.
        public static bool Verify(byte[] manifestBytes, byte[] signature, string publicKeyXml, out string reason) {
            // Empty inputs and a missing key are rejected before any RSA object is created. Every
            // false path sets reason, and only success leaves it null.
            if (manifestBytes == null || manifestBytes.Length == 0) { reason = "manifest is empty"; return false; }
            if (signature == null || signature.Length == 0) { reason = "manifest has no signature"; return false; }
            if (string.IsNullOrEmpty(publicKeyXml)) {
                reason = "this build has no signing key, so no manifest can be trusted";
                return false;
            }

            try {
                using (var rsa = new RSACryptoServiceProvider()) {
                    // Keeps the imported public key out of a persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);

                    // KeySize is read after the import, so a 1024-bit key fails here even if its
                    // signature would verify.
                    if (rsa.KeySize < 2048) {
                        reason = "signing key is smaller than 2048 bits";
                        return false;
                    }

                    // SHA-256 is fixed here on purpose, not taken from the key.
                    if (!rsa.VerifyData(manifestBytes, "SHA256", signature)) {
                        // Reached when the signature bytes are well formed but were made over
                        // different data or with a different key.
                        reason = "signature does not match the manifest";
                        return false;
                    }
                }
            } catch (Exception e) {
                // Malformed key XML and cryptographic errors land here, with the exception message
                // appended to the reason.
                reason = "signature check failed: " + e.Message;
                return false;
            }

            reason = null;
            return true;
        }

        // Null on purpose for anything that is not base64.
        public static byte[] DecodeSignature(string base64, out string reason) {
            reason = null;
            if (string.IsNullOrEmpty(base64)) { reason = "signature file is empty"; return null; }
            try {
                // Trim drops surrounding whitespace, such as a trailing newline in a signature
                // file, before decoding.
                return Convert.FromBase64String(base64.Trim());
            } catch (FormatException) {
                reason = "signature file is not base64";
                return null;
            }
        }

        public static byte[] Utf8(string text) {
            // A null text makes GetBytes throw, so a null string never reaches Verify's empty
            // check through here.
            return new UTF8Encoding(false).GetBytes(text);
        }
    }
}
