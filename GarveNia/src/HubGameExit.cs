using System.Globalization;
using Newtonsoft.Json;

namespace GarveNia
{
    /// <summary>
    /// How a launched game ended: kept on its launch record in the operation history and sent as
    /// "game_exit" on an early-exit report.
    /// </summary>
    internal sealed class HubGameExit
    {
        /// <summary>
        /// A game that ends within its first minute never reached play, so the exit is early.
        /// </summary>
        internal const long EarlyMilliseconds = 60000;

        public HubGameExit()
        {
        }

        internal HubGameExit(long elapsedMs, int exitCode)
        {
            ElapsedMs = elapsedMs;
            Early = elapsedMs < EarlyMilliseconds;
            // Unsigned, so a crash status such as -1073741819 reads 0xC0000005 as Windows shows it.
            HexCode = "0x" + unchecked((uint)exitCode).ToString("X8", CultureInfo.InvariantCulture);
        }

        [JsonProperty("early")] public bool Early { get; set; }
        [JsonProperty("elapsed_ms")] public long ElapsedMs { get; set; }
        [JsonProperty("exit_code")] public string HexCode { get; set; }
    }
}
