/*
 * Template filters that take a dynamic value, work on its ToString form and return either a new
 * string or a bool. Each filter that takes parameters checks their count and runtime types first
 * and throws ApplicationException if they don't fit. The caller passes in the RegexOptions or
 * StringComparison, so one method can serve both case-sensitive and case-insensitive forms of a
 * filter.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Model
{
    public partial class Template
    {
        private object StripSlashes(dynamic variable)
        {
            string value = variable.ToString();
            if (value == null) return null;

            // Drops every backslash and forward slash wherever they occur, so "a/b\\c" becomes
            // "abc".
            return value.Where(c => c != '\\' && c != '/').Aggregate(new StringBuilder(), (builder, c) => builder.Append(c)).ToString();
        }

        private object StripInvalidPathCharacters(dynamic variable)
        {
            string value = variable.ToString();
            if (value == null) return null;

            // Keeps a character only if it is in neither the invalid path set nor the invalid file
            // name set, so separators such as '/' are removed too.
            return value.Where(c => !Path.GetInvalidPathChars().Contains(c) && !Path.GetInvalidFileNameChars().Contains(c)).Aggregate(new StringBuilder(), (builder, c) => builder.Append(c)).ToString();
        }

        private object Replace(dynamic variable, List<dynamic> parameters)
        {
            if (parameters.Count != 2 || (!(parameters[0] is string)) || !(parameters[1] is string)) throw new ApplicationException("replace filter requires two string parameters");

            // string.Replace swaps every occurrence, not just the first, and throws if the search
            // string is empty.
            return variable.ToString().Replace((string)parameters[0], (string)parameters[1]);
        }

        private object Matches(dynamic variable, List<dynamic> parameters, RegexOptions options)
        {
            if (parameters.Count != 1 || (!(parameters[0] is string))) throw new ApplicationException("matches filter requires one string parameter.");

            // The parameter is treated as a regex pattern, and the match is not anchored, so "b+"
            // matches "abbc".
            return Regex.IsMatch(variable.ToString(), parameters[0], options);
        }

        private object Contains(dynamic variable, List<dynamic> parameters, StringComparison comparison)
        {
            if (parameters.Count != 1 || (!(parameters[0] is string))) throw new ApplicationException("contains filter requires one string parameter.");

            // An empty search string is found at index 0, so it yields true.
            return variable.ToString().IndexOf(parameters[0], comparison) != -1;
        }

        private object StartsWith(dynamic o, List<dynamic> parameters, StringComparison comparison)
        {
            if (parameters.Count != 1 || (!(parameters[0] is string))) throw new ApplicationException("starts_with filter requires one string parameter.");

            return o.ToString().StartsWith(parameters[0], comparison);
        }

        private object EndsWith(dynamic o, List<dynamic> parameters, StringComparison comparison)
        {
            if (parameters.Count != 1 || (!(parameters[0] is string))) throw new ApplicationException("ends_with filter requires one string parameter.");

            return o.ToString().EndsWith(parameters[0], comparison);
        }

        private object OnTitle(dynamic variable, List<dynamic> parameter)
        {
            var builder = new StringBuilder();

            bool first = true;

            foreach (char c in variable.ToString())
            {
                // A character is upper-cased if it is the first one or follows whitespace, and
                // every other character is lower-cased, so "hELLO wORLD" becomes "Hello World".
                builder.Append(first ? char.ToUpper(c) : char.ToLower(c));
                first = char.IsWhiteSpace(c);
            }

            return builder.ToString();
        }

        private object OnTruncate(dynamic variable, List<dynamic> parameters)
        {
            if (parameters.Count != 1 || (!(parameters[0] is int))) throw new ApplicationException("truncate filter requires one integer parameter to specify the length.");

            dynamic str = variable.ToString();
            dynamic length = parameters[0];

            // Clamps the length to the string's length, so "hello" with 10 gives "hello" and with
            // 3 gives "hel". A negative length makes Substring throw.
            if (length >= str.Length) length = str.Length;
            return str.Substring(0, length);
        }
    }
}
