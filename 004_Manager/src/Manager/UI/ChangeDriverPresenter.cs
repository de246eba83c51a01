/*
 * Shows a modal dialog for picking a printer driver from a drop-down of installed drivers that
 * pass the compatibility check. The list is read once when the presenter is built. Setting
 * DriverName binds the list to the combo box and selects that name. The combo box gets its items
 * only through that setter, and the choice is read back from DriverName after ShowModal returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Model;

namespace Manager.UI
{
    class ChangeDriverPresenter
    {
        readonly DialogForm _form;

        /// <summary>
        /// Read from the system once, at construction, keeping only driver names the compatibility
        /// check accepts.
        /// </summary>
        readonly List<String> _drivers = SafePrinter.EnumPrinterDrivers()
            .Select( di => di.pName)
            .Where(Compatibility.CompatibleDriver)
            .ToList();

        readonly ComboBox _driverNameComboBox;
        public string DriverName
        {
            get
            {
                return _driverNameComboBox.SelectedItem.ToString();
            }
            set
            {
                // A name not in the list gives -1, which leaves the combo box with no selection.
                var indexOfDriver = _drivers.IndexOf(value);
                _driverNameComboBox.DataSource = _drivers;
                _driverNameComboBox.SelectedIndex = indexOfDriver;
            }
        }

        public ChangeDriverPresenter()
        {
            var panel = new Panel() { Width = 500, Height = 75 };

            var label = new Label()
            {
                Text = "Driver Name:",
                Location = new Point(11, 11),
                Font = SystemFonts.MessageBoxFont,
                Height = 15
            };

            _driverNameComboBox = new ComboBox()
            {
                Top = label.Bottom + 5,
                Left = 11,
                TabIndex = 0,
                Width = panel.Width - 22,
                Font = SystemFonts.MessageBoxFont,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            panel.Controls.Add(label);
            panel.Controls.Add(_driverNameComboBox);

            _form = new DialogForm(panel) { Text = "Change Printer Driver" };
        }

        public bool ShowModal(IWin32Window owner)
        {
            return _form.ShowDialog(owner) == DialogResult.OK;
        }
    }
}
