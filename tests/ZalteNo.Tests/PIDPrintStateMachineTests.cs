/*
 * Tests that PIDPrintStateMachine reaches its final state only when, after Start, OnDisconnected
 * is followed by OnConnected before Stop or the timeout. Each test drives a fresh machine by
 * calling the connection events directly. The timeout case needs a WPF dispatcher loop so that the
 * machine's timer can fire.
 */
using System;
using System.Windows.Threading;
using Xunit;

namespace ZalteNo.Tests
{
    public class PIDPrintStateMachineTests
    {
        /// <summary>
        /// This is long enough that the timer never fires during the quick tests; the timeout test
        /// passes its own short span.
        /// </summary>
        static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(8);

        [Fact]
        public void PrinterRebootAfterStartReachesFinalState()
        {
            var machine = new PIDPrintStateMachine();
            machine.Start(s_timeout);
            machine.OnDisconnected();
            Assert.False(machine.IsFinalState());
            machine.OnConnected();
            Assert.True(machine.IsFinalState());
        }

        [Fact]
        public void EventsOutOfOrderStayShortOfFinalState()
        {
            var connectOnly = new PIDPrintStateMachine();
            connectOnly.Start(s_timeout);
            // Connecting first is the wrong order, so the later disconnect leaves the machine
            // short of the final state.
            connectOnly.OnConnected();
            connectOnly.OnDisconnected();
            Assert.False(connectOnly.IsFinalState());

            // Without Start, the same events in the right order count for nothing.
            var notStarted = new PIDPrintStateMachine();
            notStarted.OnDisconnected();
            notStarted.OnConnected();
            Assert.False(notStarted.IsFinalState());
        }

        [Fact]
        public void StopDropsTheSession()
        {
            var machine = new PIDPrintStateMachine();
            machine.Start(s_timeout);
            machine.OnDisconnected();
            machine.Stop();
            machine.OnConnected();
            Assert.False(machine.IsFinalState());
        }

        [Fact]
        public void TimeoutDropsTheSession()
        {
            var machine = new PIDPrintStateMachine();
            // 50 ms ends well inside the 500 ms for which the test runs the dispatcher.
            machine.Start(TimeSpan.FromMilliseconds(50));
            machine.OnDisconnected();

            // Runs the dispatcher long enough for the machine's timer to tick.
            var frame = new DispatcherFrame();
            var wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            wait.Tick += (sender, e) => { wait.Stop(); frame.Continue = false; };
            wait.Start();
            // PushFrame blocks while running dispatcher work until the 500 ms timer sets
            // frame.Continue to false.
            Dispatcher.PushFrame(frame);

            machine.OnConnected();
            Assert.False(machine.IsFinalState());
        }
    }
}
