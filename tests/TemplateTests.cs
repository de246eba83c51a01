/*
 * Renders templates against a fixed job Context with Template.Merge. The templates cover variables
 * with filters, if and for blocks, comments and unknown names, as well as the ApplicationException
 * messages for bad filters and mismatched types.
 */
using System;
using Model;
using Xunit;

namespace Tests
{
    public class TemplateTests
    {
        /// <summary>
        /// The name is padded with spaces so that trim has an effect, TotalPages is 12, and Pages
        /// is a three-element array for the for loop.
        /// </summary>
        private static Context JobContext()
        {
            var context = new Context();
            context.SetValue("DocumentName", "DN", "  Annual Report  ");
            context.SetValue("TotalPages", 12);
            context.SetValue("PrintDate", new DateTime(2026, 3, 4, 5, 6, 7));
            context.SetValue("Pages", new[] { 1, 2, 3 });
            return context;
        }

        /// <summary>
        /// Worked results: 12 padded to width 4 with '0' gives 0012, and 12 &gt; 10 and !false
        /// gives big. The lower-case alias dn resolves like DocumentName, and a comment vanishes,
        /// leaving "a " before "b".
        /// </summary>
        [Theory]
        [InlineData("Doc: ?? DocumentName | trim | upper ??.", "Doc: ANNUAL REPORT.")]
        [InlineData("?? dn | trim | substring 0, 6 ??", "Annual")]
        [InlineData("?? TotalPages | pad 4, '0' ??", "0012")]
        [InlineData("?? PrintDate | dateformat 'yyyyMMdd' ??-?? PrintDate | year ??", "20260304-2026")]
        [InlineData("?? 'a/b\\\\c' | stripslashes ??", "abc")]
        [InlineData("?% if TotalPages > 10 and !false %?big?% else %?small?% endif %?", "big")]
        [InlineData("?% if DocumentName | trim == 'x' %?yes?% else %?no?% endif %?", "no")]
        [InlineData("?% for p in Pages %?[?? p ??]?% endfor %?", "[1][2][3]")]
        [InlineData("a ?# a comment #?b", "a b")]
        [InlineData("[?? NoSuchVariable ??]", "[]")]
        public void MergesVariablesFiltersAndTags(string template, string expected)
        {
            Assert.Equal(expected, Template.Merge(JobContext(), template));
        }

        /// <summary>
        /// Each case compares the exact message text, so changing a message in the template engine
        /// breaks these cases.
        /// </summary>
        [Theory]
        [InlineData("?? DocumentName | nosuchfilter ??", "Filter nosuchfilter not implemented.")]
        [InlineData("?? DocumentName | truncate 'x' ??", "truncate filter requires one integer parameter to specify the length.")]
        [InlineData("?? DocumentName | dateformat 'yyyy' ??", "The variable passed to filter dateformat must of type DateTime")]
        [InlineData("?% if TotalPages == 'x' %?a?% endif %?", "Equality operands must be of the same type.")]
        public void ReportsFilterAndTypeErrors(string template, string message)
        {
            var ex = Assert.Throws<ApplicationException>(() => Template.Merge(JobContext(), template));
            Assert.Equal(message, ex.Message);
        }

        /// <summary>
        /// These cases only require that merging fails, whatever the exception type.
        /// </summary>
        [Theory]
        [InlineData("?% endif %?")]
        [InlineData("?? $ ??")]
        public void RefusesBadTags(string template)
        {
            Assert.ThrowsAny<Exception>(() => Template.Merge(JobContext(), template));
        }
    }
}
