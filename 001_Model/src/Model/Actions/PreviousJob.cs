using System;

namespace Model.Actions
{
    /// <summary>The action of a load balancing pool that a user's last job went to, and when.</summary>
    public class PreviousJob
    {
        public int printerIndex;
        public DateTime When;
    }
}
