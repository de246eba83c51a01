/*
 * Groups child actions into one action that the tree editor shows as a container of IAction items.
 * Running it hands the children, in list order, to Runner against a new Context built from the
 * caller's. The group keeps no state of its own beyond its Title and Children list, and it shows a
 * fixed icon.
 */
using Model.Actions.Support;
using Model.Logging;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;

namespace Model.Actions
{
    [DisplayName("Action Group")]
    [Description("A collection of actions to be run sequentially.")]
    [TabGroup(TabGroup.Advanced)]
    public class ActionGroup : PersistentObject, IParent, IAction, ITreeObject, IObjectWithIcon
    {
        [XmlAttribute]
        [Category("Description")]
        [DefaultValue("Action Group")]
        public string Title { get; set; }

        // Fixed icon
        [XmlIgnore]
        [Browsable(false)]
        public Image Icon32
        {
            get
            {
                return Properties.Resources.actionlist32;
            }
        }

        // Fixed icon
        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64
        {
            get
            {
                return Properties.Resources.actionlist64;
            }
        }

        [Browsable(false)]
        public List<PersistentObject> Children { get; set; }

        [Browsable(false)]
        public bool FixedChildren { get { return false; } }

        /// <summary>
        /// Every slot accepts IAction whatever the index. Because FixedChildren is false, the list
        /// can grow or shrink.
        /// </summary>
        public System.Type GetChildType(int index)
        {
            return typeof(IAction);
        }

        [Browsable(false)]
        public ActionGroup()
        {
            Children = new List<PersistentObject>();
            Title = this.GetDisplayName();
        }

        public void Run(Context context)
        {
            // Children run against a new Context constructed from the caller's, not against the
            // caller's instance itself.
            var workingContext = new Context(context);
            Runner.Run(Children, workingContext);
        }

        public override string ToString()
        {
            return Title;
        }
    }
}
