using System.Threading;

namespace VirtFsService.Notification
{
    /// <summary>
    /// Counts outstanding work: the event is reset when the count leaves zero and set when it
    /// returns to zero, with the count kept from going negative.
    /// </summary>
    internal class IncrementResetEvent
    {
        private int _count;

        private readonly ManualResetEvent _manualResetEvent = new ManualResetEvent(false);

        public IncrementResetEvent(bool initialState)
        {
            _manualResetEvent = new ManualResetEvent(initialState);
        }

        public void Increment()
        {
            lock (this)
            {
                if (_count < 0)
                {
                    _count = 0;
                }

                if (_count == 0)
                {
                    _manualResetEvent.Reset();
                }

                _count++;
            }
        }

        public void Set()
        {
            lock (this)
            {
                // A Set with no matching Increment leaves the count at zero and signals the event.
                _count--;

                if (_count < 0)
                {
                    _count = 0;
                }

                if (_count == 0)
                {
                    _manualResetEvent.Set();
                }
            }
        }

        /// <summary>
        /// Blocks until the count reaches zero. Increment resets the event when work starts and Set
        /// signals it at zero, so the wait leaves it as it is and later or concurrent waiters are
        /// not blocked.
        /// </summary>
        public void WaitAll()
        {
            _manualResetEvent.WaitOne();
        }

        public void WaitAll(int millisecondsTimeout)
        {
            // The timeout result is ignored, so a caller cannot tell a timeout from completion.
            _manualResetEvent.WaitOne(millisecondsTimeout);
        }
    }
}
