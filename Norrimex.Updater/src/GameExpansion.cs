/*
 * Normalises an expansion name and gives its display label; null or empty means vanilla, and any
 * other unknown value is rejected with ArgumentException.
 */
namespace Norrimex.Updater {
  using System;

  public static class GameExpansion {
    public const string Vanilla = "vanilla";
    public const string Tbc = "tbc";

    public static string Require(string expansion) {
      if (string.IsNullOrEmpty(expansion)) return Vanilla;
      if (expansion == Vanilla || expansion == Tbc) return expansion;
      throw new ArgumentException("This game expansion is not supported.", "expansion");
    }

    public static string Label(string expansion) {
      return Require(expansion) == Tbc ? "The Burning Crusade 2.4.3" : "Vanilla 1.12.1";
    }
  }
}
