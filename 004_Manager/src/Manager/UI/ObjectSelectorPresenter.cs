/*
 * Shows a dialog in which the user picks one discovered object of a given type. The objects are
 * grouped into tabs by GetTabGroup, and the tabs appear in a fixed preferred order. Each tab holds
 * an owner-drawn list that shows an icon, a bold name and a description. SelectObject builds a new
 * form on every call, and CurrentListBox finds the active list through the control name "listBox".
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Model;

namespace Manager.UI
{
    public class ObjectSelectorPresenter : IObjectSelectorPresenter
    {
        private ObjectSelectorForm _form;
        private Font _font;

        /// <summary>
        /// This is 48 pixels at 96 DPI, scaled to the screen, so at 144 DPI it is 72.
        /// </summary>
        private int LineHeight { get; set; }

        private void InitialiseForm()
        {
            _form = new ObjectSelectorForm();
            _font = SystemFonts.MessageBoxFont;
            _form.tabControl.Font = _font;
            _form.addButton.Font = _font;
            _form.cancelButton.Font = _font;
            using var graphics = _form.CreateGraphics();
            LineHeight = (int) (48 * graphics.DpiY/96);
        }

        /// <summary>
        /// Returns the item selected in the visible tab after OK or a double-click, or null on
        /// cancel, and then disposes the form.
        /// </summary>
        public object SelectObject(Type type)
        {
            InitialiseForm();
            using (_form)
            {
                AddTabs(type);

                if (_form.ShowDialog() == DialogResult.OK)
                {
                    return CurrentListBox().SelectedItem;
                }
                return null;
            }
        }

        private void AddTabs(Type type)
        {
            // Every discovered object must implement IObjectWithIcon, or this cast throws.
            var possibles = ObjectDiscovery.GetObjectsOfType(type).Cast<IObjectWithIcon>().ToList();
            // A group missing from the known list gets index -1 from GetTabOrder, so it sorts
            // before "Standard".
            var orderedTabs = possibles.Select(o => o.GetTabGroup()).Distinct().OrderBy(GetTabOrder);

            foreach (var tab in orderedTabs)
            {
                var tabName = tab;
                var tabPage = new TabPage
                {
                    Text = tab,
                    Padding = new Padding(3),
                    UseVisualStyleBackColor = true,
                };
                // The name "listBox" lets CurrentListBox find this control in the selected tab.
                var listBox = new ListBox
                {
                    Dock = DockStyle.Fill,
                    Name = "listBox",
                    DrawMode = DrawMode.OwnerDrawVariable
                };
                listBox.DrawItem += OnListBoxDrawItem;
                listBox.MeasureItem += OnListBoxMeasureItem;
                listBox.DoubleClick += OnListBoxDoubleClick;
                tabPage.Controls.Add(listBox);
                // Each tab lists only its own group's items, sorted by display name.
                listBox.DataSource = possibles
                    .Where(item => item.GetTabGroup() == tabName)
                    .OrderBy(to => to.GetDisplayName()).ToList();
                _form.tabControl.TabPages.Add(tabPage);
            }
        }

        private int GetTabOrder(string tabName)
        {
            var index = new[] {"Standard", "File", "Execute", "Internet", "Ghostscript", "Advanced", "Legacy"}
                .ToList()
                .FindIndex(item => item == tabName);

            return index;
        }

        /// <summary>
        /// Double-clicking acts like OK, so SelectObject returns the clicked item.
        /// </summary>
        private void OnListBoxDoubleClick(object sender, EventArgs e)
        {
            _form.DialogResult = DialogResult.OK;
            _form.Close();
        }

        /// <summary>
        /// Every row has the same DPI-scaled height.
        /// </summary>
        private void OnListBoxMeasureItem(object sender, MeasureItemEventArgs e)
        {
            e.ItemWidth = _form.Width;
            e.ItemHeight = LineHeight;
        }

        private void OnListBoxDrawItem(object sender, DrawItemEventArgs e)
        {
            var listBoxItems = CurrentListBox().Items;
            // The list can ask to draw index -1, for example when it is empty, so out-of-range
            // indexes are skipped.
            if (e.Index >= listBoxItems.Count || e.Index < 0)
            {
                return;
            }

            // Draw the background of the ListBox control for each item.
            e.DrawBackground();

            if (e.State.HasFlag(DrawItemState.Selected))
            {
                e.DrawFocusRectangle();
            }

            var item = listBoxItems[e.Index] as IObjectWithIcon;
            if (item == null)
            {
                return;
            }

            using var formGraphics = _form.CreateGraphics();
            // Icons are looked up by the item's full type name; a missing key gives null, and the
            // icon is then skipped.
            using var image = IconsImageList.GetImageList(formGraphics).Images[item.GetType().ToString()];
            var g = e.Graphics;
            using Brush brush = new SolidBrush(e.State.HasFlag(DrawItemState.Selected) ? Color.White : Color.Black);
            using var boldFont = new Font(_font, FontStyle.Bold);
            // Centres two text lines vertically: with LineHeight 48 and a bold height of 15,
            // textHeight is 30 and strip is 9.
            var textHeight = boldFont.Height*2;
            var strip = (LineHeight - textHeight)/2;

            if (image != null)
            {
                // Centres the icon in a LineHeight square: a 32-pixel icon in a 48-pixel row gets
                // an 8-pixel offset.
                var iconStrip = (LineHeight - image.Height)/2;
                g.DrawImage(image, e.Bounds.Left + iconStrip, e.Bounds.Top + iconStrip, image.Width, image.Height);
            }

            // The text starts LineHeight pixels in, leaving the square on the left for the icon.
            g.DrawString(item.GetDisplayName(), boldFont, brush, e.Bounds.Left + LineHeight, e.Bounds.Top + strip);
            g.DrawString(item.GetDescription(), _font, brush, e.Bounds.Left + LineHeight,
                e.Bounds.Top + strip + _form.Font.Height);
        }

        private ListBox CurrentListBox()
        {
            return _form.tabControl.SelectedTab.Controls["listBox"] as ListBox;
        }
    }
}
