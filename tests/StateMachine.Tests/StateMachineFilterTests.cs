/*
 * Drives a state machine filter by hand through its input port set and checks the alarms on its
 * output. Three wrong PINs give a Warning, a fourth raises it to Critical under the same id, and a
 * correct PIN closes it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Ccr.Core;
using Xunit;

namespace WorkCardDemo.Tests
{
    public class StateMachineFilterTests
    {
        [Fact]
        public void WrongPinsRaiseWarningThenCriticalAndACorrectPinClosesTheAlarm()
        {
            using (var dispatcher = new Dispatcher(0, "CCR Threads"))
            {
                var dispatcherQueue = new DispatcherQueue("Pipeline DispatcherQueue", dispatcher);
                var inputPortSet = new PortSet<CorrectPinMessage, WrongPinMessage>();
                var outputPortSet = new PortSet<OpenAlarm, CloseAlarm>();
                new StateMachineFilter().Initialize(dispatcherQueue, inputPortSet, outputPortSet);
                var alarms = new BlockingCollection<object>();
                // Both alarm types go into one collection in arrival order, and the ports keep any
                // alarms posted before these receivers attach.
                Arbiter.Activate(dispatcherQueue,
                    Arbiter.Receive(true, outputPortSet.P0, alarms.Add),
                    Arbiter.Receive(true, outputPortSet.P1, alarms.Add));

                var stopwatch = Stopwatch.StartNew();
                for (int i = 0; i < 3; ++i)
                {
                    inputPortSet.P1.Post(new WrongPinMessage("Anna", "entrance door"));
                }
                var warning = Assert.IsType<OpenAlarm>(NextAlarm(alarms));
                // The stopwatch started before the posts, so this requires the warning to come
                // more than 4.9 seconds after the first wrong PIN.
                Assert.True(stopwatch.Elapsed > TimeSpan.FromSeconds(4.9));
                Assert.Equal(AlarmSeverity.Warning, warning.Severity);

                inputPortSet.P1.Post(new WrongPinMessage("Anna", "entrance door"));
                var critical = Assert.IsType<OpenAlarm>(NextAlarm(alarms));
                Assert.Equal(AlarmSeverity.Critical, critical.Severity);
                Assert.Equal(warning.Id, critical.Id);

                inputPortSet.P0.Post(new CorrectPinMessage("Anna"));
                var close = Assert.IsType<CloseAlarm>(NextAlarm(alarms));
                Assert.Equal(String.Format("Alarm {0} closed.", warning.Id), close.ToString());
            }
        }

        private static object NextAlarm(BlockingCollection<object> alarms)
        {
            object alarm;
            // Waits up to ten seconds, so a missing alarm fails the test with a message instead of
            // hanging it.
            Assert.True(alarms.TryTake(out alarm, TimeSpan.FromSeconds(10)), "no alarm came");
            return alarm;
        }
    }
}
