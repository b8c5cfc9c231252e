/*
 * Builds a borderless bar at the top of the screen with a Start menu and a second strip of icons
 * for running programs. The Start menu's categories and entries come from a configuration section
 * picked by the machine's bitness. Clicking an entry asks for confirmation if needed, takes a
 * snapshot of the process list, and then starts the program or triggers a reboot or shutdown.
 * After 250 ms it treats the first new process that is still running as the launched one. That
 * process is stored in runningProcesses and tagged on a new icon in menuStrip2. Its Exited event
 * posts RemoveIcon back to the UI thread, and Locker guards the dictionary and icon updates that
 * both paths share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ShellLib;

namespace ShellDotNet
{
    public partial class Form1 : ShellFormBase
    {
        /// <summary>
        /// Maps a display key to the process started for it; the key is the menu text, with a "(n)"
        /// suffix for repeat launches. AddIcon adds entries and RemoveIcon deletes them.
        /// </summary>
        private readonly Dictionary<string, Process> runningProcesses;
        /// <summary>
        /// Holds RemoveListItemMethod so RemoveIcon can hand it to menuStrip2.Invoke.
        /// </summary>
        private readonly RemoveListItem removeListItem;

        public Form1()
        {
            runningProcesses = new Dictionary<string, Process>();
            InitializeComponent();
            SuspendLayout();
            // Pauses the clock's refresh timer while the session is locked; the next line restarts
            // it on unlock.
            SessionLocked += (o, e) => clockControl1.TmrRefresh.Stop();
            SessionUnlocked += (o, e) => clockControl1.TmrRefresh.Start();
            // Makes the panel span the primary screen minus 80 pixels, so a 1920-pixel-wide screen
            // gives a 1840-pixel panel.
            panel1.Size = new Size(Screen.PrimaryScreen.Bounds.Width - 80, 40);
            ResumeLayout(false);
            PerformLayout();
            InitConfigItems();
            // Keeps the bar behind other windows, and clicking it sends it back again.
            SendToBack();
            Click += (o, e) => SendToBack();
            removeListItem = RemoveListItemMethod;
            Tools.EnableTimeout();
            OnSessionUnlock();
        }

        private void RemoveListItemMethod(ToolStripMenuItem i)
        {
            menuStrip2.Items.Remove(i);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true; //ignore close requests like keyboard alt-f4
        }

        /// <summary>
        /// Reads "MenuStrip64" on 64-bit systems and "MenuStrip32" otherwise. Each category becomes
        /// a submenu under a single Start item, and each entry's click runs ClickItem.
        /// </summary>
        private void InitConfigItems()
        {
            string sectionName = "MenuStrip32";
            if (Win32.Is64Bit())
            {
                sectionName = "MenuStrip64";
            }

            MenuStripConfigSection section = (MenuStripConfigSection) ConfigurationManager.GetSection(sectionName);
            var categorizedEntries = new Dictionary<string, List<MenuItem>>();
            var listItems = new List<MenuItem>();
            CategorizeEntries(section, categorizedEntries, listItems);
            var startItem = new ToolStripMenuItem("Start", LoadImage("start.ico"));
            menuStrip1.Items.Add(startItem);
            foreach (string cat in categorizedEntries.Keys)
            {
                ToolStripMenuItem categorymenuItem;

                categorymenuItem = new ToolStripMenuItem(cat);
                startItem.DropDownItems.Add(categorymenuItem);
                List<MenuItem> menuItems = categorizedEntries[cat];
                int count = 0;
                foreach (MenuItem item in menuItems)
                {
                    EventHandler ev = ClickItem;

                    // Finds the configuration entry by its displayed text, so two entries with the
                    // same Text both resolve to the first one in listItems. Any exception from
                    // launching is shown in an error box instead of escaping the click.
                    void ClickItem(object o, EventArgs e)
                    {                                            
                        var m = (ToolStripMenuItem) o;
                        MenuItem i = listItems.Find(menuItem => menuItem.Text == m.Text);
                        try
                        {
                            if (!ReceivePositiveConfirmation(i))
                            {
                                return;
                            }
                            Process[] processesBefore = Process.GetProcesses();
                            HandleButtonClick(i);
                            // Gives the started process time to appear before
                            // AddRemoveToolstripIcon takes the second snapshot to compare with
                            // processesBefore.
                            Thread.Sleep(250);
                            AddRemoveToolstripIcon(i, processesBefore);
                        }
                        catch (Exception x)
                        {
                            MessageBox.Show(x.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }

                    categorymenuItem.DropDownItems.Add(item.Text, LoadImage(item), ev);
                    count++;
                }
                if (count == 0)
                {
                    startItem.DropDownItems.Remove(categorymenuItem);    
                }
            }
        }

        /// <summary>
        /// Checks for "reboot" before "shutdown", ignoring case, so text containing both words
        /// reboots. Any other entry starts Prog with Args and waits up to 5 s for it to become
        /// idle. An InvalidOperationException from that wait is ignored.
        /// </summary>
        private static void HandleButtonClick(MenuItem item)
        {
            Process p = null;
            if (item.Text.ToLower().Contains("reboot"))
            {
                SendMessageToI2(true);
            }
            else if (item.Text.ToLower().Contains("shutdown"))
            {
                SendMessageToI2(false);
            }
            else
            {
                p = Process.Start(item.Prog, item.Args);
            }

            try
            {
                if (p != null)
                {
                    p.WaitForInputIdle(5000); //this could return false if prog takes longer to load.
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Shows the Win32 error code when Tools.ShutdownAndReboot returns false, then calls
        /// CallI2ToStop whether or not it succeeded.
        /// </summary>
        private static void SendMessageToI2(bool reboot)
        {
            if (!Tools.ShutdownAndReboot(reboot))
            {
                string msg = string.Format("failed to InitiateSystemShutdownEx for restart. Win32Error = {0}",
                    Marshal.GetLastWin32Error());
                MessageBox.Show(msg);
            }
            CallI2ToStop();
        }

        /// <summary>
        /// Returns true at once when Confirm is false; otherwise only an OK click returns true.
        /// </summary>
        private static bool ReceivePositiveConfirmation(MenuItem item)
        {
            if (item.Confirm)
            {
                string message = string.Format("Please confirm launch of {0}", item.Text);
                DialogResult res = MessageBox.Show(message, "Confirmation", MessageBoxButtons.OKCancel);
                if (res != DialogResult.OK)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds processes present after the launch but not before, using ProcessComparer, and
        /// drops those that have already exited. When none remain, First throws
        /// InvalidOperationException, which is caught, so no icon is added. When several remain,
        /// only the first in enumeration order gets an icon.
        /// </summary>
        private void AddRemoveToolstripIcon(MenuItem item, IEnumerable<Process> processesBefore)
        {
            Process[] processesAfter = Process.GetProcesses();
            IEnumerable<Process> newprocesses = processesAfter.Except(processesBefore, new ProcessComparer()).Where(p => !p.HasExited);
            try
            {
                Process newProcess = newprocesses.First();
                newProcess.EnableRaisingEvents = true;
                // Exited is raised on a thread-pool thread, so RemoveIcon is marshalled to the
                // UI thread.
                newProcess.Exited += (sender, args) => BeginInvoke((MethodInvoker) RemoveIcon);
                AddIcon(item, newProcess);
            }
            catch (InvalidOperationException)
            {}
        }

        private void AddIcon(MenuItem item, Process tag)
        {
            lock (Locker)
            {
                // Counts existing keys that start with the item text. For example, if "Notepad"
                // and "Notepad(1)" exist, sum is 2 and the key becomes "Notepad(2)". The loop then
                // raises the suffix until the key is unused.
                int sum = runningProcesses.Keys.Count(p => p.StartsWith(item.Text));
                string key = sum > 0 ? item.Text + "(" + sum + ")" : item.Text;
                while (runningProcesses.ContainsKey(key))
                {
                    sum++;
                    key = item.Text + "(" + sum + ")";
                }
                // A null process adds no dictionary entry and no icon.
                if (tag == null)
                {
                    return;
                }
                runningProcesses.Add(key, tag);
                var t = new ToolStripMenuItem
                    {
                        Image = LoadImage(item),
                        Tag = tag
                    };
                t.Click += RunningItemClick;
                menuStrip2.Items.Add(t);
            }
        }

        /// <summary>
        /// Collects every icon whose tagged process has exited and deletes the dictionary entry
        /// holding that same process. If no entry matches, First throws and the exception is
        /// caught. The icons are removed after the lock is released.
        /// </summary>
        private void RemoveIcon()
        {
            var list = new List<ToolStripMenuItem>();
            lock (Locker)
            {
                foreach (ToolStripMenuItem t in menuStrip2.Items)
                {
                    var proc = (Process) t.Tag;
                    if (proc == null || !proc.HasExited)
                    {
                        continue;
                    }
                    list.Add(t);
                    IEnumerable<KeyValuePair<string, Process>> query = runningProcesses.Where(p => p.Value.Equals(proc));
                    try
                    {
                        string key = query.First().Key;
                        //throws an invalidoperation exception if q is empty
                        runningProcesses.Remove(key);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            // Removal goes through Invoke on the menu strip's thread.
            list.ForEach(i => menuStrip2.Invoke(removeListItem, i));
            list.Clear();
        }

        /// <summary>
        /// Restores the window with ShowWindow first if it is minimized, then brings it to the
        /// foreground. Icons without a process tag are ignored.
        /// </summary>
        private static void RunningItemClick(object sender, EventArgs e)
        {
            var t = (ToolStripMenuItem) sender;
            if (t.Tag == null)
            {
                return;
            }
            var p = (Process) t.Tag;
            if (Win32.IsIconic(p.MainWindowHandle))
            {
                Win32.ShowWindow(p.MainWindowHandle, 9);
            }
            Win32.SetForegroundWindow(p.MainWindowHandle);
        }

        /// <summary>
        /// Looks the name up as a key in imageList1 first, then falls back to loading a file from
        /// the "images" folder under the current directory. A null or empty name, or a file that
        /// fails to load, gives null.
        /// </summary>
        private Image LoadImage(string icon)
        {
            Image tempImage = null;

            if (!string.IsNullOrEmpty(icon))
            {
                tempImage = imageList1.Images[icon];
                if (tempImage == null)
                {
                    try
                    {
                        tempImage = Image.FromFile(Path.Combine(Path.Combine(Environment.CurrentDirectory, "images"), icon));
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
            return tempImage;
        }

        private Image LoadImage(MenuItem link)
        {
            return LoadImage(link.Icon);
        }

        /// <summary>
        /// Adds every entry to listItems in configuration order and groups the entries by Category,
        /// keeping their order within each category.
        /// </summary>
        private static void CategorizeEntries(MenuStripConfigSection section, IDictionary<string, List<MenuItem>> categorizedEntries, ICollection<MenuItem> listItems)
        {
            foreach (MenuItem x in section.MenuRootItems.Cast<MenuItem>())
            {
                listItems.Add(x);
                string cat = x.Category;
                if (categorizedEntries.ContainsKey(cat))
                {
                    categorizedEntries[cat].Add(x);
                }
                else
                {
                    var tempEntries = new List<MenuItem>
                        {
                            x
                        };
                    categorizedEntries.Add(cat, tempEntries);
                }
            }
        }
    }
}
