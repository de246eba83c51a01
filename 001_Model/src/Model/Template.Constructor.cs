using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Model
{
    public partial class Template
    {
        /// <summary>
        /// Builds the parse tree and the filter table. Each filter receives the piped value and its
        /// parameter list.
        /// </summary>
        public Template(string template)
        {
            // A null template is treated as an empty one.
            _compiled = Parser.Parse(template ?? String.Empty);
            // Keys are the filter names used in the template and match case-sensitively. trim,
            // lower and upper bind at run time, so a non-string value fails there. "null" returns
            // its input unchanged. The i-prefixed filters ignore case in the current culture,
            // while the others are case-sensitive. The date filters require a DateTime. dayofweek
            // returns a number, Sunday being 0. filename and filenamewithoutextension convert the
            // value to a string first.
            Filters = new Dictionary<string, Func<object, List<object>, object>>
            {
                ["trim"] = (dynamic variable, List<object> parameters) => variable.Trim(),
                ["lower"] = (dynamic variable, List<object> parameters) => variable.ToLower(),
                ["upper"] = (dynamic variable, List<object> parameters) => variable.ToUpper(),
                ["string"] = (dynamic variable, List<object> parameters) => variable.ToString(),
                ["substring"] = OnSubString,
                ["truncate"] = OnTruncate,
                ["title"] = OnTitle,
                ["null"] = (variable, parameter) => variable,
                ["dateformat"] = OnDateFormat,
                ["pad"] = OnPad,
                ["starts_with"] = (dynamic variable, List<object> parameter) =>
                    StartsWith(variable, parameter, StringComparison.CurrentCulture),
                ["istarts_with"] = (dynamic variable, List<object> parameter) =>
                    StartsWith(variable, parameter, StringComparison.CurrentCultureIgnoreCase),
                ["ends_with"] = (dynamic variable, List<object> parameter) =>
                    EndsWith(variable, parameter, StringComparison.CurrentCulture),
                ["iends_with"] = (dynamic variable, List<object> parameter) =>
                    EndsWith(variable, parameter, StringComparison.CurrentCultureIgnoreCase),
                ["contains"] = (dynamic variable, List<object> parameter) =>
                    Contains(variable, parameter, StringComparison.CurrentCulture),
                ["icontains"] = (dynamic variable, List<object> parameter) =>
                    Contains(variable, parameter, StringComparison.CurrentCultureIgnoreCase),
                ["matches"] = (dynamic variable, List<object> parameter) =>
                    Matches(variable, parameter, RegexOptions.None),
                ["imatches"] = (dynamic variable, List<object> parameter) =>
                    Matches(variable, parameter, RegexOptions.IgnoreCase),
                ["replace"] = (dynamic variable, List<object> parameters) =>
                    Replace(variable, parameters),
                ["day"] = (dynamic variable, List<object> parameters) =>
                    CastTo<DateTime>(variable, "The variable passed to filter day must of type DateTime").Day,
                ["dayofweek"] = (dynamic variable, List<object> parameters) =>
                    (int)CastTo<DateTime>(variable, "The variable passed to filter dayofweek must of type DateTime").DayOfWeek,
                ["dayofyear"] = (dynamic variable, List<object> parameters) =>
                    CastTo<DateTime>(variable, "The variable passed to filter dayofyear must of type DateTime").DayOfYear,
                ["millisecond"] = (dynamic variable, List<object> parameters) =>
                    CastTo<DateTime>(variable, "The variable passed to filter millisecond must of type DateTime").Millisecond,
                ["minute"] = (dynamic variable, List<object> parameters) =>
                    CastTo<DateTime>(variable, "The variable passed to filter minute must of type DateTime").Minute,
                ["hour"] = (dynamic variable, List<object> parameters) =>
                    CastTo<DateTime>(variable, "The variable passed to filter hour must of type DateTime").Hour,
                ["month"] = (dynamic variable, List<object> parameters) =>
                    CastTo<DateTime>(variable, "The variable passed to filter month must of type DateTime").Month,
                ["second"] = (dynamic variable, List<object> parameters) =>
                    CastTo<DateTime>(variable, "The variable passed to filter second must of type DateTime").Second,
                ["ticks"] = (dynamic variable, List<object> parameters) =>
                    CastTo<DateTime>(variable, "The variable passed to filter ticks must of type DateTime").Ticks,
                ["year"] = (dynamic variable, List<object> parameters) =>
                    CastTo<DateTime>(variable, "The variable passed to filter year must of type DateTime").Year,
                ["stripinvalidpathcharacters"] = (dynamic variable, List<object> parameters) =>
                    StripInvalidPathCharacters(variable),
                ["stripslashes"] = (dynamic variable, List<object> parameters) =>
                    StripSlashes(variable),
                ["filename"] = (dynamic variable, List<object> parameters) =>
                    Path.GetFileName(variable.ToString()),
                ["filenamewithoutextension"] = (dynamic variable, List<object> parameters) =>
                    Path.GetFileNameWithoutExtension(variable.ToString()),
            };
        }
    }
}
