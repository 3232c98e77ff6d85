/*
 * Shows a modal single-choice list and reports the picked position through SelectedValue. The
 * field starts at the caller's current index, so cancelling leaves it unchanged. OK copies the
 * selection, and double-clicking an item copies it and closes with OK. On load the list selects
 * the current item again and scrolls it into view.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace KongmingEditor
{
    // 选择对话框
    internal class ChoiceDialog : Form
    {
        private ListBox list;
        public int SelectedValue = 0;

        public ChoiceDialog(string title, string[] items, int current)
        {
            Text = title;
            Width = 400; Height = 430;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei UI", 9F);
            SelectedValue = current;

            list = new ListBox();
            list.Dock = DockStyle.Fill;
            list.Font = new Font("Microsoft YaHei UI", 10F);
            list.IntegralHeight = false; // 不强制项完整显示，避免高度被裁
            for (int i = 0; i < items.Length; i++)
                list.Items.Add(items[i]);
            // An out-of-range current leaves nothing selected instead of throwing from
            // SelectedIndex.
            if (current >= 0 && current < list.Items.Count)
                list.SelectedIndex = current;
            list.DoubleClick += (a, b) =>
            {
                if (list.SelectedIndex >= 0)
                {
                    SelectedValue = list.SelectedIndex;
                    // Setting DialogResult on a modal form closes it.
                    DialogResult = DialogResult.OK;
                }
            };
            Controls.Add(list);

            Panel pan = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            Button ok = new Button();
            ok.Text = "确定"; ok.DialogResult = DialogResult.OK; ok.Width = 90; ok.Height = 30; ok.Left = 96; ok.Top = 8;
            // With nothing selected, SelectedIndex is -1, so OK reports 0 rather than -1.
            ok.Click += (a, b) => { SelectedValue = Math.Max(0, list.SelectedIndex); };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Left = 200, Top = 8 };
            pan.Controls.Add(ok); pan.Controls.Add(cancel);
            Controls.Add(pan);
            pan.BringToFront();
            AcceptButton = ok; CancelButton = cancel;

            // 列表控件在对话框显示后重新滚动到当前项，确保看到、点到对的项
            this.Load += (a, b) =>
            {
                if (current >= 0 && current < list.Items.Count)
                {
                    list.SelectedIndex = current;
                    // Keeps up to three items above the choice visible: current 10 gives top row
                    // 7, and current 2 gives 0.
                    list.TopIndex = Math.Max(0, current - 3);
                }
            };
        }
    }
}
