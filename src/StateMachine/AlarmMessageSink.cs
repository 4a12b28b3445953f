/*
 * Defines the alarm messages and a sink that prints them to the console in colour. OpenAlarm takes
 * its id from a counter shared by all instances unless an id is passed in, which lets a later
 * message reuse an earlier id. AlarmSink keeps the port set it is given and registers persistent
 * receivers for both ports inside one exclusive group, so opening and closing output never run at
 * the same time.
 */
using System;
using System.Threading;
using Microsoft.Ccr.Core;

namespace WorkCardDemo
{
    /// <summary>
    /// Represents an alarm that should be closed.
    /// </summary>
    internal class CloseAlarm
    {
        private readonly int _uniqueId;

        /// <summary>
        /// Initializes a new instance of the <see cref="CloseAlarm"/> class.
        /// </summary>
        /// <param name="uniqueId">The unique id of the alarm.</param>
        public CloseAlarm(int uniqueId)
        {
            _uniqueId = uniqueId;
        }

        public override string ToString()
        {
            return String.Format("Alarm {0} closed.", _uniqueId);
        }
    }

    public class OpenAlarm
    {
        /// <summary>
        /// Shared by every instance; Interlocked.Increment returns the incremented value, so the
        /// first generated id is 1 and concurrent constructors get distinct ids.
        /// </summary>
        private static int _nextAlarmId;
        private readonly string _worker;

        public int Id { get; private set; }

        public AlarmSeverity Severity { get; private set; }

        public OpenAlarm(string worker, AlarmSeverity severity)
            : this(worker, severity, Interlocked.Increment(ref _nextAlarmId))
        {

        }

        /// <summary>
        /// Uses the given id and leaves the shared counter untouched, so several messages may carry
        /// the same id.
        /// </summary>
        public OpenAlarm(string worker, AlarmSeverity severity, int id)
        {
            Id = id;
            _worker = worker;
            Severity = severity;
        }

        public override string ToString()
        {
            return String.Format("{0} {1} : {2} entered wrong PIN number", Severity, Id, _worker);
        }
    }

    internal class AlarmSink : IMessageSink<PortSet<OpenAlarm, CloseAlarm>>
    {
        public PortSet<OpenAlarm, CloseAlarm> InputPortSet { get; private set; }

        public void Initialize(DispatcherQueue dispatcherQueue, PortSet<OpenAlarm, CloseAlarm> inputPortSet)
        {
            InputPortSet = inputPortSet;
            // Both receivers are in the exclusive group, so a colour change and its WriteLine
            // never interleave with another handler's; the teardown and concurrent groups are
            // empty.
            Arbiter.Activate(dispatcherQueue,
                             Arbiter.Interleave(
                             new TeardownReceiverGroup(),
                             new ExclusiveReceiverGroup(
                                 Arbiter.Receive(true, InputPortSet.P0, OpenAlarm),
                                 Arbiter.Receive(true, InputPortSet.P1, CloseAlarm)), new ConcurrentReceiverGroup()));
        }

        private void OpenAlarm(OpenAlarm alarm)
        {
            // Warning prints yellow; Critical, the only other severity, prints red.
            if (alarm.Severity == AlarmSeverity.Warning)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
            }
            Console.WriteLine(alarm.ToString());
        }

        private void CloseAlarm(CloseAlarm alarm)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(alarm.ToString());
        }
    }
}
