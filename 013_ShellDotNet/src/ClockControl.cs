using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShellDotNet
{
    /// <summary>
    /// The shell's clock: the time of day, refreshed each second while TmrRefresh runs.
    /// </summary>
    public class ClockControl : UserControl
    {
        private readonly Label lblTime;

        public Timer TmrRefresh { get; private set; }

        public ClockControl()
        {
            lblTime = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12F) };
            Controls.Add(lblTime);
            TmrRefresh = new Timer { Interval = 1000 };
            TmrRefresh.Tick += (o, e) => lblTime.Text = DateTime.Now.ToShortTimeString();
        }
    }
}
