/*
 * Log target that writes each message as one line to standard output.
 */
using System;
using Model.Logging;

namespace Model
{
  public class ConsoleLogger : ILogTarget
  {
    public void LogMessage(string message)
    {
      Console.WriteLine(message);
    }
  }
}
