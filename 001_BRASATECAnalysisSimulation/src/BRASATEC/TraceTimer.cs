using System;
using System.Diagnostics;

namespace BRASATEC
{
    /// <summary>
    /// Measures from construction to Finish or Dispose and writes the elapsed time to Trace once.
    /// </summary>
    public class TraceTimer : IDisposable
    {
        private readonly string _label;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public TraceTimer(string label)
        {
            _label = label;
        }

        /// <summary>
        /// Stops the timer and traces the elapsed time; later calls do nothing.
        /// </summary>
        public void Finish()
        {
            if (_watch.IsRunning)
            {
                _watch.Stop();
                Trace.WriteLine($"{_label}: {_watch.Elapsed}");
            }
        }

        public void Dispose()
        {
            Finish();
        }
    }
}
