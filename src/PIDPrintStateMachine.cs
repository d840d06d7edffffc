/*
 * Tracks a print cycle that is expected to go Started, then Disconnected, then Connected, using a
 * dispatcher timer that returns it to Idle when the timeout elapses. OnDisconnected and
 * OnConnected each advance only from the state before them, so out-of-order events are ignored.
 * IsFinalState becomes true once the reconnect is seen.
 */
using System;
using System.Windows.Threading;

namespace ZalteNo
{
    internal class PIDPrintStateMachine
    {
        enum State
        {
            Idle,
            Started,
            Disconnected,
            Connected,
        };

        State _state = State.Idle;
        readonly DispatcherTimer _resetTimer = new DispatcherTimer();

        public PIDPrintStateMachine()
        {
            _resetTimer.Tick += new EventHandler(resetTimer_Tick);
        }

        void resetTimer_Tick(object sender, EventArgs e)
        {
            Stop();
        }

        public void Start(TimeSpan timeout)
        {
            _state = State.Started;
            // Stopping before setting the interval makes a repeated Start count down the whole new
            // timeout.
            _resetTimer.Stop();
            _resetTimer.Interval = timeout;
            _resetTimer.Start();
        }

        public void Stop()
        {
            _state = State.Idle;
            _resetTimer.Stop();
        }

        public void OnConnected()
        {
            if (_state != State.Disconnected)
            {
                return;
            }

            _state = State.Connected;
            //Note : we cannot stop _resetTimer here, because we may falls back to discnnected state
            //       _resetTimer will never cancelled even when we finished printing.
        }

        public void OnDisconnected()
        {
            if (_state != State.Started)
            {
                return;
            }

            _state = State.Disconnected;
        }

        public bool IsFinalState()
        {
            return _state == State.Connected;
        }
    }
}
