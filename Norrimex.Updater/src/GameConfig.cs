/*
 * Reads and edits the game's WTF\Config.wtf, a list of SET key "value" lines, while keeping every
 * other byte of the file as it was. Load reads the file with retries, and Split cuts it into Line
 * records that hold the raw text, the parsed key and value, and the exact line ending. Lookups
 * take the last matching line, ignoring key case; Merge edits or appends lines, and Write joins
 * Raw and End back together. Apply and RemoveIfMatches refuse while the game runs from the folder,
 * and MergeBytes applies the same merge to bytes in memory.
 */
namespace Norrimex.Updater {
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Text;

  public static class GameConfig {
    static readonly Encoding Bytes = Encoding.GetEncoding(28591);

    // Line-addressed, never reserialized. Latin-1 round-trips byte-exactly; UTF-8 would re-encode.
    sealed class Line {
      /// <summary>
      /// Raw is what Write emits, so any edit must update Raw along with Value or the change is
      /// lost.
      /// </summary>
      public string Raw;
      public string Key, Value;
      public bool IsSetting { get { return Key != null; } }
      /// <summary>
      /// The ending taken from the file: \n, \r\n, a lone \r, or empty for a final line that has
      /// none.
      /// </summary>
      public string End = "\n";
    }

    public const string RelativePath        = "WTF\\Config.wtf";
    public const string LoadOutOfDateAddons = "checkAddonVersion";
    public const string ViewDistance        = "farclip";
    public const string CameraDistance      = "cameraDistanceMax";

    public static string PathFor(string installRoot) {
      return string.IsNullOrEmpty(installRoot) ? null : Path.Combine(installRoot, RelativePath);
    }

    /// <summary>
    /// Returns null when the file is absent or unreadable and also when the key is missing; TryRead
    /// tells these cases apart.
    /// </summary>
    public static string Read(string installRoot, string key) {
      bool ignored;
      var lines = Load(PathFor(installRoot), out ignored);
      if (lines == null) return null;

      var line = Last(lines, key);
      return line == null ? null : line.Value;
    }

    /// <summary>
    /// Returns false only when the file could not be loaded; an absent file returns true with a
    /// null value and fileAbsent set.
    /// </summary>
    public static bool TryRead(string installRoot, string key, out string value, out bool fileAbsent) {
      value = null;
      var lines = Load(PathFor(installRoot), out fileAbsent);
      if (lines == null) return false;
      var line = Last(lines, key);
      value = line == null ? null : line.Value;
      return true;
    }

    /// <summary>
    /// Removes only the last line for the key, and only when its value equals expected exactly; an
    /// absent file, a different value or a running game leaves the file untouched.
    /// </summary>
    public static bool RemoveIfMatches(string installRoot, string key, string expected, out string reason) {
      reason = null;
      string path = PathFor(installRoot), ignored;
      if (string.IsNullOrEmpty(path) || GameProcess.IsRunningFrom(installRoot, out ignored)) {
        reason = "The client's settings cannot be restored while the game is running.";
        return false;
      }
      bool absent;
      var lines = Load(path, out absent);
      if (lines == null || absent) { reason = "The client's settings could not be read for restoration."; return false; }
      var line = Last(lines, key);
      if (line == null || !string.Equals(line.Value, expected, StringComparison.Ordinal)) {
        reason = "The client's saved accounts changed after preparation; they were not overwritten.";
        return false;
      }
      lines.Remove(line);
      try { Write(path, lines); return true; }
      catch (Exception) { reason = "The client's saved accounts could not be restored."; return false; }
    }

    public static bool Apply(string installRoot, IDictionary<string, string> settings, out string reason) {
      reason = null;
      // No settings means nothing to write, which counts as success even when no folder is given.
      if (settings == null || settings.Count == 0) return true;

      var path = PathFor(installRoot);
      if (string.IsNullOrEmpty(path)) { reason = "no game folder"; return false; }

      // A running client holds its settings in memory and writes the whole file back on quit, which would undo
      // this.
      string running;
      if (GameProcess.IsRunningFrom(installRoot, out running)) {
        reason = "World of Warcraft is running, so its settings file was left alone";
        return false;
      }

      bool absent;
      // An absent file loads as an empty list, so every setting is appended and the result is
      // written to that path.
      var lines = Load(path, out absent);
      if (lines == null) { reason = "the game's settings file could not be opened, so it was left alone"; return false; }

      // When nothing changed, the file is not rewritten at all.
      if (!Merge(lines, settings)) return true;

      try { Write(path, lines); return true; }
      catch (Exception exception) { reason = "the game's settings file could not be written: " + exception.Message; return false; }
    }

    // Existing values keep their slot, so the client's own ordering, duplicates, and other lines survive
    // untouched; an absent key is appended at the end, after the last line has been terminated.
    static bool Merge(List<Line> lines, IDictionary<string, string> settings) {
      bool changed = false;
      foreach (var setting in settings) {
        // Empty keys and null values are skipped; an empty string value is still written, as "".
        if (string.IsNullOrEmpty(setting.Key) || setting.Value == null) continue;

        var line = Last(lines, setting.Key);
        if (line == null) {
          var terminator = Terminator(lines);
          // Example: in a file whose lines end in \r\n and whose final line has no ending, \r\n is
          // added to that line first, so the new SET line does not run onto it.
          if (lines.Count > 0 && lines[lines.Count - 1].End.Length == 0) lines[lines.Count - 1].End = terminator;
          lines.Add(new Line { Key = setting.Key, Value = setting.Value, Raw = Format(setting.Key, setting.Value),
                               End = terminator });
          changed = true;
        } else if (!string.Equals(line.Value, setting.Value, StringComparison.Ordinal)) {
          line.Value = setting.Value;
          line.Raw = Format(line.Key, setting.Value);
          changed = true;
        }
      }
      return changed;
    }

