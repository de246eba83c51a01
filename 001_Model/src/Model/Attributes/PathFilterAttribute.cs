/*
 * Attribute holding one filter string, fixed when it is declared.
 */
using System;

namespace Model.Attributes
{
	 public class PathFilterAttribute : Attribute
	{
		public readonly string Filter;

		public PathFilterAttribute(string filter)
		{
			Filter = filter;
		}
	}
}
