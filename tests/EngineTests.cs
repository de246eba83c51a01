using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Model;
using Model.Actions;
using Model.Actions.Algorithms;
using Model.Actions.Support;
using Model.RulesEngine;
using Xunit;

namespace Tests
{
    /// <summary>An action that records the jobs it runs, and can be made to fail or to be unavailable.</summary>
    public class Probe : PersistentObject, IAction, IStatus, ICountableJobs, IRetryableAction
    {
        public Retry Retry { get; set; } = new Retry();
        public string Title { get; set; } = "Probe";
        public System.Drawing.Image Icon32 => null;
        public System.Drawing.Image Icon64 => null;
        public int Failures;
        public bool Available = true;
        public bool Busy;
        public List<string> Ran = new List<string>();

        public void Run(Context context)
        {
            // Throws while the count is positive and decrements on every call, so Failures = 2
            // fails twice and then runs on the third call.
            if (Failures-- > 0)
                throw new ApplicationException("probe failed");
            // Records the document name so tests can count the runs.
            Ran.Add((string)context.GetValue("DocumentName"));
        }

        /// <summary>
        /// Reports Title as the message, which tests match against LastPrinter.
        /// </summary>
        public Status GetStatus(Context context) => new Status { Available = Available, Message = Title };
        /// <summary>
        /// Busy is reported as having queued jobs, which random balancing avoids.
        /// </summary>
        public bool HasJobs() => Busy;
    }

    public class EngineTests
    {
        /// <summary>
        /// DocumentName, UserName and TotalPages are also stored under a short second name.
        /// TotalPages and Copies are ints and Color is a bool, which the typed rule conditions
        /// depend on.
        /// </summary>
        private static Context Job(string name = "doc", string user = "alice", int pages = 1)
        {
            var context = new Context();
            context.SetValue("DocumentName", "DN", name);
            context.SetValue("UserName", "UN", user);
            context.SetValue("TotalPages", "TP", pages);
            context.SetValue("Copies", 1);
            context.SetValue("Color", true);
            return context;
        }

        [Fact]
        public void ContextScopesAndDottedPaths()
        {
            var parent = Job();
            parent.SetValue("Person", new Dictionary<string, object> { ["name"] = "Bob" });
            var child = new Context(parent);
            child.SetValue("DocumentName", "changed");
            child.CreateLocalValue("local", 1);

            // Names ignore case, and setting a variable that already exists in the parent writes
            // through to the parent.
            Assert.Equal("changed", parent.GetValue("documentname"));
            // A dotted path reads into the dictionary, and the member name ignores case.
            Assert.Equal("Bob", child.GetValue("Person.Name"));
            Assert.Null(parent.GetValue("local"));
            Assert.Null(child.GetValue("missing"));
            // A missing top-level variable gives null, but a missing member of an existing one
            // throws.
            Assert.Throws<ApplicationException>(() => child.GetValue("Person.Age"));
            // A local value may be created only once per context.
            Assert.Throws<ApplicationException>(() => child.CreateLocalValue("local", 2));
        }

        /// <summary>
        /// Runs against "Annual Report" with 5 pages, so the "ann" and "PORT" cases show that text
        /// comparisons ignore case.
        /// </summary>
        [Theory]
        [InlineData(Rule.VariableNames.DocumentName, Rule.Conditions.StartsWith, "ann", true)]
        [InlineData(Rule.VariableNames.DocumentName, Rule.Conditions.EndsWith, "PORT", true)]
        [InlineData(Rule.VariableNames.DocumentName, Rule.Conditions.Contains, "xyz", false)]
        [InlineData(Rule.VariableNames.DocumentName, Rule.Conditions.DoesNotContain, "xyz", true)]
        [InlineData(Rule.VariableNames.DocumentName, Rule.Conditions.Equals, "annual report", true)]
        [InlineData(Rule.VariableNames.DocumentName, Rule.Conditions.DoesNotEqual, "annual report", false)]
        [InlineData(Rule.VariableNames.TotalPages, Rule.Conditions.GreaterThan, "4", true)]
        [InlineData(Rule.VariableNames.TotalPages, Rule.Conditions.LessThanOrEqual, "4", false)]
        [InlineData(Rule.VariableNames.TotalPages, Rule.Conditions.Equals, "5", true)]
        [InlineData(Rule.VariableNames.Color, Rule.Conditions.IsFalse, "", false)]
        public void RulesTestEachKindOfCondition(Rule.VariableNames variable, Rule.Conditions condition, string value, bool expected)
        {
            var rule = new Rule { VariableName = variable, Condition = condition, Value = value };
            Assert.Equal(expected, rule.Test(Job("Annual Report", pages: 5)));
        }

