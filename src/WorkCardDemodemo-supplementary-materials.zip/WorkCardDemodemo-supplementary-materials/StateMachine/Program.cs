using System;
using Microsoft.Ccr.Core;

namespace WorkCardDemo
{
    class Program
    {
        private static readonly string[] Workers = { "Anna", "Tom", "Nora", "Felix" };

        static void Main(string[] args)
        {
            Demo2();
        }

        private static void Demo1()
        {
            Console.WriteLine("Starting Demo 1");

            // One worker, one tick per second, 95% of non-idle ticks are wrong PINs.
            var pipeline = new WorkerMockSource(Workers[0], 95, 1).ConnectTo(new StateMachineFilter()).ConnectTo(new AlarmSink());
            Start(pipeline);
        }

        private static void Demo2()
        {
            Console.WriteLine("Starting Demo 2");

            // The sources are folded into one parallel chain. The first becomes the root, so
            // ConnectInParallel is only ever called on a non-null source.
            IMessageSource<PortSet<CorrectPinMessage, WrongPinMessage>> source = null;
            for (int i = 0; i < Workers.Length; ++i)
            {
                var mockSource = new WorkerMockSource(Workers[i], 95, 1);

                if (source == null)
                    source = mockSource;
                else
                {
                    source = source.ConnectInParallel(mockSource);
                }
            }

            // The demux gives each worker its own state machine. All alarms reach one console
            // sink.
            var pipeline = source.ConnectTo(new DemuxStateMachine()).ConnectTo(new AlarmSink());
            Start(pipeline);
        }

        private static void Start(IMessagePipeLine pipeline)
        {
            // The Dispatcher is the CCR thread pool.
            // It is disposable - so we can wrap it in a c# using() statement.
            // When we dispose of this dispatcher, it will shut down CCR,
            // waiting for all workers to finish.
            using (var dispatcher = new Dispatcher(0, "CCR Threads"))
            {
                var dispatcherQueue = new DispatcherQueue("Pipeline DispatcherQueue", dispatcher);
                pipeline.Start(dispatcherQueue);

                Console.WriteLine("Press any key to exit");
                // Blocks the main thread while the pipeline runs on dispatcher threads. Leaving
                // the using block disposes the dispatcher and stops them.
                Console.ReadKey();
            }
        }
    }
}
