/*
 * Runs as a tray icon whose context menu lists the entries of the Windows hosts file and lets one
 * of them be made the active entry. At load a FileSystemWatcher is set on the hosts folder, and
 * ParseHostsFile reads the file into stHost records. BuildHostsTray turns those records into menu
 * items keyed by IP. A left click passes an item's IP to UpdateHosts, which rewrites the file so
 * active lines without that IP are commented out and commented lines starting with it are
 * restored; a right click copies a host name. Outside changes to the file raise
 * fileWatcher_Changed, which rebuilds the menu on the UI thread, and Exit can comment out every
 * active line.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace HostSwitcher {
    /// <summary>
    /// The form only hosts the tray icon; the menu is rebuilt from the file each time instead of
    /// being kept in sync item by item.
    /// </summary>
    public class MainScreen : Form {
        #region Components
        /// <summary>
        /// Shows cmsHosts as its context menu and is hidden on exit.
        /// </summary>
        private System.Windows.Forms.NotifyIcon trayHosts;
        /// <summary>
        /// Rebuilt by BuildHostsTray: item 0 is the no-hosts entry, which
        /// exitToolStripMenuItem_Click reads by index, followed by one item per parsed host and
        /// then the View and Exit commands.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip cmsHosts;
        /// <summary>
        /// One-shot timer that hides the form 200 ms after start.
        /// </summary>
        private System.Windows.Forms.Timer tmrUI;
        /// <summary>
        /// Watches the hosts folder; created in CreateHostsFileWatcher and switched off by
        /// UpdateHosts during its own writes.
        /// </summary>
        private FileSystemWatcher fileWatcher;
        #endregion

        /// <summary>
        /// Disposing components also disposes the tray icon, menu and timer, which were created
        /// inside that container.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainScreen));
            this.trayHosts = new System.Windows.Forms.NotifyIcon(this.components);
            this.cmsHosts = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tmrUI = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // trayHosts
            // 
            this.trayHosts.ContextMenuStrip = this.cmsHosts;
            this.trayHosts.Icon = ((System.Drawing.Icon)(resources.GetObject("trayHosts.Icon")));
            this.trayHosts.Text = "Host Switcher";
            this.trayHosts.Visible = true;
            // 
            // cmsHosts
            // 
            this.cmsHosts.Name = "cmsHosts";
            this.cmsHosts.Size = new System.Drawing.Size(61, 4);
            // 
            // tmrUI
            // 
            this.tmrUI.Enabled = true;
            this.tmrUI.Interval = 200;
            this.tmrUI.Tick += new System.EventHandler(this.tmrUI_Tick);
            // 
            // MainScreen
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(68, 50);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainScreen";
            this.Opacity = 0D;
            this.ShowInTaskbar = false;
            this.Text = "Main Screen";
            this.Load += new System.EventHandler(this.MainScreen_Load);
            this.ResumeLayout(false);

        }
        #endregion

        public MainScreen() {
            InitializeComponent();
        }

        /// <summary>
        /// The watcher is created before the first menu is built, so UpdateHosts can reach it once
        /// items become clickable.
        /// </summary>
        private void MainScreen_Load(object sender, EventArgs e) {
            CreateHostsFileWatcher();
            BuildHostsTray();
        }

        /// <summary>
        /// Application.Run shows the form, but with zero opacity, no border and no taskbar button
        /// it is never seen; this single tick hides it so only the tray icon remains.
        /// </summary>
        private void tmrUI_Tick(object sender, EventArgs e) {
            tmrUI.Enabled = false;
            this.Visible = false;
        }

        #region Parse Hosts Structure
        /// <summary>
        /// One parsed hosts line; Selected means the line was active (started with a digit) rather
        /// than commented out.
        /// </summary>
        public struct stHost {
            public string HostDescription;
            public string HostName;
            public string IP;
            public bool Selected;
        }
        #endregion

        #region Parse Hosts
        /// <summary>
        /// Reads the whole file first, trimmed and with tabs turned into spaces, then recognises
        /// two layouts. noHosts comes back true unless a kept entry is active. On any exception a
        /// message is shown and the entries gathered so far are returned.
        /// </summary>
        private IList<stHost> ParseHostsFile(ref bool noHosts) {
            noHosts = true;
            IList<string> lstHostFile = new List<string>();
            IList<stHost> lstHosts = new List<stHost>();
            try {
                FileInfo hostFile = new FileInfo(GetHostsFilename());
                StreamReader reader = hostFile.OpenText();
                while(!reader.EndOfStream) {
                    string line = reader.ReadLine();
                    line = line.Trim();
                    lstHostFile.Add(line.Replace("\t", " ").Replace("\r", " ").Replace("\n", " "));
                }
                reader.Close();

                for(int i = 0; i < lstHostFile.Count; i++) {
                    if(lstHostFile[i].StartsWith("# ") && i + 1 < lstHostFile.Count && (StartWithNumberCommented(lstHostFile[i + 1]) || StartWithNumber(lstHostFile[i + 1]))) {
                        // Every "# " in the label is removed, not only the leading one.
                        string comment = lstHostFile[i].Replace("# ", "");
                        string sentence = lstHostFile[i + 1];

                        string hostIP = sentence.Replace("#", "");
                        if(hostIP.IndexOf(" ") > -1) {
                            hostIP = hostIP.Substring(0, hostIP.IndexOf(" "));
                        }

                        string hostName = string.Empty;
                        if(sentence.IndexOf(" ") > -1 && sentence.IndexOf(" ") < sentence.Length) {
                            // The name is all text after the first space, so several names or a
                            // trailing comment stay in it.
                            hostName = sentence.Substring(sentence.IndexOf(" ")).Trim();
                        }

                        string hostDescription = comment + " [" + hostName + " at " + hostIP + "]";
                        bool hostSelected = StartWithNumber(sentence);

                        bool existHost = false;
                        // Entries are keyed by IP: the first line seen for an IP wins and later
                        // ones are dropped, matching the menu, where each item's Name is its IP.
                        foreach(stHost host in lstHosts) {
                            if(host.IP == hostIP) {
                                existHost = true;
                            }
                        }
                        // A line without both an IP and a name gives no entry and does not affect
                        // noHosts.
                        if(!existHost && !string.IsNullOrEmpty(hostIP) && !string.IsNullOrEmpty(hostName)) {
                            stHost oHost = new stHost();
                            oHost.HostDescription = hostDescription;
                            oHost.HostName = hostName;
                            oHost.IP = hostIP;
                            oHost.Selected = hostSelected;
                            lstHosts.Add(oHost);

                            if(hostSelected) {
                                noHosts = false;
                            }
                        }
                    } else if((StartWithNumberCommented(lstHostFile[i]) || StartWithNumber(lstHostFile[i])) && (i - 1 < 0 || !lstHostFile[i - 1].StartsWith("# "))) {
                        string hostIP = lstHostFile[i].Replace("#", "");
                        if(hostIP.IndexOf(" ") > -1) {
                            hostIP = hostIP.Substring(0, hostIP.IndexOf(" "));
                        }

                        string sentence = string.Empty;
                        if(lstHostFile[i].IndexOf(" ") > -1) {
                            sentence = lstHostFile[i].Substring(lstHostFile[i].IndexOf(" ") + 1).TrimStart();
                        }
                        string hostName = sentence;
                        if(sentence.IndexOf(" ") > -1) {
                            // Only the first token after the IP is kept as the name; anything
                            // after a "#" becomes the label.
                            hostName = sentence.Substring(0, sentence.IndexOf(" ")).Trim();
                        }

                        string comment = string.Empty;
                        if(sentence.IndexOf("#") > -1 && sentence.IndexOf("#") + 1 < sentence.Length) {
                            comment = sentence.Substring(sentence.IndexOf("#") + 1).Trim();
                        }

                        string hostDescription = comment + " [" + hostName + " at " + hostIP + "]";
                        bool hostSelected = StartWithNumber(lstHostFile[i]);

                        bool existHost = false;
                        foreach(stHost host in lstHosts) {
                            if(host.IP == hostIP) {
                                existHost = true;
                            }
                        }
                        if(!existHost && !string.IsNullOrEmpty(hostIP) && !string.IsNullOrEmpty(hostName)) {
                            stHost oHost = new stHost();
                            oHost.HostDescription = hostDescription;
                            oHost.HostName = hostName;
                            oHost.IP = hostIP;
                            oHost.Selected = hostSelected;
                            lstHosts.Add(oHost);

                            if(hostSelected) {
                                noHosts = false;
                            }
                        }
                    }
                }
            } catch(Exception ex) {
                MessageBox.Show("Error parsing hosts file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return lstHosts;
        }
        #endregion

        #region Build Tray Menu
        /// <summary>
        /// Rebuilds the menu from scratch on every call, so it shows the file as last parsed; the
        /// initial noHosts value is overwritten by ParseHostsFile.
        /// </summary>
        private void BuildHostsTray() {
            try {
                bool noHosts = false;
                IList<stHost> lstHosts = ParseHostsFile(ref noHosts);

                cmsHosts.Items.Clear();

                ToolStripMenuItem noHostsItem = new ToolStripMenuItem();
                // With an empty Name, a left click calls UpdateHosts with an empty IP, which
                // comments out every active line; the item is checked when no parsed entry is
                // active.
                noHostsItem.Name = "";
                noHostsItem.Text = "[No hosts]";
                noHostsItem.Checked = noHosts;
                noHostsItem.MouseUp += new MouseEventHandler(menuItem_MouseUp);
                cmsHosts.Items.Add(noHostsItem);

                ToolStripSeparator sepNoHosts = new ToolStripSeparator();
                sepNoHosts.Size = new System.Drawing.Size(149, 6);
                cmsHosts.Items.Add(sepNoHosts);

                foreach(stHost host in lstHosts) {
                    ToolStripMenuItem hostItem = new ToolStripMenuItem();
                    // Name carries the IP for UpdateHosts, and Tag carries the host name text for
                    // GetHostAddress.
                    hostItem.Name = host.IP;
                    hostItem.Text = host.HostDescription;
                    hostItem.Tag = host.HostName;
                    hostItem.Checked = host.Selected;
                    hostItem.MouseUp += new MouseEventHandler(menuItem_MouseUp);
                    cmsHosts.Items.Add(hostItem);
                }

                ToolStripSeparator sep = new ToolStripSeparator();
                sep.Size = new System.Drawing.Size(149, 6);
                cmsHosts.Items.Insert(cmsHosts.Items.Count, sep);

                ToolStripMenuItem viewHostsFile = new ToolStripMenuItem();
                viewHostsFile.Name = "viewHostsToolStripMenuItem";
                viewHostsFile.Size = new System.Drawing.Size(152, 22);
                viewHostsFile.Text = "&View Hosts File";
                viewHostsFile.Click += new EventHandler(viewHostsToolStripMenuItem_Click);
                cmsHosts.Items.Insert(cmsHosts.Items.Count, viewHostsFile);

                ToolStripSeparator sep2 = new ToolStripSeparator();
                sep2.Size = new System.Drawing.Size(149, 6);
                cmsHosts.Items.Insert(cmsHosts.Items.Count, sep2);

                ToolStripMenuItem exit = new ToolStripMenuItem();
                exit.Name = "exitToolStripMenuItem";
                exit.Size = new System.Drawing.Size(152, 22);
                exit.Text = "&Exit";
                exit.Click += new EventHandler(exitToolStripMenuItem_Click);
                cmsHosts.Items.Insert(cmsHosts.Items.Count, exit);
            } catch(Exception ex) {
                MessageBox.Show("Error creating tray menu: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Left click activates the item's IP in the file and moves the single check mark to it,
        /// unless the file could not be updated; right click copies a host name to the clipboard.
        /// </summary>
        private void menuItem_MouseUp(object sender, MouseEventArgs e) {
            try {
                if(e.Button == MouseButtons.Left) {
                    // Name is the IP for host items and empty for the no-hosts item.
                    ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;
                    string ipHost = menuItem.Name;
                    // If the file was not rewritten, the check marks are left as they were.
                    if(!UpdateHosts(ipHost)) {
                        return;
                    }
                    // Every menu item, View and Exit included, is unchecked before the clicked one
                    // is checked, leaving a single mark.
                    foreach(ToolStripItem item in cmsHosts.Items) {
                        if(item.GetType() == typeof(ToolStripMenuItem)) {
                            ((ToolStripMenuItem)item).Checked = false;
                        }
                    }
                    menuItem.Checked = true;
                } else if(e.Button == MouseButtons.Right) {
                    ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;
                    // On the no-hosts item Tag is null, so its own text is copied.
                    Clipboard.SetText(GetHostAddress(menuItem));
                }
            } catch(Exception ex) {
                MessageBox.Show("Error in tray menu mouse up: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Falls back to the item text when Tag holds no host name; otherwise scans back from the
        /// first "." to the preceding space and keeps the text up to the next space.
        /// </summary>
        private string GetHostAddress(ToolStripMenuItem menuItem) {
            string hostAddress = menuItem.Text;
            try {
                string hostName = menuItem.Tag as string;
                if(!string.IsNullOrEmpty(hostName)) {
                    // For example, with Tag "dev.local api.local" the first "." is at 3 and the
                    // scan back reaches -1 without meeting a space. The substring is then the
                    // whole text, which is cut at the space to "dev.local". With no "." at all,
                    // index starts at -1 and the same start-of-text path follows.
                    int index = hostName.IndexOf(".");
                    while(index >= 0) {
                        if(hostName[index] == ' ') {
                            break;
                        }
                        index--;
                    }
                    hostAddress = hostName.Substring(index + 1);
                    if(hostAddress.IndexOf(" ") > -1) {
                        hostAddress = hostAddress.Substring(0, hostAddress.IndexOf(" ")).Trim();
                    }
                }
            } catch(Exception ex) {
                MessageBox.Show("Error in GetHostAddress: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return hostAddress;
        }

        /// <summary>
        /// Lines starting with "#" plus the IP are uncommented, active lines not containing the IP
        /// are commented, and all others pass through unchanged; the IP counts only whole, so
        /// 10.0.0.1 does not match 10.0.0.10. An empty ipHost comments every active line. Line
        /// endings are rewritten as CRLF. Returns false when the file could not be updated.
        /// </summary>
        private bool UpdateHosts(string ipHost) {
            // The whole file is read and rebuilt in memory before anything is written, so a read
            // failure leaves the file untouched.
            try {
                StringBuilder newHost = new StringBuilder();
                FileInfo hostFile = new FileInfo(GetHostsFilename());
                StreamReader reader = hostFile.OpenText();
                // Not followed by another address character, so 10.0.0.1 is not read in 10.0.0.10.
                string wholeIP = Regex.Escape(ipHost) + "(?![\\w.:])";
                while(!reader.EndOfStream) {
                    string line = reader.ReadLine();

                    if(!string.IsNullOrEmpty(ipHost) && Regex.IsMatch(line, "^#" + wholeIP)) {
                        line = line.Substring(1);

                    } else if(string.IsNullOrEmpty(ipHost) || !Regex.IsMatch(line, "(?<![\\w.:])" + wholeIP)) {
                        if(StartWithNumber(line)) {
                            line = "#" + line;
                        }
                    }

                    newHost.Append(line + "\r\n");
                }
                reader.Close();

                // Events are off only for this write, so it does not trigger fileWatcher_Changed;
                // the finally turns them back on even when the write throws.
                fileWatcher.EnableRaisingEvents = false;
                try {
                    TextWriter newFile = new StreamWriter(GetHostsFilename());
                    newFile.Write(newHost.ToString());
                    newFile.Flush();
                    newFile.Close();
                } finally {
                    fileWatcher.EnableRaisingEvents = true;
                }
                return true;
            } catch(Exception ex) {
                MessageBox.Show("Error updating hosts file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        #endregion

        #region HostsFileWatcher
        /// <summary>
        /// Watches the folder rather than the file, narrowed by Filter to the name "hosts"; only
        /// Changed is handled.
        /// </summary>
        private void CreateHostsFileWatcher() {
            try {
                fileWatcher = new System.IO.FileSystemWatcher();
                fileWatcher = new System.IO.FileSystemWatcher(GetHostsPath());
                fileWatcher.Changed += new System.IO.FileSystemEventHandler(fileWatcher_Changed);
                // LastWrite is the filter that reports edits to the file's content, such as saving
                // it in Notepad.
                fileWatcher.NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName | System.IO.NotifyFilters.LastWrite;
                fileWatcher.EnableRaisingEvents = true;
                fileWatcher.Filter = "hosts";
            } catch(Exception ex) {
                MessageBox.Show("Error monitoring hosts file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The event first arrives on a watcher thread, where this method waits 700 ms and then
        /// re-invokes itself on the form's thread. There InvokeRequired is false, so BuildHostsTray
        /// runs after a second wait, because the menu may only be touched from the UI thread.
        /// </summary>
        private void fileWatcher_Changed(object sender, FileSystemEventArgs e) {
            try {
                Thread.Sleep(700);// Because bug detect events
                if(!this.InvokeRequired) {
                    BuildHostsTray();
                } else {
                    this.Invoke(new System.IO.FileSystemEventHandler(this.fileWatcher_Changed), new object[] { sender, e });
                }
            } catch(Exception ex) {
                MessageBox.Show("Error monitoring hosts file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region Tray Menu Events
        private void viewHostsToolStripMenuItem_Click(object sender, EventArgs e) {
            try {
                // The path is quoted so it stays a single argument even if it contains spaces.
                ProcessStartInfo procInfo = new ProcessStartInfo("notepad.exe");
                procInfo.Arguments = "\"" + GetHostsFilename() + "\"";
                System.Diagnostics.Process.Start(procInfo);
            } catch(Exception ex) {
                MessageBox.Show("Error showing hosts file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e) {
            try {
                // Item 0 is the no-hosts entry; when it is unchecked some host is active and the
                // user is asked. No is the default button and comments out every active line,
                // while Yes leaves the file as it is.
                if(!((ToolStripMenuItem)cmsHosts.Items[0]).Checked) {
                    DialogResult dr = MessageBox.Show("Keep current host configuration ?", "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    if(dr == DialogResult.No) {
                        UpdateHosts(string.Empty);
                    }
                }
                // The icon is hidden first so it leaves the notification area before the message
                // loop ends.
                trayHosts.Visible = false;
                Application.Exit();
            } catch(Exception ex) {
                MessageBox.Show("Error exitting application: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region UTIL
        /// <summary>
        /// Resolves to the drivers\etc folder under the Windows system directory, such as
        /// C:\Windows\System32\drivers\etc.
        /// </summary>
        private string GetHostsPath() {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
            return Path.Combine(path, "drivers\\etc");
        }

        private string GetHostsFilename() {
            return Path.Combine(GetHostsPath(), "hosts");
        }

        private bool StartWithNumber(string str) {
            // True when the first character is a digit. This is the only test for an active host
            // line, so lines such as "::1" are ignored by the parser and never commented out by
            // UpdateHosts.
            return Regex.IsMatch(str, "^\\d{1}");
        }

        private bool StartWithNumberCommented(string str) {
            return Regex.IsMatch(str, "^#{1}\\d{1}");
        }
        #endregion
    }
}
