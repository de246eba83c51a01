/*
 * Appends template tree nodes to the output, either piping a literal string through named filters
 * or resolving a variable against a context.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Templates
{
    public partial class Template
    {
        /// <summary>
        /// Lookups lowercase the filter name, so only lowercase keys can ever match.
        /// </summary>
        public Dictionary<string, Func<dynamic, List<dynamic>, dynamic>> Filters { get; }

        private void MergeString(StringBuilder result, TreeNode variableNode)
        {
            string resultString = (string)variableNode.Value;
            // Filters run in child order, each taking the previous filter's result.
            foreach (TreeNode filterNode in variableNode.Children)
            {
                // A filter node's own child nodes supply its arguments.
                List<dynamic> arguments = filterNode.Children.Select(x => x.Value).ToList();
                if (Filters.ContainsKey(filterNode.Value.ToLower()))
                {
                    resultString = Filters[filterNode.Value.ToLower()](resultString, arguments);
                }
                else
                {
                    // An unknown filter aborts the merge, so nothing is appended for this node.
                    throw new ApplicationException("Filter " + filterNode.Value + " not implemented.");
                }
            }
            result.Append(resultString);
        }

        private void MergeVariable(IContext context, StringBuilder result, TreeNode variableNode)
        {
            result.Append(ResolveVariable(context, variableNode));
        }
    }
}
