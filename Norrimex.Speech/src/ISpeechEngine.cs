/*
 * Defines the contract each speech host implements: a named engine exposes its lifecycle State and
 * raises StateChanged with the previous state, the new state and a reason. It starts
 * asynchronously under a cancellation token, reports success or failure through SpeechStartResult,
 * stops within a timeout, and takes SpeechLine utterances to speak or silence.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norrimex.Speech
{
    // The states.
    public enum SpeechState
    {
        /// <summary>
        /// Members carry explicit numbers, so values stored or compared as integers keep their
        /// meaning if the members are reordered.
        /// </summary>
        Stopped = 0,
        Starting = 1,
        Ready = 2,
        RestartWait = 3,
        Faulted = 4,
        Stopping = 5,
        Disposed = 6
    }

    // One utterance.
    public sealed class SpeechLine
    {
        public string Speaker { get; set; }
        public string Voice { get; set; }
        public string Text { get; set; }
    }

    // Startup result.
    public sealed class SpeechStartResult
    {
        /// <summary>
        /// Started and Reason are set only by this constructor, so callers see a fixed result.
        /// </summary>
        public SpeechStartResult(bool started, string reason)
        {
            Started = started;
            Reason = reason;
        }
        public bool Started { get; private set; }
        public string Reason { get; private set; }
    }

    public sealed class SpeechStateChangedEventArgs : EventArgs
    {
        public SpeechStateChangedEventArgs(SpeechState previous, SpeechState current, string reason)
        {
            Previous = previous;
            Current = current;
            Reason = reason;
        }
        public SpeechState Previous { get; private set; }
        public SpeechState Current { get; private set; }
        public string Reason { get; private set; }
    }

    // One interface, one implementation each host.
    public interface ISpeechEngine : IDisposable
    {
        string Name { get; }               // example: "python"
        SpeechState State { get; }
        event EventHandler<SpeechStateChangedEventArgs> StateChanged;
        Task<SpeechStartResult> StartAsync(CancellationToken cancel);
        Task StopAsync(TimeSpan timeout);
        void Speak(SpeechLine line);
        void Silence();
    }
}
