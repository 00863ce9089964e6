/*
 * Implements ISpeechEngine under the fixed name "python", with a State that reports Stopped
 * whatever calls are made.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Norrimex.Speech
{
    // The Python-helper implementation of ISpeechEngine. Stub: not implemented yet.
    public sealed class PythonHelperEngine : ISpeechEngine
    {
        private const string NotYet = "phase 3, implemented against the SR-159 addendum spec";

        public string Name
        {
            get { return "python"; }
        }

        public SpeechState State
        {
            // Reports Stopped on every read, since this class keeps no state field.
            get { return SpeechState.Stopped; }
        }

        public event EventHandler<SpeechStateChangedEventArgs> StateChanged;

        public Task<SpeechStartResult> StartAsync(CancellationToken cancel)
        {
            throw new NotImplementedException(NotYet);
        }

        public Task StopAsync(TimeSpan timeout)
        {
            throw new NotImplementedException(NotYet);
        }

        public void Speak(SpeechLine line)
        {
            throw new NotImplementedException(NotYet);
        }

        public void Silence()
        {
            throw new NotImplementedException(NotYet);
        }

        /// <summary>
        /// Holds no resources, so disposing releases nothing and can be repeated any number of
        /// times.
        /// </summary>
        public void Dispose()
        {
        }

        private void OnStateChanged(SpeechState previous, SpeechState current, string reason)
        {
            var handler = StateChanged;
            if (handler != null)
                handler(this, new SpeechStateChangedEventArgs(previous, current, reason));
        }
    }
}
