/*
 * Holds the hub's user preferences with their defaults, and Validate puts any value outside its
 * allowed set or range back to a default, so it is meant to run on every loaded copy before use.
 */
using System;

namespace GarveNia
{
	public sealed class HubPreferences
	{
		public string WindowSize { get; set; } = "standard";        // compact | standard | large
		public bool RememberBounds { get; set; } = true;
		public bool ReduceMotion { get; set; }
		public string StartPage { get; set; } = "play";         // play | clients | notes
		public string AfterLaunch { get; set; } = "keep";       // keep | minimize
		public bool RestoreAfterExit { get; set; } = true;
		public int LaunchSpacing { get; set; } = 1;        // 0, 1, or 3
		public bool CheckOnOpen { get; set; } = true;
		public bool CheckWhileOpen { get; set; } = true;
		public bool SendCrashReports { get; set; } = true;
		public bool CloseToTray { get; set; } = true;
		public bool StartWithWindows { get; set; }
		public bool StartMinimized { get; set; }
		public string LastReadNotes { get; set; } = "";
		// Validate() always clears this value.
		public bool GlobalSignIn { get; set; }
		public int? WindowX { get; set; }
		public int? WindowY { get; set; }

		/// <summary>
		/// Each check resets only the field that fails, so a loaded copy with one bad value keeps
		/// its other settings.
		/// </summary>
		public void Validate()
		{
			if (!OneOf(WindowSize, "compact", "standard", "large")) WindowSize = "standard";
			if (!OneOf(StartPage, "play", "clients", "notes")) StartPage = "play";
			if (!OneOf(AfterLaunch, "keep", "minimize")) AfterLaunch = "keep";
			// Only 0, 1 and 3 are accepted, so a stored 2 becomes 1.
			if (LaunchSpacing != 0 && LaunchSpacing != 1 && LaunchSpacing != 3) LaunchSpacing = 1;
			if (LastReadNotes == null || LastReadNotes.Length > 512) LastReadNotes = "";
			// A null WindowX compares false both ways under lifted comparison and stays null,
			// while 200000 is outside the range and becomes null.
			if (WindowX < -100000 || WindowX > 100000) WindowX = null;
			if (WindowY < -100000 || WindowY > 100000) WindowY = null;
			GlobalSignIn = false;
		}
		/// <summary>
		/// Array.IndexOf uses default string equality, which is case-sensitive, so "Large" or null
		/// is not found and the caller resets it to the default.
		/// </summary>
		private static bool OneOf(string value, params string[] values) { return Array.IndexOf(values, value) >= 0; }
	}
}
