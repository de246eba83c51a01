using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Model;

namespace Manager.UI
{
    /// <summary>
    /// Finds the concrete Model types that can stand where a type is asked for.
    /// </summary>
    public static class ObjectDiscovery
    {
        public static IEnumerable<object> GetObjectsOfType(Type type)
        {
            return typeof(PersistentObject).Assembly.GetExportedTypes()
                .Where(t => t.IsClass && !t.IsAbstract && type.IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(Activator.CreateInstance)
                .ToList();
        }
    }

    /// <summary>
    /// The icon of every Model type with one, keyed by type name, at the screen's scale.
    /// </summary>
    public static class IconsImageList
    {
        private static ImageList _imageList;

        public static ImageList GetImageList(Graphics graphics)
        {
            if (_imageList != null)
                return _imageList;
            var size = (int)(32 * graphics.DpiY / 96);
            var imageList = new ImageList { ImageSize = new Size(size, size), ColorDepth = ColorDepth.Depth32Bit };
            foreach (var obj in ObjectDiscovery.GetObjectsOfType(typeof(IObjectWithIcon)).Cast<IObjectWithIcon>())
                imageList.Images.Add(obj.GetType().ToString(), obj.Icon32 ?? Properties.Resources.Unknown);
            imageList.Images.Add("placeholder", Properties.Resources.placeholder);
            return _imageList = imageList;
        }
    }
}
