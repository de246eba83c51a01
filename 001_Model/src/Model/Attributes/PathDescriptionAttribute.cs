/*
 * Attribute holding one description string, fixed when it is declared.
 */
using System;

namespace Model.Attributes
{
	public class PathDescriptionAttribute : Attribute
	{
		public readonly string Description;

		public PathDescriptionAttribute(string description)
		{
			Description = description;
		}
	}
}
