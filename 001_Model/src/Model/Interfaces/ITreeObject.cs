using System;
using System.Collections.Generic;
using System.Drawing;

namespace Model
{
    public interface ITreeObject
    {
        string Title { get; set; }
    }

    public interface IObjectWithIcon
    {
        Image Icon32 { get; }
        Image Icon64 { get; }
    }

    public interface IParent
    {
        List<PersistentObject> Children { get; set; }
        bool FixedChildren { get; }
        Type GetChildType(int index);
    }

    public interface IValidate
    {
        IEnumerable<string> Validate(ITreeObject root);
    }

    public interface IHasGuid
    {
        Guid Guid { get; set; }
        void UpdateGUID();
    }
}
