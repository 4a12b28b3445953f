/*
 * A mock source that keeps posting correct or wrong PIN messages for one named worker at a fixed
 * period. Start arms a one-shot timer on the dispatcher queue. The timer fires the handler through
 * the port registered in Initialize, and the handler re-arms by calling Start again, so Initialize
 * must come before Start.
 */
using System;
using Microsoft.Ccr.Core;

namespace WorkCardDemo
{
    internal class WorkerMockSource : IMessageSource<PortSet<CorrectPinMessage, WrongPinMessage>>
    {
        private const string context = "FireMessagesMock";

        private const string errorMessage = "Drive B Failure";
        
        private readonly string _name;
        
        private readonly int _failurePercentage;

        private readonly int _messagesPerSecond;
        /// <summary>
        /// Random is not thread-safe and the handlers may run on any dispatcher thread, so each
        /// thread lazily gets its own instance.
        /// </summary>
        [ThreadStatic]
        private static Random _randomGenerator;

        private readonly Port<DateTime> _timeoutPort;
        private DispatcherQueue _dispatcherQueue;
        private static Random RandomGenerator
        {
            get
            {
                if (_randomGenerator == null)
                {
                    _randomGenerator = new Random();
                }
                return _randomGenerator;
            }
        }

        public WorkerMockSource(string name,  int failurePercentage, int messagesPerSecond)
        {
            _name = name;
            
            _failurePercentage = failurePercentage;
            _messagesPerSecond = messagesPerSecond;
            _timeoutPort = new Port<DateTime>();
        }

        public void Initialize(DispatcherQueue dispatcherQueue, PortSet<CorrectPinMessage, WrongPinMessage> outputPortSet)
        {
            OutputPortSet = outputPortSet;
            _dispatcherQueue = dispatcherQueue;

            Arbiter.Activate(dispatcherQueue,
                Arbiter.Receive(true, _timeoutPort, TimeoutHandler));

        }

        public void Start()
        {
            // The period is one second divided by the rate: 1 per second gives 10,000,000 ticks (1
            // s), and 4 per second gives 250 ms.
            TimeSpan duration = TimeSpan.FromTicks((long)((double)TimeSpan.TicksPerSecond/_messagesPerSecond));
            _dispatcherQueue.EnqueueTimer(duration, _timeoutPort);
        }


        private void TimeoutHandler(DateTime time)
        {
            // Half the ticks post nothing, and of the rest, failurePercentage percent are wrong
            // PINs. With 95, a tick yields a wrong PIN 47.5% of the time and a correct PIN 2.5% of
            // the time.
            bool bRet = RandomGenerator.Next(100) < 50;
            if (!bRet)
            {
                bRet = RandomGenerator.Next(100) < _failurePercentage ;
                if (!bRet)
                {
                    OutputPortSet.P0.Post(new CorrectPinMessage(_name));
                }
                else
                {
                    OutputPortSet.P1.Post(new WrongPinMessage(_name,"entrance door"));
                }
            }

            Start();
        }

        public PortSet<CorrectPinMessage, WrongPinMessage> OutputPortSet { get; private set; }

        
    }
}
