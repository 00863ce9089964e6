/*
 * Describes the client settings a user can adjust, each as a Knob with bounds and a fallback, and
 * reads or writes them through GameConfig.
 */
namespace Norrimex.Updater {
  using System;
  using System.Collections.Generic;
  using System.Globalization;

  public static class GamePreferences {
    public sealed class Knob {
      internal Knob(string key, string label, string note, int minimum, int maximum, int fallback) {
        Key = key; Label = label; Note = note; Minimum = minimum; Maximum = maximum; Fallback = fallback;
      }
      public string Key      { get; private set; }
      public string Label    { get; private set; }
      public string Note     { get; private set; }
      public int Minimum     { get; private set; }
      public int Maximum     { get; private set; }
      public int Fallback    { get; private set; }

      /// <summary>
      /// Example for view distance: 150 becomes 177 and 1200 becomes 1000.
      /// </summary>
      public int Clamp(int value) { return value < Minimum ? Minimum : value > Maximum ? Maximum : value; }
    }

    public static readonly Knob ViewDistance = new Knob(GameConfig.ViewDistance, "View distance",
      "How far into the world you can see. Higher costs frames.",
      177, 1000, 777);
    public static readonly Knob CameraDistance = new Knob(GameConfig.CameraDistance, "Camera distance",
      "How far the camera can pull back from your character.",
      15, 50, 30);

    /// <summary>
    /// Builds a new array on each call.
    /// </summary>
    public static IEnumerable<Knob> All { get { return new[] { ViewDistance, CameraDistance }; } }

    /// <summary>
    /// A missing or unparsable value, NaN or infinity gives the fallback; any other value is
    /// rounded and clamped, so a view distance of "1200.6" reads as 1000.
    /// </summary>
    public static int Current(string installRoot, Knob knob) {
      if (knob == null) throw new ArgumentNullException("knob");
      var text = GameConfig.Read(installRoot, knob.Key);
      if (string.IsNullOrEmpty(text)) return knob.Fallback;

      double value;
      if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return knob.Fallback;
      if (double.IsNaN(value) || double.IsInfinity(value)) return knob.Fallback;
      return knob.Clamp((int)Math.Round(value));
    }

    public static bool Set(string installRoot, Knob knob, int value, out string reason) {
      if (knob == null) throw new ArgumentNullException("knob");
      var settings = new Dictionary<string, string>();
      // The value is clamped before writing, so the file only receives values inside the knob's
      // range.
      settings[knob.Key] = knob.Clamp(value).ToString(CultureInfo.InvariantCulture);
      return GameConfig.Apply(installRoot, settings, out reason);
    }

    public static bool ApplyBeforeLaunch(string installRoot, out string reason) {
      var settings = new Dictionary<string, string>();
      // checkAddonVersion is written as 0 before each start that applies preferences; Apply's
      // refusals, such as a running game, come back as the reason.
      settings[GameConfig.LoadOutOfDateAddons] = "0";
      return GameConfig.Apply(installRoot, settings, out reason);
    }
  }
}
