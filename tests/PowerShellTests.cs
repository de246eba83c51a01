/*
 * Runs PowerShell scripts against a job Context, both as an action and from inside a template tag
 * and a rule. The scripts see the job's values as $JobInfo and the context itself as $context.
 */
using Model;
using Model.Actions;
using Model.Actions.Support;
using Model.RulesEngine;
using Xunit;

namespace Tests
{
    public class PowerShellTests
    {
        [Fact]
        public void ScriptReadsAndChangesTheJob()
        {
            var context = new Context();
            context.SetValue("DocumentName", "DN", "report");
            context.SetValue("Copies", 2);

            // With Copies at 2, Checked becomes true. The upper-cased document name is read back
            // through its alias DN, so both names must reach the same value.
            new PowerShellAction { Code = "$JobInfo.DocumentName = $JobInfo.DocumentName.ToUpper(); $context.SetValue('Checked', $JobInfo.Copies -gt 1); $JobInfo.AbortJob = $true" }.Run(context);

            Assert.Equal("REPORT", context.GetValue("DN"));
            Assert.True(context.GetValue("Checked"));
            Assert.True(context.GetValue("AbortJob"));
        }

        [Fact]
        public void TemplateTagAndRuleUseTheScriptsResult()
        {
            var context = new Context();
            context.SetValue("Copies", 3);

            Assert.Equal("n=6 copies", Template.Merge(context, "n=?% PowerShell('$JobInfo.Copies * 2') %? copies"));
            Assert.True(new Rule { VariableName = Rule.VariableNames.PowerShell, Condition = Rule.Conditions.IsTrue, Value = "$JobInfo.Copies -eq 3" }.Test(context));
            // A script whose result is text rather than true or false makes the rule's Test throw.
            Assert.Throws<System.ApplicationException>(() => new Rule { VariableName = Rule.VariableNames.PowerShell, Condition = Rule.Conditions.IsTrue, Value = "'text'" }.Test(context));
        }
    }
}
