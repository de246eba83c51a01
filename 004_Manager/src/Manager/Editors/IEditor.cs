/*
 * Contract for a modal editor that handles exactly one object type.
 */
using System;
using System.Windows.Forms;

namespace Manager.Editors
{
    public interface IEditor
    {
        bool Edit(object obj, Form owner);
        Type Type { get; }
    }
}
