/*
 * Runs its child actions only when a set of rules passes against the current context. The rules
 * are checked in Run and again in GetStatus, so a parent that reads the status, such as Failover,
 * can skip this node before running it. An Expression attribute read from XML is turned into a
 * single VBScript rule, and Validate reports an empty rule set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using Model.Actions.Support;
using Model.RulesEngine;

namespace Model.Actions
{
    [DisplayName("Condition")]
    [Description("Execute child actions based on Rules")]
    [TabGroup(TabGroup.Advanced)]
    public class Conditional : PersistentObject, IAction, ITreeObject, IObjectWithIcon, IParent, IValidate, IStatus
    {
        [XmlAttribute]
        [Category("Description")]
        [DefaultValue("Condition")]
        public string Title { get; set; }

        [XmlAttribute]
        [Category("Settings")]
        [Description("VBScript expression")]
        [Browsable(false)]
        public string Expression
        {
            // The getter returns null, so XML serialization never writes Expression; only the
            // Rules written out remain.
            get => null;
            set
            {
                // Setting Expression replaces every existing rule with one rule that passes when
                // the VBScript expression is true.
                Rules.RulesCollection.Clear();
                Rules.RulesCollection.Add(new Rule
                {
                    Value = value,
                    Condition = Rule.Conditions.IsTrue,
                    VariableName = Rule.VariableNames.VBScript
                });
            }
        }

        [Category("Settings")]
        [Description("Rules, use the elipsis button (...) to edit rules.")]
        [Editor("Manager.TypeEditors.RulesEditor.RulesTypeEditor, Manager", typeof(System.Drawing.Design.UITypeEditor))]
        public Rules Rules { get; set; }

        /// <summary>
        /// Follows the XmlSerializer ShouldSerialize naming pattern, so an empty rule set is left
        /// out of the saved XML.
        /// </summary>
        public bool ShouldSerializeRules() => Rules.RulesCollection.Count != 0;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon32 => Properties.Resources.condition32;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Properties.Resources.condition64;

        [Browsable(false)]
        public List<PersistentObject> Children { get; set; }

        [Browsable(false)]
        public bool FixedChildren => false;

        public Conditional()
        {
            Children = new List<PersistentObject>();
            Rules = new Rules();
            Title = "Condition";
        }

        public void Run(Context context)
        {
            if (Rules.Test(context))
            {
                // Children run in list order through Runner, with the same context object passed
                // to each.
                Runner.Run(Children, context);
            }
        }

        public Type GetChildType(int index)
        {
            return typeof(IAction);
        }

        public IEnumerable<string> Validate(ITreeObject root)
        {
            if (Rules.RulesCollection.Count == 0)
            {
                yield return "The Rules property must contain at least one rule";
            }
        }

        /// <summary>
        /// Available repeats the rule test, so a false result lets Failover skip this node without
        /// running it.
        /// </summary>
        public Status GetStatus(Context context)
        {
            return new Status
            {
                Available = Rules.Test(context),
                Message = "Conditional"
            };
        }
    }
}
