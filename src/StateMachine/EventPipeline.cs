/*
 * Defines the contracts for pipeline stages and the composites that join them. Wiring runs
 * backwards from the sink. Pipeline.Start creates the sink's port, and each source-to-filter link
 * creates a fresh port between the filter and its upstream source. Every stage is initialized with
 * the port it reads or writes. Only sources are started, and starting a composite source starts
 * the sources it wraps.
 */
using Microsoft.Ccr.Core;

namespace WorkCardDemo
{
    internal interface IMessagePipeLine
    {
        void Start(DispatcherQueue dispatcherQueue);
    }

    internal interface IMessageSink<TInputPort> where TInputPort : IPort
    {
        TInputPort InputPortSet { get; }
        void Initialize(DispatcherQueue dispatcherQueue, TInputPort inputPortSet);
    }

    internal interface IMessageSource<TOutputPort> where TOutputPort : IPort
    {
        TOutputPort OutputPortSet { get; }
        void Initialize(DispatcherQueue dispatcherQueue, TOutputPort outputPortSet);
        void Start();
    }

    /// <summary>
    /// Both wrapped sources post to one shared output port set, so their messages merge.
    /// </summary>
    internal class ParallelConnectionOfMessageSources<TInputPort> : IMessageSource<TInputPort> where TInputPort : IPort
    {
        private readonly IMessageSource<TInputPort> _source1;
        private readonly IMessageSource<TInputPort> _source2;

        public ParallelConnectionOfMessageSources(IMessageSource<TInputPort> source1, IMessageSource<TInputPort> source2)
        {
            _source1 = source1;
            _source2 = source2;
        }

        public TInputPort OutputPortSet { get; private set; }

        public void Initialize(DispatcherQueue dispatcherQueue, TInputPort outputPortSet)
        {
            OutputPortSet = outputPortSet;

            _source1.Initialize(dispatcherQueue, outputPortSet);
            _source2.Initialize(dispatcherQueue, outputPortSet);

        }

        public void Start()
        {
            _source1.Start();
            _source2.Start();
        }
    }

    /// <summary>
    /// Exposes a filter's output as a source; the upstream source never sees the outer port set,
    /// only the intermediate one.
    /// </summary>
    internal class ConnectMessageSourceToMessageFilter<TInputPort, TOutputPort> : IMessageSource<TOutputPort>
        where TInputPort : IPort, new()
        where TOutputPort : IPort
    {
        private readonly IMessageSource<TInputPort> _source;
        private readonly IMessageFilter<TInputPort, TOutputPort>_filter;

        public ConnectMessageSourceToMessageFilter(IMessageSource<TInputPort> source,
                                                   IMessageFilter<TInputPort, TOutputPort> filter)
        {
            _source = source;
            _filter = filter;
        }

        public TOutputPort OutputPortSet { get; private set; }

        public void Initialize(DispatcherQueue dispatcherQueue, TOutputPort outputPortSet)
        {
            OutputPortSet = outputPortSet;

            // A new intermediate port is created on each Initialize call, which is why TInputPort
            // needs a parameterless constructor.
            TInputPort inPortSet = new TInputPort();

            // The filter registers its receivers on the intermediate port before the upstream
            // source is handed that port and can post to it.
            _filter.Initialize(dispatcherQueue, inPortSet, outputPortSet);
            _source.Initialize(dispatcherQueue, inPortSet);
        }

        public void Start()
        {
            // The filter has no Start of its own; it reacts to messages once it has been
            // initialized.
            _source.Start();
        }
    }

    internal class Pipeline<TPort> : IMessagePipeLine
        where TPort : IPort, new()
    {
        private readonly IMessageSource<TPort> _source;
        private readonly IMessageSink<TPort> _sink;

        public Pipeline(IMessageSource<TPort> source, IMessageSink<TPort> sink)
        {
            _source = source;
            _sink = sink;
        }

        public void Start(DispatcherQueue dispatcherQueue)
        {
            TPort port = new TPort();

            // The order is sink, then source, then Start, so the sink's receivers are active
            // before the source begins posting. Start also depends on the queue the source
            // received in Initialize.
            _sink.Initialize(dispatcherQueue, port);
            _source.Initialize(dispatcherQueue, port);

            _source.Start();
        }
    }
}
