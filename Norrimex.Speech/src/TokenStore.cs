/*
 * Finds a per-account saved-variables Lua file under an install root and extracts a speech token
 * from it by regular expression, without parsing the Lua. SavedVariablesPath builds the path that
 * Read then takes. Read returns null instead of throwing when the file cannot be used.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Norrimex.Speech
{
    public static class TokenStore
    {
        /// <summary>
        /// Matches ["speechToken"] = "value" with optional whitespace around the equals sign; the
        /// value must be 16 to 256 letters, digits, underscores, dots, colons or hyphens, so a
        /// shorter, longer or otherwise spelled value gives no match.
        /// </summary>
        private static readonly Regex TokenLine = new Regex(
            @"\[""speechToken""\]\s*=\s*""([A-Za-z0-9_.:-]{16,256})""",
            RegexOptions.CultureInvariant);

        public static string SavedVariablesPath(string installRoot, string accountName)
        {
            if (string.IsNullOrEmpty(installRoot))
                throw new ArgumentNullException("installRoot");
            if (string.IsNullOrEmpty(accountName))
                throw new ArgumentNullException("accountName");
            // Rejecting invalid file-name characters such as '/', together with the "." and ".."
            // check, keeps accountName a single folder level under Account.
            if (accountName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("account name is not a legal folder name", "accountName");
            if (accountName == "." || accountName == "..")
                throw new ArgumentException("account name is not a legal folder name", "accountName");

            // For example, root C:\Game and account ABC give
            // C:\Game\WTF\Account\ABC\SavedVariables\NorrimexControlPanel.lua on Windows.
            return Path.Combine(installRoot, "WTF", "Account", accountName, "SavedVariables",
                                "NorrimexControlPanel.lua");
        }

        // Returns the token, or null when the file is absent, unreadable, or holds no
        // 'speechToken' line. Never throws for missing or unreadable files.
        public static string Read(string savedVariablesPath)
        {
            if (string.IsNullOrEmpty(savedVariablesPath) || !File.Exists(savedVariablesPath))
                return null;

            string text;
            // The catches also cover a file removed or locked after the File.Exists check, since
            // FileNotFoundException is an IOException.
            try
            {
                text = File.ReadAllText(savedVariablesPath);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }

            // Only the first match counts; if the key appears more than once, later values are
            // ignored.
            Match match = TokenLine.Match(text);
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
