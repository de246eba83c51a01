/*
 * Builds a small dialog for editing an Interval as a count plus a unit chosen from the
 * Interval.UnitOfMeasure values.
 */
using System.Drawing;
using System.Windows.Forms;
using DialogForm = Manager.UI.DialogForm;
using Model.Actions;

namespace Manager.TypeEditors.IntervalTypeEditor
{
    internal class IntervalEditorPresenter
    {
        private readonly ComboBox _unitOfMeasureNameComboBox;
        private readonly NumericUpDown _everyUpDown;

        public DialogForm Form { get; }
        /// <summary>
        /// Each read builds a new Interval from the current controls. The combo index is cast
        /// straight to the enum, so index and enum value must line up.
        /// </summary>
        public object Interval => new Interval((int)_everyUpDown.Value, (Interval.UnitOfMeasure)_unitOfMeasureNameComboBox.SelectedIndex);

        /// <summary>
        /// Builds a 340x50 panel with the label, count box and unit combo, then wraps it in a
        /// DialogForm.
        /// </summary>
        public IntervalEditorPresenter(Interval interval)
        {
            var size = new Size(340, 50);

            var panel = new Panel
            {
                ClientSize = size,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            var everyLabel = new Label { Text = "Every:", Location = new Point(15, 15), Size = new Size(40, 15), TextAlign = ContentAlignment.TopLeft };

            // Maximum is raised before Value is set, because the default maximum of 100 would
            // reject larger counts. Minimum is set last, so a count of 0 is accepted, then raised
            // to 1.
            _everyUpDown = new NumericUpDown { Location = new Point(everyLabel.Right, 15), Maximum = int.MaxValue, Value = interval.Every, Minimum = 1 };

            _unitOfMeasureNameComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Location = new Point(_everyUpDown.Right + 11, 15)};
            // Units are added in Enum.GetValues order, sorted by value, so index matches value
            // only when the enum runs 0, 1, 2 and so on with no gaps.
            foreach (var value in System.Enum.GetValues(typeof(Interval.UnitOfMeasure)))
            {
                _unitOfMeasureNameComboBox.Items.Add(value);
            }
            _unitOfMeasureNameComboBox.SelectedIndex = (int)interval.Unit;

            panel.Controls.Add(everyLabel);
            panel.Controls.Add(_everyUpDown);
            panel.Controls.Add(_unitOfMeasureNameComboBox);

            Form = new DialogForm(panel) { Text = "Interval" };
        }
    }
}
