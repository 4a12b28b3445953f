/*
 * Checks that connecting with a null source or a null target throws NullReferenceException, while
 * a null parallel source leaves the first source unchanged.
 */
using System;
using Microsoft.Ccr.Core;
using Xunit;

namespace WorkCardDemo.Tests
{
    public class EventExtensionTests
    {
        [Fact]
        public void ConnectingToANullPartThrowsAndANullParallelSourceLeavesTheFirst()
        {
            var source = new WorkerMockSource("Anna", 100, 1);
            IMessageSource<PortSet<CorrectPinMessage, WrongPinMessage>> noSource = null;
            IMessageSource<PortSet<OpenAlarm, CloseAlarm>> noAlarmSource = null;

            Assert.Throws<NullReferenceException>(() => noSource.ConnectTo(new StateMachineFilter()));
            Assert.Throws<NullReferenceException>(() => source.ConnectTo((StateMachineFilter)null));
            Assert.Throws<NullReferenceException>(() => noAlarmSource.ConnectTo(new AlarmSink()));
            // The sink case is checked on a chain built from a real source and filter, not on a
            // null source.
            Assert.Throws<NullReferenceException>(() => source.ConnectTo(new StateMachineFilter()).ConnectTo((AlarmSink)null));
            Assert.Same(source, source.ConnectInParallel(null));
        }
    }
}
