using Model.Actions;
using System.Collections.Generic;

namespace Model
{
    public interface IAction : ITreeObject, IObjectWithIcon
    {
        void Run(Context context);
    }

    public interface IRetryableAction
    {
        Retry Retry { get; set; }
    }

    public interface IWaitableAction
    {
        int GetWaitTime();
        void TimeoutRun();
    }

    public interface IStatus
    {
        Status GetStatus(Context context);
    }

    public class Status
    {
        public bool Available { get; set; }
        public string Message { get; set; }
    }

    public interface ICountableJobs
    {
        bool HasJobs();
    }

    public interface ITrigger : ITreeObject, IObjectWithIcon
    {
        void Accumulate();
        bool IsTriggered(IEnumerable<Context> contexts);
        void Reset();
        int GetWaitTime();
    }

    public interface IAttachment : ITreeObject, IObjectWithIcon
    {
        System.Net.Mail.Attachment Prepare(Context context);
    }
}
