/*
 * Builds and reads back a rules editor dialog in which each rule is one row panel holding, in this
 * order, a variable drop-down, a condition drop-down, a value text box and a Delete button. The
 * constructor loads an existing Rules object into rows through SetRules, and GetRules rebuilds a
 * Rules object from the rows present when it is called. Choosing a variable refills that row's
 * conditions for the variable's type and hides controls that do not apply. SetControlPositions
 * then lays each row out across the panel's width. Adding, loading and deleting rows all go
 * through CreateRulePanel, so every method that indexes into a row can rely on the same control
 * order.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Model.RulesEngine;

namespace Manager.TypeEditors.RulesEditor
{
    public class RulesFormPresenter
    {
        readonly RulesForm _form;

        public RulesFormPresenter(Rules rules)
        {
            _form = new RulesForm
            {
                Font = SystemFonts.MessageBoxFont
            };

            _form.addButton.Click += OnAddRule;
            // Widths depend on the rules panel's client size, so every row is laid out once the
            // form is shown; rows loaded by SetRules below are not sized until then.
            _form.Shown += (sender, args) => SetControlPositions();

            SetRules(rules);
        }

        public DialogResult ShowDialog()
        {
            return _form.ShowDialog();
        }

        void OnAddRule(object sender, EventArgs e)
        {
            // The new row is built before it is added, so CreateRulePanel counts only the existing
            // rows and places the new one directly below the last.
            _form.rulesPanel.Controls.Add(CreateRulePanel());
            SetControlPositions();
        }

        private Panel CreateRulePanel()
        {
            var panel = new Panel
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };

            var textBox = new System.Windows.Forms.TextBox();
            
            var variableComboBox = CreateVariableComboBox();
            var rulesComboBox = CreateRulesComboBox(Rule.GetVariableType(Rule.VariableNames.DocumentName));

            // Twice a text box's height leaves room for SetControlPositions to centre the
            // drop-downs and button vertically.
            panel.Height = textBox.Height*2;
            
            // SetControlPositions, GetRules and SetRules all read a row's controls by index 0 to
            // 3, so they depend on this order.
            panel.Controls.AddRange(new Control[] {variableComboBox, rulesComboBox, textBox, CreateDeleteButton(panel)});

            var count = _form.rulesPanel.Controls.Count;
            // With a row height of 40 and two rows already present, the new row's top is 80.
            panel.Top = count * panel.Height;

            rulesComboBox.SelectedIndexChanged += (o, args) =>
            {
                // only Color's conditions (IsTrue, IsFalse) take no value; a script rule's value is its script
                textBox.Visible = variableComboBox.SelectedIndex != (int)Rule.VariableNames.Color;
            };

            variableComboBox.SelectedIndexChanged += (sender, args) =>
            {
                // The selected index is cast straight to VariableNames, which matches the
                // Enum.GetValues order used to fill the drop-down only while the enum values run
                // from zero without gaps.
                var variableType = Rule.GetVariableType((Rule.VariableNames) variableComboBox.SelectedIndex);

                FillRulesComboBox(rulesComboBox, variableType);

                // A VBScript rule has no condition to choose, so its condition drop-down is hidden
                // and SetControlPositions gives that space to the text box.
                rulesComboBox.Visible = variableComboBox.SelectedIndex != (int)Rule.VariableNames.VBScript;
                textBox.Visible = variableComboBox.SelectedIndex != (int)Rule.VariableNames.Color;

                SetControlPositions();
            };

            return panel;
        }

        void SetControlPositions()
        {
            foreach (var panel in _form.rulesPanel.Controls.OfType<Panel>())
            {
                SetControlPositions(panel);
            }
        }

        void SetControlPositions(Panel panel)
        {
            // Each row spans the rules panel's current client width.
            panel.Width = _form.rulesPanel.ClientSize.Width;

            const int padding = 10;
            var controlCollection = panel.Controls;
            var variableComboBox = controlCollection[0];
            var operandComboBox = controlCollection[1];
            var valueTextBox = controlCollection[2];
            var deleteButton = controlCollection[3];

            // Five paddings and the button are taken off first: a 500-wide row with a 75-wide
            // button leaves 500 - 75 - 50 = 375, so each field is 125 wide, placed at 0, 135 and
            // 270, with the button at 405.
            var remainingWidth = panel.Width - deleteButton.Width - padding*5;

            var width = remainingWidth/3;

            variableComboBox.Width = width;
            valueTextBox.Width = width;
            operandComboBox.Width = width;

            variableComboBox.Top = (panel.Height - variableComboBox.Height) / 2;
            operandComboBox.Top = variableComboBox.Top;
            valueTextBox.Top = operandComboBox.Top;
            deleteButton.Top = (panel.Height - deleteButton.Height) / 2;

            variableComboBox.Left = 0;
            operandComboBox.Left = variableComboBox.Right + padding;
            valueTextBox.Left = operandComboBox.Right + padding;
            deleteButton.Left = valueTextBox.Right + padding;

            // With the condition drop-down hidden, the text box moves into its slot and takes its
            // width plus one padding; in the example above it starts at 135 and is 260 wide,
            // ending at 395, before the button.
            if (!operandComboBox.Visible)
            {
                valueTextBox.Left = variableComboBox.Right + padding;
                valueTextBox.Width += operandComboBox.Width + padding;
            }
        }

        ComboBox CreateRulesComboBox(Rule.VariableTypes variableType)
        {
            var rulesComboBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
            };

            var rules = Enum.GetValues(typeof(Rule.Conditions)).Cast<object>().ToArray();

            rulesComboBox.Items.AddRange(rules);

            // FillRulesComboBox clears the full condition list just added and keeps only the
            // conditions for the given type.
            FillRulesComboBox(rulesComboBox, variableType);
            rulesComboBox.SelectedIndex = 0;
            return rulesComboBox;
        }

        static void FillRulesComboBox(ComboBox rulesComboBox, Rule.VariableTypes type)
        {
            // The current condition is remembered so that switching between types that share it
            // keeps it: Equals chosen for a String variable stays selected after a change to a
            // Number variable.
            var selectedItem = rulesComboBox.SelectedItem;
            rulesComboBox.Items.Clear();

            switch (type)
            {
                case Rule.VariableTypes.String:
                    rulesComboBox.Items.AddRange(new object[]
                    {
                        Model.RulesEngine.Rule.Conditions.Contains,
                        Model.RulesEngine.Rule.Conditions.DoesNotContain,
                        Model.RulesEngine.Rule.Conditions.StartsWith,
                        Model.RulesEngine.Rule.Conditions.EndsWith,
                        Model.RulesEngine.Rule.Conditions.Equals,
                        Model.RulesEngine.Rule.Conditions.DoesNotEqual,
                    });
                    break;

                case Rule.VariableTypes.Number:
                    rulesComboBox.Items.AddRange(new object[]
                    {
                        Model.RulesEngine.Rule.Conditions.GreaterThan,
                        Model.RulesEngine.Rule.Conditions.LessThan,
                        Model.RulesEngine.Rule.Conditions.Equals,
                        Model.RulesEngine.Rule.Conditions.DoesNotEqual,
                        Model.RulesEngine.Rule.Conditions.GreaterThanOrEqual,
                        Model.RulesEngine.Rule.Conditions.LessThanOrEqual,
                    });
                    break;

                case Rule.VariableTypes.Boolean:
                    rulesComboBox.Items.AddRange(new object[]
                    {
                        Model.RulesEngine.Rule.Conditions.IsTrue,
                        Model.RulesEngine.Rule.Conditions.IsFalse,
                    });
                    break;

                default:
                    // Any other variable type has no condition list and raises an exception, both
                    // here and inside the variable drop-down's change handler.
                    throw new ArgumentOutOfRangeException();
            }

            if (selectedItem != null && rulesComboBox.Items.Contains(selectedItem))
            {
                rulesComboBox.SelectedItem = selectedItem;
                return;
            }

            // Otherwise the first condition of the new list is selected, so the drop-down always
            // has a selection after a refill.
            rulesComboBox.SelectedIndex = 0;
        }

        static ComboBox CreateVariableComboBox()
        {
            var variableComboBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,

            };

            variableComboBox.Items.AddRange(Enum.GetValues(typeof(Rule.VariableNames))
                .Cast<object>()
                .ToArray());

            variableComboBox.SelectedIndex = 0;

            return variableComboBox;
        }

        Button CreateDeleteButton(Panel panel)
        {
            var button = new Button
            {
                Text = "Delete",
                AutoSize = true
            };

            // The handler captures its own row panel, so it removes exactly that row wherever it
            // sits.
            button.Click += (sender, args) => DeleteRule(panel);
            return button;
        }

        void DeleteRule(Panel panel)
        {
            _form.rulesPanel.Controls.Remove(panel);
            // The remaining rows are read back and rebuilt, which recomputes every row's top from
            // its new index and closes the gap left by the deleted row.
            var rules = GetRules();
            SetRules(rules);
            SetControlPositions();
        }

        public Rules GetRules()
        {
            var rules = new Rules();

            // Rows are read in control order, which is the order they were added, so rule order
            // survives a GetRules and SetRules round trip.
            foreach (Control panel in _form.rulesPanel.Controls)
            {
                var controlCollection = panel.Controls;
                var variableNameComboBox = (ComboBox) controlCollection[0];
                var conditionComboBox = (ComboBox) controlCollection[1];
                var valueTextBox = controlCollection[2];

                var rule = new Rule
                {
                    VariableName = (Rule.VariableNames)variableNameComboBox.SelectedIndex,
                    Condition = (Rule.Conditions)System.Enum.Parse(typeof(Rule.Conditions), conditionComboBox.SelectedItem.ToString()),
                    Value = valueTextBox.Text
                };

                rules.RulesCollection.Add(rule);
            }

            // The apply mode is the drop-down's index cast to Rules.Applies.
            rules.Apply = (Rules.Applies)_form.applyComboBox.SelectedIndex;

            return rules;
        }

        void SetRules(Rules rules)
        {
            // Existing rows are removed first, so the loaded rules replace what the dialog shows
            // instead of adding to it.
            _form.rulesPanel.Controls.Clear();

            foreach (var rule in rules.RulesCollection)
            {
                var rulePanel = CreateRulePanel();

                var controlCollection = rulePanel.Controls;
                var variableNameComboBox = (ComboBox)controlCollection[0];
                var conditionComboBox = (ComboBox)controlCollection[1];
                var valueTextBox = controlCollection[2];

                // The variable is set before the condition because the change fires the handler
                // that refills the condition list for the variable's type; a condition set first
                // would be overwritten by that refill.
                variableNameComboBox.SelectedIndex = (int) rule.VariableName;
                conditionComboBox.SelectedItem = rule.Condition;
                valueTextBox.Text = rule.Value;

                _form.rulesPanel.Controls.Add(rulePanel);
            }

            // The apply mode is written back as the drop-down index, the reverse of the cast in
            // GetRules.
            _form.applyComboBox.SelectedIndex = (int) rules.Apply;
        }
    }
}
