using System.Threading;

namespace ReLauncher
{
    /// <summary>
    /// Counts pending work: the event is reset while the count is above zero and set when it
    /// returns to zero.
    /// </summary>
    class IncrementResetEvent
    {
        int _count;
        readonly ManualResetEvent _manualResetEvent = new ManualResetEvent(false);

        public IncrementResetEvent(bool initialState)
        {
            // Replaces the field initializer's handle, so the chosen initial state wins.
            _manualResetEvent = new ManualResetEvent(initialState);
        }

        /*
         * Increment count if called repeatedly, otherwise set to reset 
         */
        public void Increment()
        {
            lock (this)
            {
                // The count never stays negative, so an extra Set cannot leave a debt that later
                // Increments must pay off.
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

        /*
         * Decrement count when called, if decremented to zero set handle
         */
        public void Set()
        {
            lock (this)
            {
                // Clamped at zero, so unmatched calls still set the handle.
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

        public void WaitAll()
        {
            // Increment resets the event when work starts and Set signals it when the count returns
            // to zero, so the wait leaves it as it is and later or concurrent waiters are not blocked.
            _manualResetEvent.WaitOne();
        }

        public void WaitAll(int millisecondsTimeout)
        {
            // The caller cannot tell a timeout from a signal; as in WaitAll, the event is left as it is.
            _manualResetEvent.WaitOne(millisecondsTimeout);
        }
    }
}
