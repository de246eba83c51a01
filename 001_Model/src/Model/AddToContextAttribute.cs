/*
 * Attribute that carries a single flag, Add, which defaults to true.
 */
using System;

namespace Model
{
    public class AddToContextAttribute : Attribute
    {
        public bool Add { get; }

        public AddToContextAttribute(bool add = true)
        {
            Add = add;
        }
    }
}
