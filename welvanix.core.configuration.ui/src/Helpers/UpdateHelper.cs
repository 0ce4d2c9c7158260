/*
 * Debounces calls to one callback using a WPF DispatcherTimer. Each DeferUpdate throws away the
 * pending timer, so only the last argument fires; InstantUpdate runs the callback now and throws
 * the pending call away; CancelUpdate only throws it away.
 */
using System;
using System.Windows.Threading;

namespace welvanix.core.configuration.ui.Helpers
{
    public sealed class UpdateHelper<T> 
        where T : class
    {
        private readonly TimeSpan timeout;

        private readonly Action<T> updateFunc;

        private DispatcherTimer timer;

        public UpdateHelper(Action<T> updateFunc, TimeSpan timeout)
        {
            this.updateFunc = updateFunc;
            this.timeout = timeout;
        }

        public UpdateHelper(Action<T> updateFunc, int timeout = 500)
            : this(updateFunc, TimeSpan.FromMilliseconds(timeout))
        {
        }

        public void DeferUpdate(T argument = null)
        {
            stopTimer();

            // With a 500 ms timeout, deferrals at 0 and 300 ms give one call at about 800 ms.
            timer = new DispatcherTimer
            {
                Interval = timeout
            };
            timer.Tick += (sender, args) =>
            {
                // DispatcherTimer repeats, so stopping it here makes each deferral fire only once.
                stopTimer();
                updateFunc.Invoke(argument);
            };
            timer?.Start();
        }

        public void InstantUpdate(T argument = null)
        {
            stopTimer();

            updateFunc.Invoke(argument);
        }

        public void CancelUpdate()
        {
            stopTimer();
        }

        private void stopTimer()
        {
            if (timer == null)
                return;

            timer.Stop();
            timer = null;
        }
    }
}
