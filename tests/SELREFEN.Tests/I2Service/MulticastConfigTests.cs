/*
 * Drives the installer's multicast dialog on a copied install tree: once shown, it checks the
 * listed groups, types a new port into the second row and presses OK, then reloads the tree's
 * config to see that port written back.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SELREFEN.I2.I2Service;
using SELREFEN.I2.Util;
using SELREFEN.Tests.I2;
using Xunit;

namespace SELREFEN.Tests.I2Service
{
    public class MulticastConfigTests
    {
        // the installer's dialog (needs a display: Xvfb)
        [Fact]
        public void TheInstallersDialogListsTheTreesMulticastGroupsAndWritesAnEditedPortBackOnOk()
        {
            string root = InstallTree.Make();
            using (var dlg = new MulticastConfig())
            {
                dlg.TargetDir = root;
                // The handler runs inside ShowDialog's modal loop; clicking the accept button
                // closes the dialog, which lets ShowDialog return below.
                dlg.Shown += (o, e) =>
                {
                    var grid = dlg.Controls.OfType<DataGridView>().Single();
                    Assert.Equal(new object[] { "Routine", "Priority" }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                    // Row 1 is Priority and column 2 its port; the reload below expects 7790 there
                    // while Routine keeps 7787.
                    grid.CurrentCell = grid.Rows[1].Cells[2];
                    grid.BeginEdit(true);
                    grid.EditingControl.Text = "7790";
                    ((Button)dlg.AcceptButton).PerformClick();
                };
                Assert.Equal(DialogResult.OK, dlg.ShowDialog());
            }
            Config.LoadConfigFile(Path.Combine(root, "Config", "I2AppConfig.xml"));
            Assert.Equal(new[] { "7787", "7790" }, Config.MsgIngesterMulticastConfigs.Select(m => m.Port));
        }
    }
}
