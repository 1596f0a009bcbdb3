using System;
using log4net;

namespace TextControl.TPEdit.Print
{
    /// <summary>
    /// Receives the state of a long run, with its percent done or -1.
    /// </summary>
    public interface IStatusAdapter
    {
        void printProgress(int percent, String state);
    }

    public interface ICancellation
    {
        bool IsCancellationPending();
    }

    /// <summary>
    /// Without a window the state is only logged.
    /// </summary>
    public class NoStatusAdapter : IStatusAdapter
    {
        private static readonly ILog LOGGER = LogManager.GetLogger(typeof(NoStatusAdapter));

        public void printProgress(int percent, String state)
        {
            LOGGER.DebugFormat("{0} ({1} %)", state, percent);
        }
    }

    /// <summary>
    /// A run that nobody can cancel.
    /// </summary>
    public class NoCancellation : ICancellation
    {
        public bool IsCancellationPending()
        {
            return false;
        }
    }
}
