using System;

namespace Model.ActiveScripting
{
	/// <summary>
	/// The message reads "source: description at line N, column M".
	/// </summary>
	public sealed class ScriptException : Exception
	{
		public ScriptException(uint lineNumber, int position, string description, string source)
			:base
			(
				String.Format("{0}: {1} at line {2}, column {3}",
				source, description, lineNumber, position)
			)
		{
			LineNumber = lineNumber;
			Position = position;
			// This sets the inherited Exception.Source.
			Source = source;
			Description = description;
		}

		public string Description { get; set; }
		public int Position { get; set; }
		public uint LineNumber { get; set; }
	}
}