    static string Terminator(List<Line> lines) {
      // Uses the first non-empty ending in the file so that appended lines follow its style; a
      // file with no endings gets \n.
      foreach (var line in lines) if (line.End.Length > 0) return line.End;
      return "\n";
    }

    static Line Last(List<Line> lines, string key) {
      for (int i = lines.Count - 1; i >= 0; i--) {
        if (lines[i].IsSetting && Same(lines[i].Key, key)) return lines[i];
      }
      return null;
    }

    static string Format(string key, string value) {
      return string.Format(CultureInfo.InvariantCulture, "SET {0} \"{1}\"", key, value);
    }

    static bool Same(string a, string b) {
      return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    // Sharing is allowed so that another writer does not block the read. An absent file yields no lines; any
    // other failure is retried a few times with a growing delay before giving up.
    static List<Line> Load(string path, out bool absent) {
      absent = false;
      if (string.IsNullOrEmpty(path)) return null;

      // Five attempts in all: failures on attempts 0 to 3 wait 20, 40, 80 and 160 ms, and a fifth
      // failure returns null.
      int delay = 20;
      for (int attempt = 0; ; attempt++) {
        try {
          byte[] data;
          using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
            using (var collected = new MemoryStream()) {
              var chunk = new byte[8192];
              int count;
              while ((count = stream.Read(chunk, 0, chunk.Length)) > 0) collected.Write(chunk, 0, count);
              data = collected.ToArray();
            }
          }
          return Split(Bytes.GetString(data));
        } catch (FileNotFoundException) {
          absent = true;
          return new List<Line>();
        } catch (DirectoryNotFoundException) {
          absent = true;
          return new List<Line>();
        } catch (Exception) {
          if (attempt >= 4) return null;
          System.Threading.Thread.Sleep(delay);
          delay *= 2;
        }
      }
    }

    /// <summary>
    /// Example: "a\r\nb" yields a with ending \r\n and b with an empty ending. Text that ends in \n
    /// adds no empty last line, and an empty file yields no lines.
    /// </summary>
    static List<Line> Split(string text) {
      var lines = new List<Line>();
      if (text == null) return lines;

      int start = 0, i = 0;
      while (i < text.Length) {
        if (text[i] != '\n' && text[i] != '\r') { i++; continue; }

        int end = i;
        // A \r counts as \r\n only when the next character is \n; a \r at the very end stands
        // alone.
        string terminator = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? "\r\n" : text[i].ToString();
        lines.Add(Make(text.Substring(start, end - start), terminator));
        i += terminator.Length;
        start = i;
      }
      if (start < text.Length) lines.Add(Make(text.Substring(start), ""));
      return lines;
    }

    static Line Make(string raw, string terminator) {
      string key, value;
      return TryParse(raw, out key, out value)
        ? new Line { Raw = raw, Key = key, Value = value, End = terminator }
        : new Line { Raw = raw, End = terminator };
    }

    /// <summary>
    /// Example: SET farclip "777" gives key farclip and value 777. The name ends at the first
    /// space, and the rest must start and end with a quote; any other line is kept as a line that
    /// is not a setting.
    /// </summary>
    static bool TryParse(string raw, out string key, out string value) {
      key = null; value = null;
      if (raw == null) return false;

      // Trimming first keeps an indented line recognised as a setting.
      var text = raw.Trim();
      if (!text.StartsWith("SET ", StringComparison.Ordinal)) return false;

      var rest = text.Substring(4).TrimStart();
      int separator = rest.IndexOf(' ');
      // A line with no space after the name has no value, so it is not a setting.
      if (separator <= 0) return false;

      var name = rest.Substring(0, separator);
      var quoted = rest.Substring(separator + 1).Trim();
      // A length of 2 allows an empty quoted value, "".
      if (quoted.Length < 2 || quoted[0] != '"' || quoted[quoted.Length - 1] != '"') return false;

      key = name;
      value = quoted.Substring(1, quoted.Length - 2);
      return true;
    }

    static void Write(string path, List<Line> lines) {
      var builder = new StringBuilder();
      foreach (var line in lines) builder.Append(line.Raw).Append(line.End);
      AtomicFile.Write(path, Bytes.GetBytes(builder.ToString()));
    }

    /// <summary>
    /// A null input is treated as empty, and the bytes are rebuilt whether or not the merge changed
    /// anything.
    /// </summary>
    internal static byte[] MergeBytes(byte[] original, IDictionary<string, string> settings) {
      var lines = Split(Bytes.GetString(original ?? new byte[0]));
      Merge(lines, settings);
      var builder = new StringBuilder();
      foreach (var line in lines) builder.Append(line.Raw).Append(line.End);
      return Bytes.GetBytes(builder.ToString());
    }
  }
}
