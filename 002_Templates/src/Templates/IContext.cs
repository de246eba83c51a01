/*
 * Declares how values are read and stored by key, with an alias overload.
 */
using Newtonsoft.Json;

namespace Templates
{
    public interface IContext
    {
        object GetValue(string key);
        void SetValue(string key, object value);
        void SetValue(string key, string alias, object value);
    }
}
