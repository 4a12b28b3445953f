/*
 * Runs three mock workers side by side through the demux state machine into the alarm sink for
 * eight seconds while capturing console output. It then checks that each worker ends with a
 * critical alarm and that no two workers share that alarm's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Ccr.Core;
using Xunit;

namespace WorkCardDemo.Tests
{
    public class Demo2Tests
    {
        [Fact]
        public void EachWorkerGetsItsOwnCriticalAlarm()
        {
            string[] workers = { "Anna", "Tom", "Nora" };
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                IMessageSource<PortSet<CorrectPinMessage, WrongPinMessage>> source = null;
                foreach (string worker in workers)
                {
                    var mockSource = new WorkerMockSource(worker, 100, 10);
                    // The first source is taken as is, and each later one is joined in parallel to
                    // the chain built so far.
                    source = source == null ? mockSource : source.ConnectInParallel(mockSource);
                }
                var pipeline = source.ConnectTo(new DemuxStateMachine()).ConnectTo(new AlarmSink());

                using (var dispatcher = new Dispatcher(0, "CCR Threads"))
                {
                    pipeline.Start(new DispatcherQueue("Pipeline DispatcherQueue", dispatcher));
                    // Leaving the using block disposes the dispatcher, which joins its threads and
                    // drops later tasks, so the captured output stops changing.
                    Thread.Sleep(TimeSpan.FromSeconds(8));
                }
            }
            finally
            {
                Console.SetOut(console);
            }

            var alarmIds = new Dictionary<string, string>();
            foreach (Match match in Regex.Matches(output.ToString(), @"Critical (\d+) : (\w+) entered wrong PIN number"))
            {
                // A later match for the same worker overwrites the earlier one, so only each
                // worker's last critical id is kept.
                alarmIds[match.Groups[2].Value] = match.Groups[1].Value;
            }
            Assert.Equal(workers.OrderBy(worker => worker), alarmIds.Keys.OrderBy(worker => worker));
            Assert.Equal(workers.Length, alarmIds.Values.Distinct().Count());
        }
    }
}
