using Model.Actions.Algorithms;
using Model.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace Model.Actions
{
    /// <summary>
    /// Distribute work among alternatives.
    /// </summary>
    [DisplayName("Load Balancing")]
    [Description("Send jobs to each printer in a pool in turn")]
    [TabGroup(TabGroup.Standard)]
    public class LoadBalancing : PersistentObject, IAction, IParent, ITreeObject, IObjectWithIcon, IHasGuid
    {
        private IAlgorithm _algorithm;
        /// <summary>
        /// Polling interval used while no printer is available and some children are not Reprint
        /// actions.
        /// </summary>
        private const int TimeoutForRetryOnEmptyPool = 1000; // mS
        /// <summary>
        /// Upper bound on each wait for a printer change, so the pool is rechecked even if no
        /// notification arrives.
        /// </summary>
        private const int TimeoutWaitingForPrinterChange = 30000; // mS

        /// <summary>
        /// Gets a value indicating whether or 
        /// not the children can be added removed or reordered in the GUI.
        /// </summary>
        [Browsable(false)]
        public bool FixedChildren => false;

        /// <summary>
        /// Title for the Load Balancing element.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("Load Balancing")]
        [Category("Description")]
        public string Title { get; set; } = "Load Balancing";

        /// <summary>
        /// Gets the icon for Load Balancing action. Needs to be called Icon32 for base
        /// class to pick it up correctly.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public Image Icon32 => Properties.Resources.loadbalancing32;

        /// <summary>
        /// Gets the icon for load balancing used for large icon view. Needs to be 
        /// called Icon64 for base class to pick it up.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Properties.Resources.loadbalancing64;

        /// <summary>
        /// Gets or sets a value indicating whether if when the user has printed recently
        /// a value in here is remembered and used to skip the load balancing 
        /// algorithm.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        [DisplayName("Remember the last printer")]
        [Description("If the user has printed recently then attempt to use the same printer again.")]
        [Category("Remember user")]
        public bool UseSamePrinter { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to only print to "empty queues".
        /// In other words, bypass all printers that already have print jobs waiting 
        /// for printing.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(true)]
        [DisplayName("Empty queues only")]
        [Description("Only print to empty queues.")]
        [Category("Settings")]
        public bool EmptyQueuesOnly { get; set; } = true;

        /// <summary>
        /// Algorithm to use to load balance.
        /// </summary>
        [XmlAttribute]
        [Category("Settings")]
        [DisplayName("Algorithm")]
        [Description("Select which algorithm to use when selecting the next printer.")]
        [DefaultValue(Algorithm.RoundRobin)]
        [TypeConverter(typeof(EnumTypeConverter<Algorithm>))]
        public Algorithm Algorithm
        {
            get
            {
                // The enum is derived from the type of the current algorithm instance. Any other
                // type reports RoundRobin.
                if (this._algorithm is RandomAlgorithm)
                    return Algorithm.Random;
                else if (this._algorithm is TotalLoadAlgorithm)
                    return Algorithm.TotalLoad;
                else
                    return Algorithm.RoundRobin;
            }

            set
            {
                // Every assignment creates a new instance, so any state the previous algorithm
                // held is discarded, including during deserialization.
                switch (value)
                {
                    case Algorithm.RoundRobin:
                        this._algorithm = new RoundRobinAlgorithm();
                        break;
                    case Algorithm.Random:
                        this._algorithm = new RandomAlgorithm();
                        break;
                    case Algorithm.TotalLoad:
                        this._algorithm = new TotalLoadAlgorithm();
                        break;
                    default:
                        throw new NotImplementedException(string.Format("Unknown algorithm {0}", value));
                }
            }
        }

        /// <summary>
        /// Time to remember last time user printed a document in minutes.
        /// </summary>
        [XmlAttribute]
        [Category("Remember user")]
        [Description("Time to remember the last time a user printed a document in minutes.")]
        [DefaultValue(10)]
        public int Timeout { get; set; } = 10;

        /// <summary>
        /// Return type of child object or objects.
        /// </summary>
        /// <param name="index">Index of child.</param>
        /// <returns>Type that derives from ITreeObject or list of children.</returns>
        public Type GetChildType(int index)
        {
            return typeof(IAction);
        }

        /// <summary>
        /// Unique identifier of this element.
        /// </summary>
        [XmlAttribute]
        [Browsable(false)]
        public Guid Guid { get; set; } = Guid.NewGuid();

        [Browsable(false)]
        public List<PersistentObject> Children { get; set; } = new List<PersistentObject>();

        /// <summary>
        /// Constructor
        /// </summary>
        public LoadBalancing()
        {
            // Ensures _algorithm is never null before Run.
            this.Algorithm = Algorithm.RoundRobin;
        }

        // key is user.
        // value is the index of the printer used and the time the job was sent.
        private Dictionary<string, PreviousJob> _previousJobsByUser = new Dictionary<string, PreviousJob>();

        /// <summary>
        /// Common entry point for all actions.
        /// </summary>
        /// <param name="context">Context used by the action to run.
        /// Provides access to stream for reading input and the meta data.
        /// </param>
        public void Run(Context context)
        {
            // Only IAction children can be chosen. Other children are ignored, but they still take
            // up indexes in Children.
            if (!this.Children.OfType<IAction>().Any())
            {
                Logger.LogWarning("Empty Load Balancing action.", context);
                return;
            }

            string user = context.GetValue("UserName") as string;

            // Use old printer if user printed recently.

            if (this.UseSamePrinter && user != null && this._previousJobsByUser.ContainsKey(user))
            {
                var prev = this._previousJobsByUser[user];
                // Duration makes the age positive even if the clock moved backwards. For example,
                // with Timeout 10, a job 12 minutes old removes the entry and falls through to the
                // algorithm.
                double minutesSinceLastJob = (prev.When - DateTime.Now).Duration().TotalMinutes;
                if (minutesSinceLastJob >= this.Timeout)
                {
                    // Remove from list print again.
                    this._previousJobsByUser.Remove(user);
                }
                else if (prev.printerIndex < this.Children.Count)
                {
                    // Print using same printer as last time.
                    IAction action = this.Children[prev.printerIndex] as IAction;
                    // If the remembered printer is unavailable, normal selection is used, and the
                    // entry is overwritten after that job.
                    if (this.IsAvailable(action, context))
                    {
                        action.Run(context);
                        this._previousJobsByUser[user] = new PreviousJob()
                        {
                            printerIndex = prev.printerIndex,
                            When = DateTime.Now
                        };

                        this._algorithm.Complete(context, action);
                        return;
                    }
                }
            }

            // Blocks until at least one child is available. This may never return if none becomes
            // available.
            List<IAction> pool = this.GetPoolOfAvailablePrinters(context);

            // Pass pool through load balancing algorithm.

            IAction act = this._algorithm.GetAction(context, pool);

            act.Run(context);

            this._algorithm.Complete(context, act);

            if (user != null)
            {
                this._previousJobsByUser[user] =
                   new PreviousJob()
                   {
                       printerIndex = this.Children.IndexOf((PersistentObject)act),
                       When = DateTime.Now
                   };
            }

            var r = act as Reprint;
            // LastPrinter is set only on this path, because the same-printer branch returns
            // earlier. It is a Reprint's printer name, else the title, else "".
            context.SetValue("LastPrinter", r?.PrinterName ?? (act as ITreeObject)?.Title ?? "");
        }

        /// <summary>
        /// Gets the pool of printers that are available to receive 
        /// the next print job.
        /// </summary>
        /// <param name="context">Context used by the action to run.
        /// Provides access to stream for reading input and the meta data.</param>
        /// <returns>List of items that can print.</returns>
        private List<IAction> GetPoolOfAvailablePrinters(Context context)
        {
            // The wait is logged once per call, not on every retry.
            bool haveLogged = false;

            while (true)
            {
                // Only want online printers
                List<IAction> availableActions = (from act in this.Children.OfType<IAction>()
                                                  where this.IsAvailable(act, context)
                                                  select act)
                                      .ToList();

                if (availableActions.Count > 0)
                {
                    return availableActions;
                }

                if (!haveLogged)
                {
                    Logger.LogInfo("Pool empty in Load Balancing action, waiting for printer to become available.", context);
                    haveLogged = true;
                }

                // When every child is a Reprint, the wait uses the operating system's printer
                // change notification instead of polling every second.
                if (this.Children.All(child => child is Reprint))
                {
                    WaitForPrinterChange();
                }
                else
                {
                    Thread.Sleep(TimeoutForRetryOnEmptyPool);
                }
            }
        }

        /// <summary>
        /// Waits for a printer to come online in the host operating system.
        /// </summary>
        private static void WaitForPrinterChange()
        {
            var defaults = new PRINTER_DEFAULTS();
            defaults.DesiredPrinterAccess = PRINTER_ACCESS_MASK.SERVER_ACCESS_ADMINISTER;

            // A null name opens the local print server. Any printer change ends the wait, and the
            // caller then rechecks the whole pool.
            using (SafePrinter handle = SafePrinter.OpenPrinter(null, ref defaults))
            {
                using (PrinterChangeNotification notification = handle.FindFirstPrinterChangeNotification())
                {
                    notification.WaitHandle.WaitOne(TimeoutWaitingForPrinterChange);
                }
            }
        }

        /// <summary>
        /// Determine if the given action can receive data for printing.
        /// </summary>
        /// <param name="action">Action to test.</param>
        /// <param name="context">Context used by the action to run.
        /// Provides access to stream for reading input and the meta data.</param>
        /// <returns>Answer to question.</returns>
        private bool IsAvailable(IAction action, Context context)
        {
            // Actions that do not implement ICountableJobs are treated as having empty queues.
            if (this.EmptyQueuesOnly)
            {
                var jc = action as ICountableJobs;
                if (jc != null && jc.HasJobs())
                    return false;
            }

            IStatus status = action as IStatus;
            // Actions that do not implement IStatus are always considered available.
            return status == null || status.GetStatus(context).Available;
        }

        /// <summary>
        /// Change the GUID
        /// </summary>
        public void UpdateGUID()
        {
            // Gives this element a new identity, for example so that a copy does not share the
            // original's Guid.
            this.Guid = Guid.NewGuid();
        }
    }
}
