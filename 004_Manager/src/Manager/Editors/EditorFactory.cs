using System;
using System.Linq;

namespace Manager.Editors
{
    public static class EditorFactory
    {
        /// <summary>
        /// Returns the editor for a given object type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The editor for the object type.</returns>
        public static IEditor GetEditor(Type type)
        {
            // Creates one instance of every exported IEditor class on each call and returns the
            // first whose Type matches exactly, or null.
            return typeof(EditorFactory).Assembly.GetExportedTypes()
                .Where(t => t.IsClass && typeof(IEditor).IsAssignableFrom(t))
                .Select(t => (IEditor)Activator.CreateInstance(t))
                .FirstOrDefault(editor => editor.Type == type);
        }
    }
}
