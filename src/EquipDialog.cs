/*
 * Shows a modal check-box list built from matching name and state arrays, and hands back the
 * ticked states in the same order. The constructor fills the list and sets up OK and Cancel as the
 * Enter and Esc buttons. The caller reads Values() after the dialog returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KongmingEditor
{
    // 装备多选对话框
    internal class EquipDialog : Form
    {
        private CheckedListBox list;

        /// <summary>
        /// current must have at least names.Length entries, because item i starts checked from
        /// current[i].
        /// </summary>
        public EquipDialog(string title, string[] names, bool[] current)
        {
            Text = title;
            Width = 300; Height = 460;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9F);

            list = new CheckedListBox();
            list.Dock = DockStyle.Fill;
            // One click ticks or unticks an item, instead of one click to select it and a second
            // to toggle it.
            list.CheckOnClick = true;
            list.Font = new Font("Microsoft YaHei UI", 10F);
            for (int i = 0; i < names.Length; i++)
                list.Items.Add(names[i], current[i]);
            Controls.Add(list);

            Panel pan = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 88, Height = 30, Left = 88, Top = 7 };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 88, Height = 30, Left = 182, Top = 7 };
            pan.Controls.Add(ok); pan.Controls.Add(cancel);
            Controls.Add(pan);
            AcceptButton = ok; CancelButton = cancel;
            pan.BringToFront();
        }

        /// <summary>
        /// Builds a new array where index i holds the check state of item i, so it lines up with
        /// the names passed in.
        /// </summary>
        public bool[] Values()
        {
            bool[] r = new bool[list.Items.Count];
            for (int i = 0; i < list.Items.Count; i++)
                r[i] = list.GetItemChecked(i);
            return r;
        }
    }
}
