/*
 * Contracts for preparing newly added objects, with a two-step form for printer queues.
 */
using System;
using System.Windows.Forms;

namespace Manager.Initialisers
{
    public interface IInitialiser
    {
        bool Initialise(object obj, Form form, string driverName);
        Type Type { get; }
    }

    /// <summary>
    /// ShowUI gathers the settings and reports whether the user confirmed them; Create then builds
    /// what those settings describe.
    /// </summary>
    public interface IPrinterInitialiser
    {
        bool ShowUI(object obj, Form form, string driverName);
        void Create();
    }
}
