/*
 * Attribute carrying no data; only its presence on a member matters.
 */
using System;

namespace Model.Attributes
{
	public class MultiLineAttribute : Attribute
	{
		public MultiLineAttribute()
        {
		}
    }
}
