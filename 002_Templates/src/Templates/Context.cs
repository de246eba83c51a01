/*
 * Holds template values in a case-insensitive scope chained to a parent: lookups search this
 * dictionary, walk dotted paths into nested dictionaries, fall back to ParentScope on null and
 * evaluate Lazy values on read.
 */
using System;
using System.Collections.Generic;

namespace Templates
{
    public class Context : IContext
    {
        public Context ParentScope;
        public Dictionary<string, object> Dictionary = new Dictionary<string, object>();

        public Context() { }
        public Context(Context parentScope)
        {
            this.ParentScope = parentScope;
        }

        public void SetValue(string path, object value)
        {
            // Keys are lowercased, matching the lowercasing done in GetValue.
            Dictionary[path.ToLower()] = value;
        }

        public void SetValue(string path, string alias, dynamic value)
        {
            this.SetValue(path, value);
            this.SetValue(alias, value);
        }

        public object GetValue(string path)
        {
            // A local null, whether stored or missing, falls through to the parent chain.
            return UnPeelLazy(GetLocalValue(path.ToLower(), this.Dictionary) ?? this.GetParentValue(path));
        }

        private object GetParentValue(string path)
        {
            return this.ParentScope?.GetValue(path);
        }

        private static dynamic GetLocalValue(string path, IDictionary<string, dynamic> dict)
        {
            // Splits only at the first dot, so "user.name.first" gives "user" and "name.first",
            // one level per recursion.
            var pathParts = path.Split(new[] { '.' }, 2);
            if (pathParts.Length > 1)
            {
                return GetLocalChildValue(dict, pathParts);
            }
            return dict.ContainsKey(path) ? dict[path] : null;
        }

        private static dynamic GetLocalChildValue(IDictionary<string, dynamic> dict, string[] pathParts)
        {
            if (dict.ContainsKey(pathParts[0]))
            {
                // The unwrapped child is treated as a dictionary whose keys must be lowercase,
                // since the remaining path already is.
                return GetLocalValue(pathParts[1], UnPeelLazy(dict[pathParts[0]]));
            }
            return null;
        }

        private static dynamic UnPeelLazy(dynamic val)
        {
            if (val == null)
            {
                return null;
            }

            // Recognises Lazy by type name; reading Value runs its factory on first access.
            if (val.GetType().FullName.StartsWith("System.Lazy"))
            {
                return val.Value;
            }
            return val;
        }
    }

}
