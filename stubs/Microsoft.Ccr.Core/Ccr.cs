// A stand-in for the CCR runtime (Microsoft.Ccr.Core, the Concurrency and Coordination Runtime of
// Microsoft Robotics Developer Studio), which no registry serves. It is written from the calls
// that WorkCardDemo makes, and holds only those members.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Ccr.Core
{
    public delegate void Handler<T>(T parameter);

    /// <summary>
    /// A pool of threads that runs the tasks of its dispatcher queues.
    /// </summary>
    public class Dispatcher : IDisposable
    {
        private readonly Queue<Action> _tasks;
        private readonly List<Thread> _threads;
        private bool _disposed;

        public Dispatcher(int threadCount, string name)
        {
            _tasks = new Queue<Action>();
            _threads = new List<Thread>();

            if (threadCount == 0)
            {
                threadCount = Environment.ProcessorCount;
            }
            for (int i = 0; i < threadCount; ++i)
            {
                var thread = new Thread(Run) { Name = name, IsBackground = true };
                _threads.Add(thread);
                thread.Start();
            }
        }

        internal void Enqueue(Action task)
        {
            lock (_tasks)
            {
                if (_disposed)
                {
                    return;
                }
                _tasks.Enqueue(task);
                Monitor.Pulse(_tasks);
            }
        }

        private void Run()
        {
            while (true)
            {
                Action task;
                lock (_tasks)
                {
                    while (_tasks.Count == 0 && !_disposed)
                    {
                        Monitor.Wait(_tasks);
                    }
                    if (_disposed)
                    {
                        return;
                    }
                    task = _tasks.Dequeue();
                }
                task();
            }
        }

        /// <summary>
        /// Stops the threads, waiting for the running tasks to finish. Tasks not yet started are dropped.
        /// </summary>
        public void Dispose()
        {
            lock (_tasks)
            {
                _disposed = true;
                Monitor.PulseAll(_tasks);
            }
            foreach (var thread in _threads)
            {
                thread.Join();
            }
        }
    }

    /// <summary>
    /// Hands tasks to the threads of a dispatcher.
    /// </summary>
    public class DispatcherQueue
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherQueue(string name, Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        internal void Enqueue(Action task)
        {
            _dispatcher.Enqueue(task);
        }

        /// <summary>
        /// Posts the time to the port once the time span has passed.
        /// </summary>
        public void EnqueueTimer(TimeSpan timeSpan, Port<DateTime> timerPort)
        {
            Task.Delay(timeSpan).ContinueWith(delay => Enqueue(() => timerPort.Post(DateTime.Now)));
        }
    }

    public interface IPort
    {
    }

    public interface IPortSet : IPort
    {
        void PostUnknownType(object item);
    }

    /// <summary>
    /// Hands each posted item to the receiver activated on it; items posted before that wait for it.
    /// </summary>
    public class Port<T> : IPort
    {
        private readonly Queue<T> _items = new Queue<T>();
        private Receiver<T> _receiver;

        public void Post(T item)
        {
            lock (_items)
            {
                if (_receiver == null)
                {
                    _items.Enqueue(item);
                }
                else
                {
                    Hand(item);
                }
            }
        }

        internal void Attach(Receiver<T> receiver)
        {
            lock (_items)
            {
                _receiver = receiver;
                while (_receiver != null && _items.Count > 0)
                {
                    Hand(_items.Dequeue());
                }
            }
        }

        private void Hand(T item)
        {
            _receiver.Deliver(item);
            if (!_receiver.Persist)
            {
                _receiver = null;
            }
        }
    }

    public class PortSet<T0, T1> : IPortSet
    {
        public PortSet()
        {
            P0 = new Port<T0>();
            P1 = new Port<T1>();
        }

        public Port<T0> P0 { get; private set; }

        public Port<T1> P1 { get; private set; }

        /// <summary>
        /// Posts the item to the port of its type.
        /// </summary>
        public void PostUnknownType(object item)
        {
            if (item is T0)
            {
                P0.Post((T0)item);
            }
            else
            {
                P1.Post((T1)item);
            }
        }
    }

    /// <summary>
    /// What Arbiter.Activate makes live: a receiver or an interleave.
    /// </summary>
    public abstract class ArbiterTask
    {
        /// <param name="run">Runs a handler call, under the lock of the interleave that holds the receiver.</param>
        internal abstract void Activate(DispatcherQueue dispatcherQueue, Action<Action> run);
    }

    public class Receiver<T> : ArbiterTask
    {
        private readonly Port<T> _port;
        private readonly Handler<T> _handler;
        private DispatcherQueue _dispatcherQueue;
        private Action<Action> _run;

        internal Receiver(bool persist, Port<T> port, Handler<T> handler)
        {
            Persist = persist;
            _port = port;
            _handler = handler;
        }

        internal bool Persist { get; private set; }

        internal override void Activate(DispatcherQueue dispatcherQueue, Action<Action> run)
        {
            _dispatcherQueue = dispatcherQueue;
            _run = run;
            _port.Attach(this);
        }

        internal void Deliver(T item)
        {
            _dispatcherQueue.Enqueue(() => _run(() => _handler(item)));
        }
    }

    public class TeardownReceiverGroup
    {
    }

    public class ExclusiveReceiverGroup
    {
        internal readonly ArbiterTask[] Receivers;

        public ExclusiveReceiverGroup(params ArbiterTask[] receivers)
        {
            Receivers = receivers;
        }
    }

    public class ConcurrentReceiverGroup
    {
        internal readonly ArbiterTask[] Receivers;

        public ConcurrentReceiverGroup(params ArbiterTask[] receivers)
        {
            Receivers = receivers;
        }
    }

    /// <summary>
    /// A handler of the exclusive group never runs at the same time as any other handler of the interleave;
    /// handlers of the concurrent group may run at the same time as each other.
    /// </summary>
    public class Interleave : ArbiterTask
    {
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private readonly ExclusiveReceiverGroup _exclusive;
        private readonly ConcurrentReceiverGroup _concurrent;

        internal Interleave(ExclusiveReceiverGroup exclusive, ConcurrentReceiverGroup concurrent)
        {
            _exclusive = exclusive;
            _concurrent = concurrent;
        }

        internal override void Activate(DispatcherQueue dispatcherQueue, Action<Action> run)
        {
            foreach (var receiver in _exclusive.Receivers)
            {
                receiver.Activate(dispatcherQueue, RunExclusive);
            }
            foreach (var receiver in _concurrent.Receivers)
            {
                receiver.Activate(dispatcherQueue, RunConcurrent);
            }
        }

        private void RunExclusive(Action handlerCall)
        {
            _lock.EnterWriteLock();
            try
            {
                handlerCall();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private void RunConcurrent(Action handlerCall)
        {
            _lock.EnterReadLock();
            try
            {
                handlerCall();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }
    }

    public static class Arbiter
    {
        /// <summary>
        /// A receiver that runs the handler for every item on the port (persist) or for the first only.
        /// </summary>
        public static Receiver<T> Receive<T>(bool persist, Port<T> port, Handler<T> handler)
        {
            return new Receiver<T>(persist, port, handler);
        }

        public static Interleave Interleave(TeardownReceiverGroup teardown, ExclusiveReceiverGroup exclusive, ConcurrentReceiverGroup concurrent)
        {
            // The teardown group is ignored in this stub, so its handlers never run; in CCR a
            // teardown handler runs once and then ends the interleave.
            return new Interleave(exclusive, concurrent);
        }

        /// <summary>
        /// Makes the receivers and interleaves live on the dispatcher queue.
        /// </summary>
        public static void Activate(DispatcherQueue dispatcherQueue, params ArbiterTask[] tasks)
        {
            foreach (var task in tasks)
            {
                task.Activate(dispatcherQueue, handlerCall => handlerCall());
            }
        }
    }
}