        /// <summary>
        /// Covers a text condition on a number, a numeric condition on text, a value that cannot be
        /// parsed, a bool condition on text, and PaperSize, which Job never sets.
        /// </summary>
        [Theory]
        [InlineData(Rule.VariableNames.TotalPages, Rule.Conditions.StartsWith, "1")]
        [InlineData(Rule.VariableNames.DocumentName, Rule.Conditions.GreaterThan, "1")]
        [InlineData(Rule.VariableNames.TotalPages, Rule.Conditions.GreaterThan, "many")]
        [InlineData(Rule.VariableNames.DocumentName, Rule.Conditions.IsTrue, "")]
        [InlineData(Rule.VariableNames.PaperSize, Rule.Conditions.Equals, "1")]
        public void RulesRefuseWrongTypesAndMissingVariables(Rule.VariableNames variable, Rule.Conditions condition, string value)
        {
            var rule = new Rule { VariableName = variable, Condition = condition, Value = value };
            Assert.Throws<ApplicationException>(() => rule.Test(Job()));
        }

        /// <summary>
        /// Both rules test the same user and cannot both hold, so All never runs the child and Any
        /// does.
        /// </summary>
        [Theory]
        [InlineData(Rules.Applies.All, false)]
        [InlineData(Rules.Applies.Any, true)]
        public void ConditionRunsChildrenWhenItsRulesApply(Rules.Applies apply, bool runs)
        {
            var probe = new Probe();
            var conditional = new Conditional { Children = { probe } };
            conditional.Rules.Apply = apply;
            conditional.Rules.RulesCollection.Add(new Rule { VariableName = Rule.VariableNames.UserName, Condition = Rule.Conditions.Equals, Value = "alice" });
            conditional.Rules.RulesCollection.Add(new Rule { VariableName = Rule.VariableNames.UserName, Condition = Rule.Conditions.Equals, Value = "bob" });

            conditional.Run(Job());

            Assert.Equal(runs ? 1 : 0, probe.Ran.Count);
        }

        [Fact]
        public void RunnerRetriesThenFails()
        {
            // With a zero interval the test runs without waiting. The recovering probe fails twice
            // and then runs once; the failing probe gives up after three failures, which are
            // collected into one AggregateException.
            var retry = new Retry { RetryOnFailure = true, MaximumRetries = 3, TimeBetweenRetries = new Interval(0, Interval.UnitOfMeasure.Seconds) };
            var recovers = new Probe { Failures = 2, Retry = retry };
            var fails = new Probe { Failures = 5, Retry = retry };

            Runner.Run(new List<PersistentObject> { recovers }, Job());
            var ex = Assert.Throws<AggregateException>(() => Runner.Run(new List<PersistentObject> { fails }, Job()));

            Assert.Single(recovers.Ran);
            Assert.Equal(3, ex.InnerExceptions.Count);
        }

        [Fact]
        public void RunnerHonoursSkipNextActionAndAbortJob()
        {
            var first = new Probe();
            var skipped = new Probe();
            var third = new Probe();
            var context = Job();
            // The flag skips only the action that follows, so the second probe still runs.
            context.SetValue("SkipNextAction", true);
            Runner.Run(new List<PersistentObject> { skipped, first }, context);
            // AbortJob stays in the context and stops every action in a later run as well.
            context.SetValue("AbortJob", true);
            Runner.Run(new List<PersistentObject> { third }, context);

            Assert.Empty(skipped.Ran);
            Assert.Single(first.Ran);
            Assert.Empty(third.Ran);
        }

        [Fact]
        public void FailoverSkipsUnavailableAndFailingActions()
        {
            var unavailable = new Probe { Available = false, Title = "off" };
            var failing = new Probe { Failures = 1, Title = "broken" };
            var working = new Probe { Title = "good" };
            var context = Job();

            // Tried in order: the unavailable probe is never run, the failing one throws once, and
            // LastPrinter takes the title of the probe that succeeded.
            new Failover { Children = { unavailable, failing, working } }.Run(context);

            Assert.Empty(unavailable.Ran);
            Assert.Single(working.Ran);
            Assert.Equal("good", context.GetValue("LastPrinter"));
        }

        /// <summary>
        /// Four jobs over three probes, so both algorithms wrap round to the first probe on the
        /// fourth job.
        /// </summary>
        [Theory]
        [InlineData(Algorithm.RoundRobin, new[] { 0, 1, 2, 0 })]
        [InlineData(Algorithm.TotalLoad, new[] { 0, 1, 2, 0 })]
        public void LoadBalancingSpreadsJobs(Algorithm algorithm, int[] expected)
        {
            var probes = Enumerable.Range(0, 3).Select(i => new Probe { Title = "p" + i }).ToList();
            var balancer = new LoadBalancing { Algorithm = algorithm, Children = probes.Cast<PersistentObject>().ToList() };

            var used = new List<int>();
            foreach (var user in new[] { "a", "b", "c", "d" })
            {
                var context = Job(user: user);
                balancer.Run(context);
                // Matches by title, so the probe titles must be distinct.
                used.Add(probes.FindIndex(p => p.Title == (string)context.GetValue("LastPrinter")));
            }

            Assert.Equal(expected, used);
        }

