/*
 * Holds the template's readonly compiled tree and a string-keyed table of filter functions.
 */
using System;
using System.Collections.Generic;

namespace Templates
{
    public partial class Template
    {
        private readonly TreeNode _compiled;
        public Dictionary<string, Func<object, List<object>, object>> Filters { get; }
    }
}
