/*
 * Holds one planned action's record: a path, its expected SHA-256 and size, policy, kind, stage,
 * and whether the destination was absent.
 */
using System.IO;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    public sealed class IntentAction
    {
        public string Path { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string Policy { get; set; }
        public PlannedActionKind Kind { get; set; }
        public string Stage { get; set; }
        public bool DestinationWasAbsent { get; set; }
    }
}
