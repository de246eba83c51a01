/*
 * Holds one value; when that value is a System.Lazy, reading Value returns the lazy's evaluated
 * result instead of the wrapper.
 */
using System;

namespace Model
{
    public class Variable
    {
        private dynamic _value;

        public object Value
        {
            get => UnPeelLazy();
            set => _value = value;
        }

        public Variable(object value)
        {
            _value = value;
        }

        private object UnPeelLazy()
        {
            if (_value == null)
            {
                return null;
            }

            // The lazy is detected by its type name, and .Value is read dynamically, which forces
            // evaluation on the first read.
            return _value.GetType().FullName.StartsWith("System.Lazy")
                ? _value.Value
                : _value;
        }
    }
}
