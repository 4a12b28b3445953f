/*
 * Raises and clears alarms per worker from PIN results. DemuxStateMachine keys messages by worker
 * name, so each worker gets its own StateMachineFilter. That filter counts correct and wrong PINs
 * concurrently and starts a five-second poll on the first wrong PIN. Each poll runs exclusively of
 * the counting and derives a card status. It posts an open or close alarm for the transition, then
 * resets its counters if the status is Ok and otherwise polls again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Ccr.Core;

namespace WorkCardDemo
{
    internal class DemuxStateMachine : DemuxMessageFilter<StateMachineFilter, PortSet<CorrectPinMessage, WrongPinMessage>, PortSet<OpenAlarm, CloseAlarm>, string>
    {
        public DemuxStateMachine() : base(new WorkerKeyValueFilter()){}
    }

    /// <summary>
    /// Turns each message into a pair keyed by worker name, which DemuxMessageFilter uses to pick
    /// the per-worker state machine.
    /// </summary>
    internal class WorkerKeyValueFilter : IMessageFilter<PortSet<CorrectPinMessage, WrongPinMessage>, Port<KeyValuePair<string, object>>>
    {
        public PortSet<CorrectPinMessage, WrongPinMessage> InputPort { get; private set; }
        public Port<KeyValuePair<string, object>> OutputPort { get; private set; }

        public void Initialize(DispatcherQueue dispatcherQueue, PortSet<CorrectPinMessage, WrongPinMessage> inputPort, Port<KeyValuePair<string, object>> outputPort)
        {
            InputPort = inputPort;
            OutputPort = outputPort;

            // The receivers are concurrent because pairing touches no shared state.
            Arbiter.Activate(dispatcherQueue, Arbiter.Interleave(
                new TeardownReceiverGroup(),
                new ExclusiveReceiverGroup(),
                new ConcurrentReceiverGroup(
                    Arbiter.Receive(true, InputPort.P0, HandleMessage<CorrectPinMessage>),
                    Arbiter.Receive(true, InputPort.P1, HandleMessage<WrongPinMessage>))
                    ));
        }

        private void HandleMessage<T>(T message) where T : WorkCardSwipeMessageBase
        {
            OutputPort.Post(new KeyValuePair<string, object>(message.Name, message));
        }
    }

    /// <summary>
    /// Alarm severity
    /// </summary>
    public enum AlarmSeverity
    {
        Warning,
        Critical
    }

    internal class StateMachineFilter : IMessageFilter<PortSet<CorrectPinMessage, WrongPinMessage>, PortSet<OpenAlarm, CloseAlarm>>
    {
        private static readonly TimeSpan _pollingPeriod = TimeSpan.FromSeconds(5);
                
        private CardStatus _currentCardStatus;

        private int _correctPinCount;

        private int _wrongPinCount;

        private WrongPinMessage _firstWrongPinMessage;

        /// <summary>
        /// Id of the alarm currently open for this worker, used to close it or to escalate it under
        /// the same id.
        /// </summary>
        private int _alarmId;

        private readonly Port<DateTime> _timeoutPort;

        private DispatcherQueue _dispatcherQueue;

        public StateMachineFilter()
        {
            _timeoutPort = new Port<DateTime>();
        }

        /// <summary>
        /// Gets the input port.
        /// </summary>
        public PortSet<CorrectPinMessage, WrongPinMessage> InputPort { get; private set; }


        /// <summary>
        /// Gets the output port.
        /// </summary>
        public PortSet<OpenAlarm, CloseAlarm> OutputPort { get; private set; }

        public void Initialize(DispatcherQueue dispatcherQueue, PortSet<CorrectPinMessage, WrongPinMessage> inputPortSet, PortSet<OpenAlarm, CloseAlarm> outputPortSet)
        {
            _dispatcherQueue = dispatcherQueue;
            _currentCardStatus = CardStatus.Ok;
            InputPort = inputPortSet;
            OutputPort = outputPortSet;

            // The counting handlers run concurrently and use Interlocked; the timeout handler is
            // exclusive, so it reads the counters while no counting is in progress.
            Arbiter.Activate(_dispatcherQueue,
              Arbiter.Interleave(
              new TeardownReceiverGroup(),
              new ExclusiveReceiverGroup(
                  Arbiter.Receive(true, _timeoutPort, HandleTimeout)),
              new ConcurrentReceiverGroup(
                  Arbiter.Receive(true, InputPort.P0, HandleSuccessMessage),
                  Arbiter.Receive(true, InputPort.P1, HandleFailureMessage))));

            ResetCounters();
        }

        private void HandleTimeout(DateTime time)
        {
            CardStatus newCardStatus = CalculateHealthState();
            // Only four transitions post. A return to Ok closes the open alarm, Ok to Stolen and
            // Ok to Warning open new alarms, and Warning to Stolen re-posts a Critical alarm under
            // the warning's id. Stolen to Warning cannot occur, since the counts only grow until
            // they are reset.
            if ((_currentCardStatus == CardStatus.Stolen || _currentCardStatus == CardStatus.Warning) && newCardStatus == CardStatus.Ok)
            {
                OutputPort.P1.Post(new CloseAlarm(_alarmId));
            }
            else if (_currentCardStatus == CardStatus.Ok && newCardStatus == CardStatus.Stolen)
            {
                OpenAlarm alarm = new OpenAlarm(_firstWrongPinMessage.Name, AlarmSeverity.Critical);
                OutputPort.P0.Post(alarm);
                _alarmId = alarm.Id;
            }
            else if (_currentCardStatus == CardStatus.Warning && newCardStatus == CardStatus.Stolen)
            {
                OutputPort.P0.Post(new OpenAlarm(_firstWrongPinMessage.Name, AlarmSeverity.Critical, _alarmId));
            }
            else if (_currentCardStatus == CardStatus.Ok && newCardStatus == CardStatus.Warning)
            {
                OpenAlarm alarm = new OpenAlarm(_firstWrongPinMessage.Name, AlarmSeverity.Warning);
                OutputPort.P0.Post(alarm);
                _alarmId = alarm.Id;
            }


            _currentCardStatus = newCardStatus;

            // Once the status is Ok, the timer stops and the counters clear, and the next first
            // wrong PIN starts it again; otherwise the poll repeats every five seconds.
            if (_currentCardStatus == CardStatus.Ok)
            {
                ResetCounters();
            }
            else
            {
                ResetTimer();
            }
        }

        private void ResetTimer()
        {
            _dispatcherQueue.EnqueueTimer(_pollingPeriod, _timeoutPort);
        }

        private CardStatus CalculateHealthState()
        {
            // Any correct PIN wins; otherwise 4 or more wrong PINs mean Stolen, and 1 to 3 mean
            // Warning. With no PINs the status stays as it was. Example: 2 wrong PINs give
            // Warning, 5 by the next poll give Stolen, and a later correct PIN gives Ok.
            CardStatus cardStatus = _currentCardStatus;

            if (_correctPinCount > 0)
            {
                cardStatus = CardStatus.Ok;
            }
            else if (_wrongPinCount > 3)
            {
                cardStatus = CardStatus.Stolen;
            }
            else if (_wrongPinCount > 0)
            {
                cardStatus = CardStatus.Warning;
            }

            return cardStatus;
        }

        private void ResetCounters()
        {
            _firstWrongPinMessage = null;
            _correctPinCount = 0;
            _wrongPinCount = 0;
        }

        private void HandleSuccessMessage(CorrectPinMessage correctPinMessage)
        {
            Interlocked.Increment(ref _correctPinCount);
        }

        private void HandleFailureMessage(WrongPinMessage wrongPinMessage)
        {
            // Only the first wrong PIN since the last reset stores its message, whose name labels
            // the alarm, and arms the timer; correct PINs alone never start polling.
            if (Interlocked.Increment(ref _wrongPinCount) == 1)
            {
                _firstWrongPinMessage = wrongPinMessage;
                ResetTimer();
            }
        }

        private enum CardStatus
        {
            Ok,
            Warning,
            Stolen
        }
    }
}
