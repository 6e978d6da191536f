using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ProctorReady
{
    /// <summary>
    /// Shows the apps about to be asked to close and lets the user go ahead or cancel.
    /// </summary>
    public class ConfirmCloseDialog : Form
    {
        readonly Button close;
        readonly Button cancel;
        // With auto set the dialog presses the button confirm names once it is shown, so the close
        // test runs without a user.
        readonly bool auto;
        readonly bool confirm;

        ConfirmCloseDialog(List<RunningApp> apps, bool auto, bool confirm)
        {
            this.auto = auto;
            this.confirm = confirm;
            Text = "Close these apps?";
            StartPosition = FormStartPosition.CenterParent;
            var list = new ListBox { Dock = DockStyle.Fill };
            foreach (RunningApp a in apps) list.Items.Add(a.Label + " (" + a.Category + ")");
            close = new Button { Text = "Close them", DialogResult = DialogResult.OK, AutoSize = true };
            cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(close);
            Controls.Add(list);
            Controls.Add(buttons);
            AcceptButton = close;
            CancelButton = cancel;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (auto) (confirm ? close : cancel).PerformClick();
        }

        /// <summary>
        /// Returns -1 when cancelled, otherwise how many windows were asked to close.
        /// </summary>
        public static int Run(IWin32Window owner, List<RunningApp> apps, bool auto, bool confirm)
        {
            using (var d = new ConfirmCloseDialog(apps, auto, confirm))
                if (d.ShowDialog(owner) != DialogResult.OK) return -1;
            return Apps.Quiet(apps);
        }
    }
}
