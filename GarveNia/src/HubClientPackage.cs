/*
 * Validates the signed information describing a downloadable client package, and the file paths
 * such a package may contain. Read bounds the input, checks the signature over the raw bytes, then
 * parses strict JSON and checks kind, version, format, expansion, locale, hash and sizes. TbcPaths
 * fixes the exact file set for "tbc", and IsPayloadPath allows only those paths, or for vanilla a
 * few root files and Data MPQ archives. HubClientWorkFolder recognises temporary folder names made
 * of a prefix plus a 32-digit GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace GarveNia {
// Signed whole-package information and its integrity limits.
internal sealed class HubClientPackage {
    /// <summary>
    /// 20 GiB for the archive and 40 GiB once installed.
    /// </summary>
    internal const long MaximumArchiveBytes=20L*1024L*1024L*1024L;
    internal const long MaximumInstalledBytes=40L*1024L*1024L*1024L;
    internal string Expansion { get; private set; }
    internal string Locale { get; private set; }
    internal string Sha256 { get; private set; }
    internal long Size { get; private set; }
    internal long InstalledSize { get; private set; }
    internal int FileCount { get; private set; }
    internal static HubClientPackage Read(byte[] bytes,string signature,
        string publicKey="<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
        string expansion="vanilla") {
        // Oversized or missing input is rejected before any signature work.
        if(bytes==null || bytes.Length==0 || bytes.Length>16384 ||
           signature==null || signature.Length>1024)
            throw new InvalidDataException("The client package information is invalid.");
        string error;
        byte[] encoded=ManifestVerifier.DecodeSignature(signature, out error);
        // The signature is checked before the bytes are parsed, so unsigned content never reaches
        // the JSON parser.
        if(encoded==null || !ManifestVerifier.Verify(bytes,encoded,publicKey,out error))
            throw new InvalidDataException("The client package signature could not be verified.");
        try {
            var settings=new JsonLoadSettings { DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error };
            // The UTF-8 decoder throws on invalid bytes; that exception derives from
            // ArgumentException, so the catch below rewraps it.
            var json=JObject.Parse(new UTF8Encoding(false,true).GetString(bytes), settings);
            expansion=GameExpansion.Require(expansion);
            bool tbc=expansion=="tbc";
            string locale=(string)json["locale"];
            // For vanilla the "expansion" field may be absent, but if present it must match. For
            // "tbc" it must be "tbc" and the locale must be valid.
            if((int?)json["schema"]!=1 || (string)json["kind"]!=(tbc?"norrimex-tbc-client":"norrimex-vanilla-client") ||
               (string)json["version"]!=(tbc?"2.4.3":"1.12.1") ||
               (string)json["format"]!="zip" ||
               ((object)json["expansion"]!=null && (string)json["expansion"]!=expansion) ||
               (tbc && ((string)json["expansion"]!="tbc" || !ValidLocale(locale))))
                throw new InvalidDataException("This launcher cannot install that client package.");
            var package=new HubClientPackage {
                Expansion=expansion,
                Locale=locale,
                Sha256=(string)json["sha256"],
                Size=(long)json["size"],
                InstalledSize=(long)json["installed_size"],
                FileCount=(int)json["file_count"] };
            // The casts above accept non-integer tokens such as 1.5 or "5", so the token-type test
            // rejects them. The hash must also be lowercase.
            if(!Hashing.IsWellFormedSha256(package.Sha256) || package.Sha256!=package.Sha256.ToLowerInvariant() ||
               package.Size<=0 || package.Size>MaximumArchiveBytes ||
               package.InstalledSize<=0 || package.InstalledSize>MaximumInstalledBytes ||
               package.FileCount<7 || package.FileCount>250000 ||
               new[] { "size","installed_size","file_count","schema" }.Any(key => json[key]==null || json[key].Type!=JTokenType.Integer))
                throw new InvalidDataException("The client package sizes are invalid.");
            // The TBC file count must equal the 17 paths from TbcPaths: 10 fixed files plus 7
            // per-locale archives.
            if(tbc && package.FileCount!=TbcPaths(locale).Count)
                throw new InvalidDataException("The TBC client package is incomplete.");
            return package;
        } catch(Exception parseError) when(parseError is JsonException || parseError is ArgumentException ||
            parseError is InvalidCastException || parseError is OverflowException || parseError is FormatException)
        {
            // Every parse or conversion failure leaves as the same InvalidDataException type.
            throw new InvalidDataException("The signed client package information is invalid.", parseError);
        }
    }
    internal static bool ValidLocale(string locale) {
        return new[]{"enUS","enGB","deDE","frFR","esES","koKR","zhCN","zhTW","ruRU"}.Contains(locale);
    }
    internal static HashSet<string> TbcPaths(string locale) {
        if(!ValidLocale(locale)) throw new InvalidDataException("Unsupported TBC locale.");
        var paths=new HashSet<string>(new[]{"WoW.exe","DivxDecoder.dll","ijl15.dll","Scan.dll","unicows.dll","WowError.exe","Data/common.MPQ","Data/expansion.MPQ","Data/patch.MPQ","Data/patch-2.MPQ"}, StringComparer.OrdinalIgnoreCase);
        foreach(string part in new[]{"base","locale","speech","expansion-locale","expansion-speech","patch","patch-2"})
            paths.Add("Data/" + locale + "/" + (part=="patch-2" ? "patch-" + locale + "-2" : part + "-" + locale) + ".MPQ");
        return paths;
    }
    internal static bool IsPayloadPath(string path,string expansion="vanilla",string locale=null) {
        // Rejected for every expansion: empty or over 180 characters, a backslash, a leading
        // slash, a colon or a control character.
        if(string.IsNullOrEmpty(path) || path.Length>180 || path.Contains("\\") ||
           path.StartsWith("/", StringComparison.Ordinal) || path.Any(c => c < 32 || c==':' || c==0))
            return false;
        if(expansion=="tbc")
            return ValidLocale(locale) && TbcPaths(locale).Contains(path);
        if(expansion!="vanilla") return false;
        string[] parts=path.Split('/');
        // Empty, ".", ".." or trailing-dot and trailing-space segments would allow traversal or
        // Windows name aliasing.
        if(parts.Any(part => part.Length==0 || part=="." || part==".." ||
           part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) ||
           part.IndexOfAny(Path.GetInvalidFileNameChars())>=0)) return false;
        if(parts.Length==1)
            return new[]{"WoW.exe","dbghelp.dll","DivxDecoder.dll","fmod.dll","ijl15.dll","Scan.dll","unicows.dll","WowError.exe"}
                .Contains(path, StringComparer.OrdinalIgnoreCase);
        // For example, "data/patch-2.mpq" is accepted, while "Data/patch-3.MPQ", "Data/backup.MPQ"
        // and deeper paths are rejected.
        return parts.Length==2 && string.Equals(parts[0],"Data", StringComparison.OrdinalIgnoreCase) &&
               parts[1].EndsWith(".MPQ", StringComparison.OrdinalIgnoreCase) &&
               !parts[1].StartsWith("patch-3", StringComparison.OrdinalIgnoreCase) &&
               !parts[1].StartsWith("backup", StringComparison.OrdinalIgnoreCase);
    }
}
// Temporary-folder names used while copying or downloading a client.
internal static class HubClientWorkFolder {
    internal const string CopyPrefix=".norrimex-copy-";
    internal const string DownloadPrefix=".norrimex-client-";
    internal static bool IsName(string name) { return Matches(name,CopyPrefix) || Matches(name,DownloadPrefix); }
    /// <summary>
    /// The name must be exactly the prefix (any case) followed by a GUID as 32 hex digits without
    /// dashes.
    /// </summary>
    private static bool Matches(string name,string prefix) {
        Guid ignored;
        return name!=null && name.Length==prefix.Length+32 &&
               name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
               Guid.TryParseExact(name.Substring(prefix.Length),"N",out ignored);
    }
}
}
