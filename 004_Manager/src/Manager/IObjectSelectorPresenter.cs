/*
 * Contract for a presenter that lets the user choose an object of a requested type.
 */
using System;

namespace Manager
{
    public interface IObjectSelectorPresenter
    {
        object SelectObject(Type type);
    }
}
