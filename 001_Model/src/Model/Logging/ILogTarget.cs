namespace Model.Logging
{
    public interface ILogTarget
    {
        void LogMessage(string message);
    }

    public enum Level
    {
        Trace,
        Info,
        Warning,
        Error
    }
}
