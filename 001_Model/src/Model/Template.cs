/*
 * Appends a variable node's rendered text to a StringBuilder. MergeString runs the node's own
 * value through its child filters in order, finding each filter by its lowercased name in Filters.
 * MergeVariable appends whatever ResolveVariable returns for the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Model
{
    public partial class Template
    {
        public Dictionary<string, Func<dynamic, List<dynamic>, dynamic>> Filters { get; }

        private void MergeString(StringBuilder result, ParseTreeNode variableNode)
        {
            var tempResult = (string)variableNode.Value;
            foreach (var filter in variableNode.Children)
            {
                // Each child of a filter node supplies one argument value.
                var args = filter.Children.Select(x => x.Value).ToList();
                if (Filters.ContainsKey(filter.Value.ToLower()))
                {
                    tempResult = Filters[filter.Value.ToLower()](tempResult, args);
                }
                else
                {
                    // An unknown filter throws before anything is appended, so no partial output
                    // is written for this node.
                    throw new ApplicationException("Filter " + filter.Value + " not implemented.");
                }
            }

            result.Append(tempResult);
        }

        private void MergeVariable(Context context, StringBuilder result, ParseTreeNode variableNode)
        {
            result.Append(ResolveVariable(context, variableNode));
        }
    }
}
