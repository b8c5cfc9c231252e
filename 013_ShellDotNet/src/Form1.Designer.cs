using System.ComponentModel;

namespace ShellDotNet
{
    using System.Windows.Forms;

    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.testToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.test21ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.asdfToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.asdfToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.menuStrip2 = new System.Windows.Forms.MenuStrip();
            this.panel1 = new System.Windows.Forms.Panel();
            this.clockControl1 = new ClockControl();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.AllowItemReorder = true;
            this.menuStrip1.AutoSize = false;
            this.menuStrip1.BackColor = System.Drawing.Color.Transparent;
            this.menuStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.menuStrip1.Font = new System.Drawing.Font("Segoe UI", 14F);
            this.menuStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.MinimumSize = new System.Drawing.Size(80, 40);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.menuStrip1.Size = new System.Drawing.Size(80, 40);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // testToolStripMenuItem
            // 
            this.testToolStripMenuItem.Name = "testToolStripMenuItem";
            this.testToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.testToolStripMenuItem.Text = "test";
            // 
            // test21ToolStripMenuItem
            // 
            this.test21ToolStripMenuItem.Name = "test21ToolStripMenuItem";
            this.test21ToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.test21ToolStripMenuItem.Text = "test21";
            // 
            // asdfToolStripMenuItem
            // 
            this.asdfToolStripMenuItem.Name = "asdfToolStripMenuItem";
            this.asdfToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.asdfToolStripMenuItem.Text = "asdf";
            // 
            // asdfToolStripMenuItem1
            // 
            this.asdfToolStripMenuItem1.Name = "asdfToolStripMenuItem1";
            this.asdfToolStripMenuItem1.Size = new System.Drawing.Size(152, 22);
            this.asdfToolStripMenuItem1.Text = "asdf";
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "Control-Panel.ico");
            this.imageList1.Images.SetKeyName(1, "IE.ico");
            this.imageList1.Images.SetKeyName(2, "reg.ico");
            this.imageList1.Images.SetKeyName(3, "CP.ico");
            this.imageList1.Images.SetKeyName(4, "DD 07.ico");
            this.imageList1.Images.SetKeyName(5, "User 01.ico");
            this.imageList1.Images.SetKeyName(6, "User 15.ico");
            this.imageList1.Images.SetKeyName(7, "Clock.ico");
            this.imageList1.Images.SetKeyName(8, "ps.jpg");
            this.imageList1.Images.SetKeyName(9, "BareTail2.gif");
            this.imageList1.Images.SetKeyName(10, "putty.jpg");
            this.imageList1.Images.SetKeyName(11, "Net.ico");
            this.imageList1.Images.SetKeyName(12, "HD.ico");
            this.imageList1.Images.SetKeyName(13, "Display.ico");
            this.imageList1.Images.SetKeyName(14, "wireshark.jpg");
            this.imageList1.Images.SetKeyName(15, "Display 47.ico");
            this.imageList1.Images.SetKeyName(16, "ps.jpg");
            this.imageList1.Images.SetKeyName(17, "putty.jpg");
            this.imageList1.Images.SetKeyName(18, "start.ico");
            this.imageList1.Images.SetKeyName(19, "SELREFEN_i2a.bmp");
            this.imageList1.Images.SetKeyName(20, "SELREFEN_i2a.png");
            this.imageList1.Images.SetKeyName(21, "Window 34.ico");
            this.imageList1.Images.SetKeyName(22, "CP 15.ico");
            this.imageList1.Images.SetKeyName(23, "Folder 017.ico");
            this.imageList1.Images.SetKeyName(24, "Folder 014.ico");
            this.imageList1.Images.SetKeyName(25, "CP 30.ico");
            this.imageList1.Images.SetKeyName(26, "Window 34.ico");
            this.imageList1.Images.SetKeyName(27, "chameleon-pencil-200.png");
            this.imageList1.Images.SetKeyName(28, "ScheduledTasks.ico");
            this.imageList1.Images.SetKeyName(29, "favicon.ico");
            this.imageList1.Images.SetKeyName(30, "services.png");
            this.imageList1.Images.SetKeyName(31, "services_icon.png");
            // 
            // menuStrip2
            // 
            this.menuStrip2.AllowItemReorder = true;
            this.menuStrip2.BackColor = System.Drawing.Color.Transparent;
            this.menuStrip2.Dock = System.Windows.Forms.DockStyle.Left;
            this.menuStrip2.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.menuStrip2.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.menuStrip2.Location = new System.Drawing.Point(0, 0);
            this.menuStrip2.Name = "menuStrip2";
            this.menuStrip2.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.menuStrip2.ShowItemToolTips = true;
            this.menuStrip2.Size = new System.Drawing.Size(6, 40);
            this.menuStrip2.TabIndex = 1;
            this.menuStrip2.Text = "menuStrip2";
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Transparent;
            this.panel1.Controls.Add(this.clockControl1);
            this.panel1.Controls.Add(this.menuStrip2);
            this.panel1.Location = new System.Drawing.Point(83, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(717, 40);
            this.panel1.TabIndex = 2;
            // 
            // clockControl1
            // 
            this.clockControl1.Location = new System.Drawing.Point(609, 3);
            this.clockControl1.Name = "clockControl1";
            this.clockControl1.Size = new System.Drawing.Size(105, 31);
            this.clockControl1.TabIndex = 2;
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ClientSize = new System.Drawing.Size(800, 40);
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.menuStrip1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MainMenuStrip = this.menuStrip1;
            this.MinimumSize = new System.Drawing.Size(40, 40);
            this.Name = "Form1";
            this.Opacity = 0.9D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Form1";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem testToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem test21ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem asdfToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem asdfToolStripMenuItem1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.MenuStrip menuStrip2;
        private System.Windows.Forms.Panel panel1;
        private ClockControl clockControl1;

        private static readonly object Locker = new object();
        private delegate void RemoveListItem(ToolStripMenuItem i);
    }
}
