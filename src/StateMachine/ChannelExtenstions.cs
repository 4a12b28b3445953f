/*
 * Extension methods that compose sources, filters and sinks by wrapping them in composite types,
 * allowing chains such as source.ConnectTo(filter).ConnectTo(sink). They only build objects: no
 * port is created and no receiver is activated until the resulting pipeline is started.
 */
using Microsoft.Ccr.Core;

namespace WorkCardDemo
{
    internal static class EventExtension
    {
        public static IMessageSource<TOutputPort> ConnectTo<TInputPort, TOutputPort>(this IMessageSource<TInputPort> source,
                                                                                     IMessageFilter<TInputPort, TOutputPort> filter)
            where TInputPort : IPort, new()
            where TOutputPort : IPort
        {
            // Null arguments fail while the chain is being built with NullReferenceException, not
            // later inside Initialize.
            if (source == null) throw new System.NullReferenceException("source cannot be null");
            if (filter == null) throw new System.NullReferenceException("filter cannot be null");
            return new ConnectMessageSourceToMessageFilter<TInputPort, TOutputPort>(source, filter);
        }

        public static IMessageSource<TInputPort> ConnectInParallel<TInputPort>(this IMessageSource<TInputPort> source1,
                                                                               IMessageSource<TInputPort> source2)
            where TInputPort : IPort
        {
            if (source1 == null) throw new System.NullReferenceException("source1 cannot be null");
            // A missing second source is tolerated, and the first source is returned unwrapped.
            if (source2 == null) return source1;
            return new ParallelConnectionOfMessageSources<TInputPort>(source1, source2);
        }

        public static IMessagePipeLine ConnectTo<TInputPort>(this IMessageSource<TInputPort> source, IMessageSink<TInputPort> sink) 
            where TInputPort : IPort, new()
        {
            if (source == null) throw new System.NullReferenceException("source cannot be null");
            if (sink == null) throw new System.NullReferenceException("sink cannot be null");

            // Returns an unstarted pipeline; the port that joins source and sink is created in
            // Pipeline.Start.
            return new Pipeline<TInputPort>(source, sink);
        }
    }
}
