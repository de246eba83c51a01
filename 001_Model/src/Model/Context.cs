/*
 * Scoped variable store. Names are lowercased, and lookups fall back through ParentScope. A dotted
 * path in GetValue walks nested Dictionary<string, object> values.
 */
using System.Collections.Generic;
using System.Linq;

namespace Model
{
    public class Context
    {
        public Context ParentScope;
        public readonly Dictionary<string, Variable> Dictionary = new Dictionary<string, Variable>();

        public Context(Context parentScope = null)
        {
            ParentScope = parentScope;
        }

        /// <summary>
        /// Stores under the whole lowercased path as the key, in the nearest scope that defines the
        /// path's first segment, or in this scope if none does.
        /// </summary>
        public void SetValue(string path, object value)
        {
            path = path.ToLower();
            var context = GetContextForPath(path);
            if (context == null || context == this)
            {
                Dictionary[path] = new Variable(value);
            }
            else
            {
                context.SetValue(path, value);
            }
        }

        public void SetValue(string path, string alias, object value)
        {
            SetValue(path, value);
            SetValue(alias, value);
        }

        /// <summary>
        /// Unlike SetValue, this never writes to a parent scope. It throws if the name already
        /// exists in this scope, even though a parent may hold the same name.
        /// </summary>
        public void CreateLocalValue(string path, object value)
        {
            path = path.ToLower();
            if (Dictionary.ContainsKey(path))
            {
                throw new System.ApplicationException("Variable already exists locally: " + path);
            }

            Dictionary[path] = new Variable(value);
        }

        /// <summary>
        /// For "order.customer.name", it finds "order" in this scope or the nearest parent, then
        /// descends through "customer" and "name". Nested keys must already be lowercase. The
        /// result is null when no scope holds the first segment, and an exception is thrown when a
        /// nested segment is missing.
        /// </summary>
        public dynamic GetValue(string path)
        {
            var parts = path.ToLower().Split('.');
            if (parts.Length == 0)
            {
                throw new System.ApplicationException("Variable not found: " + path);
            }
            if (!Dictionary.ContainsKey(parts[0]))
            {
                return ParentScope?.GetValue(path);
            }

            var value = Dictionary[parts[0]].Value;
            while (parts.Length > 1)
            {
                if (!(value is Dictionary<string, object> dictionary) || !dictionary.ContainsKey(parts[1]))
                {
                    throw new System.ApplicationException("Variable not found: " + path);
                }
                value = dictionary[parts[1]];
                parts = parts.Skip(1).ToArray();
            }
            return value;
        }

        private Context GetContextForPath(string path)
        {
            var parts = path.ToLower().Split('.');
            if (parts.Length == 0)
            {
                return null;
            }
            if (Dictionary.ContainsKey(parts[0]))
            {
                return this;
            }
            return ParentScope?.GetContextForPath(path);
        }
    }
}