        [Fact]
        public void LoadBalancingRandomUsesOnlyAvailableEmptyQueues()
        {
            var busy = new Probe { Busy = true };
            var off = new Probe { Available = false };
            var free = new Probe();
            // Only the available probe with no jobs can be chosen, so all five jobs land on it.
            var balancer = new LoadBalancing { Algorithm = Algorithm.Random, Children = { busy, off, free } };

            for (var i = 0; i < 5; i++)
                balancer.Run(Job());

            Assert.Equal(5, free.Ran.Count);
        }

        [Fact]
        public void LoadBalancingRemembersTheUser()
        {
            var probes = new[] { new Probe(), new Probe() };
            var balancer = new LoadBalancing { UseSamePrinter = true, Children = probes.Cast<PersistentObject>().ToList() };

            // Both jobs from alice go to the same probe, and bob's job goes to the other.
            balancer.Run(Job(user: "alice"));
            balancer.Run(Job(user: "alice"));
            balancer.Run(Job(user: "bob"));

            Assert.Equal(2, probes[0].Ran.Count);
            Assert.Single(probes[1].Ran);
        }

        [Fact]
        public void DirectReprintSendsTheJobsNameAndUserOverLpr()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var data = new MemoryStream())
                {
                    client.GetStream().Write(new byte[4], 0, 4); // accepts each of the four steps
                    client.GetStream().CopyTo(data);
                    return Encoding.ASCII.GetString(data.ToArray());
                }
            });
            var job = Job("Quarterly Sales", "dave");
            // The print data is passed under "_stream".
            job.SetValue("_stream", new MemoryStream(Encoding.ASCII.GetBytes("lpr data")));
            new DirectReprint { Mode = DirectReprint.PrintMode.LPR, Host = "localhost", Port = ((IPEndPoint)listener.LocalEndpoint).Port, PrinterName = "queue" }.Run(job);
            // By the time Run returns, the server task has read until the client closed.
            listener.Stop();

            // In the LPR control file, the P line carries the user and the N line carries the job
            // name.
            Assert.Contains("\nPdave\n", received.Result);
            Assert.Contains("\nNQuarterly Sales\n", received.Result);
            Assert.EndsWith("lpr data\0", received.Result);
        }

        [Fact]
        public void RunProgramPipesThePrintFileAndAllItsOutput()
        {
            var job = Job();
            job.SetValue("_stream", new MemoryStream());
            // About 1.3 MB of output, far more than a pipe holds, so it must be read while the
            // program runs. The exit code 3 does not throw and is stored in ExitCode.
            new RunProgram { Program = "/bin/sh", Parameters = "-c \"seq 1 200000; exit 3\"", Timeout = 0, PipeStdOutTo = PipeStdOut.Variable, VariableName = "Numbers" }.Run(job);
            Assert.Equal(string.Join(Environment.NewLine, Enumerable.Range(1, 200000)), job.GetValue("Numbers"));
            Assert.Equal(3, job.GetValue("ExitCode"));

            var printFile = new MemoryStream();
            // A 1 MiB print file is piped in while the output is read back into the same stream.
            // The 30-second wait turns a stuck pipe into a test failure.
            printFile.Write(Encoding.ASCII.GetBytes(new string('x', 1 << 20)), 0, 1 << 20);
            job.SetValue("_stream", printFile);
            var run = Task.Run(() => new RunProgram { Program = "/usr/bin/tr", Parameters = "x y", PipePFToStdin = true, PipeStdOutTo = PipeStdOut.PrintFile }.Run(job));
            Assert.True(run.Wait(30000));
            Assert.Equal(new string('y', 1 << 20), Encoding.ASCII.GetString(printFile.ToArray()));
        }

        [Fact]
        public void SendMailFailsWhenTheServerCannotBeReached()
        {
            var job = Job();
            // Nothing listens on the free port, so the connection fails and SmtpException is
            // thrown.
            new Options { SMTPHost = "127.0.0.1", SMTPPort = ConfigurationTests.FreePort() }.FillContext(job);
            Assert.Throws<System.Net.Mail.SmtpException>(() => new SendMail { To = "a@example.com", From = "b@example.com" }.Run(job));
        }
    }
}
