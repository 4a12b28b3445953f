/*
 * Routes each message to a child filter for its key, creating the child on first use. An injected
 * key-of filter reads the demux's input and posts key and message pairs to a private port. A
 * receiver there finds the child and reposts the message to the child's input. All children write
 * to the demux's output port.
 */
using System.Collections.Generic;
using Microsoft.Ccr.Core;

namespace WorkCardDemo
{
    internal interface IMessageFilter<TInputPort, TOutputPort>
    {
        TInputPort InputPort { get; }
        TOutputPort OutputPort { get; }

        void Initialize(DispatcherQueue dispatcherQueue, TInputPort inputPort, TOutputPort outputPort);
    }

    internal partial class DemuxMessageFilter<TMessageFilter, TInputPort, TOutputPort, TKey> : IMessageFilter<TInputPort, TOutputPort> 
        where TMessageFilter : IMessageFilter<TInputPort, TOutputPort>, new()
        where TInputPort : IPortSet, new()
        where TOutputPort : IPort
    {
        private readonly Dictionary<TKey, TMessageFilter> _messageFilters;
        private readonly IMessageFilter<TInputPort, Port<KeyValuePair<TKey, object>>> _keyOfFilter;
        private readonly Port<KeyValuePair<TKey, object>> _keyPort;
        private DispatcherQueue _dispatcherQueue;

        public DemuxMessageFilter(IMessageFilter<TInputPort, Port<KeyValuePair<TKey, object>>> keyOfMessageFilter)
        {
            _messageFilters = new Dictionary<TKey, TMessageFilter>();
            _keyOfFilter = keyOfMessageFilter;
            _keyPort = new Port<KeyValuePair<TKey, object>>();
        }

        public void Initialize(DispatcherQueue dispatcherQueue, TInputPort inputPort, TOutputPort outputPort)
        {
            OutputPort = outputPort;
            InputPort = inputPort;
            _dispatcherQueue = dispatcherQueue;

            // The key-of filter consumes the real input port; children get only messages reposted
            // to them.
            _keyOfFilter.Initialize(dispatcherQueue, inputPort, _keyPort);

            Arbiter.Activate(dispatcherQueue,
                Arbiter.Receive(true, _keyPort, HandleMessage));
        }

        public TInputPort InputPort { get; private set; }
        public TOutputPort OutputPort { get; private set; }

        private void HandleMessage(KeyValuePair<TKey, object> message)
        {
            TMessageFilter messageFilter;

            // This receiver is not in an interleave, so HandleMessage can run concurrently; the
            // lock guards the dictionary during lookup and creation, while the post happens
            // outside it.
            lock (_messageFilters)
            {
                messageFilter = GetMessageFilter(message.Key);
            }

            // PostUnknownType picks the port in the child's port set that matches the runtime type
            // of the value.
            messageFilter.InputPort.PostUnknownType(message.Value);
        }

        private TMessageFilter GetMessageFilter(TKey key)
        {
            TMessageFilter messageFilter;

            // Each child gets the queue stored by Initialize and its own fresh input port, so its
            // state is per key. For example, keys A, B, A create two children, and the second A
            // reuses the first.
            if (!_messageFilters.TryGetValue(key, out messageFilter))
            {
                messageFilter = new TMessageFilter();

                TInputPort inputPort = new TInputPort();

                messageFilter.Initialize(_dispatcherQueue, inputPort, OutputPort);
                _messageFilters.Add(key, messageFilter);
            }

            return messageFilter;
        }
    }
}
