using System.Collections.Generic;

using Newtonsoft.Json;

namespace Norrimex.Updater
{
    /// <summary>One dated entry: a day of the patches the published links carry.</summary>
    public sealed class ChangelogNote
    {
        /// <summary>
        /// Internal, with private setters: a note is fixed once built, and only this assembly makes
        /// one.
        /// </summary>
        internal ChangelogNote(string date, string patch, string body)
        {
            Date = date; Patch = patch; Body = body;
        }

        public string Date { get; private set; }
        public string Patch { get; private set; }
        public string Body { get; private set; }
    }

    /// <summary>
    /// The built changelog, one entry per day it was produced, newest first.
    /// </summary>
    public sealed class ChangelogDocument
    {
        /// <summary>
        /// Unlike ChangelogNote, these have public setters, so Newtonsoft.Json can fill them from
        /// the file.
        /// </summary>
        public int Schema { get; set; }
        public string Generated { get; set; }
        public List<ChangelogItem> Entries { get; set; }
    }

    public sealed class ChangelogItem
    {
        public string Date { get; set; }
        public string Patch { get; set; }
        public string Body { get; set; }
    }
}
