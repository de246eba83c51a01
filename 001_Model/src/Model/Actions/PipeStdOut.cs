using System.ComponentModel;

namespace Model.Actions
{
    public enum PipeStdOut
    {
        [Description("Nothing")] Null,
        [Description("Log")] Log,
        [Description("Variable")] Variable,
        [Description("Print file")] PrintFile
    }

    public enum PipeStdError
    {
        [Description("Nothing")] Null,
        [Description("Log")] Log
    }
}
