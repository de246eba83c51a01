/*
 * Renders a template by walking its compiled parse tree against a context into a string builder.
 * Each variable is looked up in the context and then passed through its filters in order. The
 * filter methods here check their parameters and throw ApplicationException on bad input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Model
{
    public partial class Template
    {
        /// <summary>
        /// Builds a new Template on every call; keep an instance when the same template is merged
        /// often.
        /// </summary>
        public static string Merge(Context context, string template)
        {
            return new Template(template).Merge(context);
        }

        public string Merge(Context context)
        {
            var result = new StringBuilder();
            Merge(context, result, _compiled);
            return result.ToString();
        }

        private object ResolveVariable(Context context, ParseTreeNode variableNode)
        {
            // Each child of a variable node is a filter, and each filter's children hold its
            // literal arguments. Names match case-insensitively through lowercasing, and each
            // filter's output feeds the next filter.
            var value = context.GetValue((string)variableNode.Value);
            foreach (var filter in variableNode.Children)
            {
                var name = ((string)filter.Value).ToLower();
                if (!Filters.ContainsKey(name))
                    throw new ApplicationException("Filter " + filter.Value + " not implemented.");
                value = Filters[name](value, filter.Children.Select(x => (object)x.Value).ToList());
            }

            return value;
        }

        private object OnSubString(dynamic variable, List<dynamic> parameters)
        {
            if (parameters.Count < 1 || parameters.Count > 2 || !parameters.All(p => p is int))
                throw new ApplicationException("substring filter requires one or two integer parameters, the start and the length.");

            string str = variable.ToString();
            // The start is clamped to the length, so an oversized start gives an empty string. For
            // example, "abcdef" with 4 and 10 gives "ef". A negative start or length still throws.
            int start = Math.Min(parameters[0], str.Length);
            return parameters.Count == 1 ? str.Substring(start) : str.Substring(start, Math.Min(parameters[1], str.Length - start));
        }

        private object OnDateFormat(dynamic variable, List<dynamic> parameters)
        {
            if (parameters.Count != 1 || !(parameters[0] is string))
                throw new ApplicationException("dateformat filter requires one string parameter to specify the format.");

            return CastTo<DateTime>(variable, "The variable passed to filter dateformat must of type DateTime").ToString((string)parameters[0]);
        }

        private object OnPad(dynamic variable, List<dynamic> parameters)
        {
            if (parameters.Count < 1 || parameters.Count > 2 || !(parameters[0] is int) || (parameters.Count == 2 && !(parameters[1] is string && parameters[1].Length == 1)))
                throw new ApplicationException("pad filter requires the length and optionally a single character string to pad with.");

            var padding = parameters.Count == 2 ? ((string)parameters[1])[0] : ' ';
            // Pads on the left, so 42 with 5 and "0" gives "00042"; a value that is already longer
            // is left intact.
            return variable.ToString().PadLeft((int)parameters[0], padding);
        }

        private static T CastTo<T>(object variable, string message)
        {
            if (variable is T value)
                return value;
            throw new ApplicationException(message);
        }
    }
}
