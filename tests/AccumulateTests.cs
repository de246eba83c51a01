using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Model;
using Model.Actions;
using Model.Triggers;
using Xunit;

namespace Tests
{
    public class AccumulateTests
    {
        /// <summary>
        /// Every job has Copies 2, and its Size is the data length, with the data as ASCII bytes.
        /// </summary>
        private static Context Job(string name, string data, int pages = 1)
        {
            var context = new Context();
            context.SetValue("DocumentName", "DN", name);
            context.SetValue("TotalPages", "TP", pages);
            context.SetValue("Copies", 2);
            context.SetValue("Size", "SI", (long)data.Length);
            context.SetValue("_stream", new MemoryStream(Encoding.ASCII.GetBytes(data)));
            return context;
        }

        private static (Accumulate, Probe) Accumulate(ITrigger trigger)
        {
            var probe = new Probe();
            // Children[0] is the trigger and Children[1] the action group; the tests rely on these
            // positions.
            var accumulate = new Accumulate { Children = { (PersistentObject)trigger, new ActionGroup { Children = { probe } } } };
            return (accumulate, probe);
        }

        [Fact]
        public void AccumulatesJobsUntilThePageCountIsReached()
        {
            // With Copies 2, the jobs give 2×2 + 1×2 = 6 pages, so the test expects the trigger to
            // fire only with the second job.
            var (accumulate, probe) = Accumulate(new PageCountTrigger { PageCount = 6 });
            var output = Path.Combine(TestData.Directory, "accumulated.prn");
            ((ActionGroup)accumulate.Children[1]).Children.Add(new WriteFile { Destination = output });

            accumulate.Run(Job("one", "AAA", pages: 2));
            Assert.Empty(probe.Ran);
            accumulate.Run(Job("two", "BBB", pages: 1));

            // Only the job that fires the trigger reaches the probe, yet the output file holds
            // both jobs' data in order.
            Assert.Equal(new[] { "two" }, probe.Ran);
            Assert.Equal("AAABBB", File.ReadAllText(output));
            // No raw files named after the accumulate's Guid may remain after the run.
            Assert.Empty(Directory.GetFiles(Paths.RawDirectory, accumulate.Guid + "*"));
        }

        /// <summary>
        /// Name matching is case-sensitive ("REPORT" lacks "port"), and the list fires when either
        /// trigger matches.
        /// </summary>
        [Theory]
        [InlineData("report", "xx", true)]
        [InlineData("REPORT", "xx", false)]
        [InlineData("memo", "xxEND", true)]
        public void DocumentNameAndTextSearchTriggers(string name, string data, bool triggered)
        {
            var list = new TriggerList { Children = { new DocumentNameTrigger { SearchText = "port" }, new TextSearchTrigger { Text = "END" } } };
            Assert.Equal(triggered, list.IsTriggered(new[] { Job(name, data) }));
        }

        [Fact]
        public void FileSizeTriggerAddsTheSizes()
        {
            var trigger = new FileSizeTrigger { Size = 5 };
            // The sizes are summed, and reaching the limit is enough: 4 stays below 5, while 4 + 1
            // = 5 fires.
            Assert.False(trigger.IsTriggered(new[] { Job("a", "1234") }));
            Assert.True(trigger.IsTriggered(new[] { Job("a", "1234"), Job("b", "5") }));
        }

        [Fact]
        public void TimeoutTriggerWaitsFromTheLastJob()
        {
            var (accumulate, probe) = Accumulate(new TimeoutTrigger { Seconds = 1 });
            // -1 means no job is waiting.
            Assert.Equal(-1, accumulate.GetWaitTime());

            accumulate.Run(Job("one", "A"));
            Assert.InRange(accumulate.GetWaitTime(), 1, 1000);
            // The sleep runs past the one-second timeout, so TimeoutRun finds it expired.
            System.Threading.Thread.Sleep(1100);
            accumulate.TimeoutRun();

            Assert.Equal(new[] { "one" }, probe.Ran);
            Assert.Equal(-1, accumulate.GetWaitTime());
        }

        [Fact]
        public void RefusesAnEmptyTriggerList()
        {
            var (accumulate, _) = Accumulate(new TriggerList());
            // An empty trigger list gives exactly one validation message.
            Assert.Single(accumulate.Validate(accumulate));
        }
    }
}
