/*
 * Loads the config file when the form loads and keeps each Multicast element on the grid row that
 * shows it. On OK, it writes the edited address, port and interface address back into those same
 * elements and saves the whole document. Whitespace is preserved, and Cancel closes only through
 * its DialogResult.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace SELREFEN.I2.I2Service
{
    /// <summary>
    /// The installer's dialog: the multicast groups (Config/MsgIngester/Multicast) of
    /// Config/I2AppConfig.xml under TargetDir, with their address, port and interface address. OK
    /// writes them back to the file, Cancel changes nothing.
    /// </summary>
    public class MulticastConfig : Form
    {
        private XmlDocument doc;

        public string TargetDir { get; set; }

        public MulticastConfig()
        {
            InitializeComponent();
        }

        private string ConfigFile
        {
            get { return Path.Combine(TargetDir, "Config", "I2AppConfig.xml"); }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            doc = new XmlDocument();
            // Keeps the file's own indentation and line breaks, so saving changes only the edited
            // attributes.
            doc.PreserveWhitespace = true;
            doc.Load(ConfigFile);
            foreach (XmlElement mcast in doc.SelectNodes("/Config/MsgIngester/Multicast"))
            {
                int row = dataGridView1.Rows.Add(mcast.GetAttribute("name"), mcast.GetAttribute("address"), mcast.GetAttribute("port"), mcast.GetAttribute("ifAddress"));
                // The row keeps its element, so OK writes to that node; users cannot add rows, so
                // every row has one.
                dataGridView1.Rows[row].Tag = mcast;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Commits a cell still being edited, whose value would otherwise not reach
            // Cells[n].Value.
            dataGridView1.EndEdit();
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                XmlElement mcast = (XmlElement)row.Tag;
                // Convert.ToString turns a null cell into "", so a cleared cell writes an empty
                // attribute; the read-only name is never written back.
                mcast.SetAttribute("address", Convert.ToString(row.Cells[1].Value));
                mcast.SetAttribute("port", Convert.ToString(row.Cells[2].Value));
                mcast.SetAttribute("ifAddress", Convert.ToString(row.Cells[3].Value));
            }
            doc.Save(ConfigFile);
        }

        private void InitializeComponent()
        {
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.dataGridView1.Columns.Add("name", "Name");
            this.dataGridView1.Columns.Add("address", "Address");
            this.dataGridView1.Columns.Add("port", "Port");
            this.dataGridView1.Columns.Add("ifAddress", "Interface address");
            this.dataGridView1.Columns[0].ReadOnly = true;
            this.dataGridView1.Location = new System.Drawing.Point(12, 12);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.Size = new System.Drawing.Size(436, 120);
            this.dataGridView1.TabIndex = 0;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(292, 142);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(373, 142);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            // 
            // MulticastConfig
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(460, 177);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MulticastConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "I2 Multicast Configuration";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
    }
}
