/*
 * Drives MainScreen end to end by giving each test a fresh temporary working folder with a hosts
 * file, then building and showing the form. It reaches the form's private menu, tray icon, watcher
 * and handlers through reflection. Message boxes are answered by a timer that scans the open
 * forms. File changes and launched processes are awaited by pumping messages. Tests check the
 * rewritten hosts text, the menu items' text, names and check marks, or the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace HostSwitcher.Tests {
    /// <summary>
    /// Each test runs MainScreen in its own working folder holding "drivers\etc/hosts", the path
    /// the program resolves under Mono. One class, since the working folder is process-wide.
    /// </summary>
    public class MainScreenTests : IDisposable {
        /// <summary>
        /// Captured when the test object is built so that Dispose can put the process back where it
        /// was.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so every instance gets a folder name
        /// of its own.
        /// </summary>
        private readonly string workDirectory = Path.Combine(Path.GetTempPath(), "hostswitcher-" + Guid.NewGuid().ToString("N"));
        private readonly string hostsFile;
        private MainScreen screen;
        private readonly List<string> boxTexts = new List<string>();

        public MainScreenTests() {
            // On Unix the backslash is not a separator, so this creates one folder whose name
            // contains it.
            string etcDirectory = Path.Combine(workDirectory, "drivers\\etc");
            Directory.CreateDirectory(etcDirectory);
            hostsFile = Path.Combine(etcDirectory, "hosts");
            // The folder is switched to only after it exists, so the MainScreen built later
            // resolves its hosts path inside it.
            Environment.CurrentDirectory = workDirectory;
        }

        public void Dispose() {
            // Stays null when a test never calls Start. The watcher and tray icon are disposed by
            // hand, and a null watcher field is tolerated.
            if(screen != null) {
                ((IDisposable)Field("fileWatcher"))?.Dispose();
                ((NotifyIcon)Field("trayHosts")).Dispose();
                screen.Dispose();
            }
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(workDirectory, true);
        }

        #region Helpers
        /// <summary>
        /// Passing null writes nothing, which leaves the file absent for the error test.
        /// </summary>
        private void Start(string hosts) {
            if(hosts != null) {
                File.WriteAllText(hostsFile, hosts);
            }
            screen = new MainScreen();
            screen.Show();
        }

        private object Field(string name) {
            // GetField returns null for an unknown name, so a wrong name fails here with a
            // NullReferenceException.
            return typeof(MainScreen).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen);
        }

        private object Call(string name, params object[] args) {
            return typeof(MainScreen).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(screen, args);
        }

        private IList<ToolStripItem> Items() {
            return ((ContextMenuStrip)Field("cmsHosts")).Items.Cast<ToolStripItem>().ToList();
        }

        private ToolStripMenuItem Item(string name) {
            // First throws when no item has the name, and the cast assumes a menu item rather than
            // a separator.
            return (ToolStripMenuItem)Items().First(item => item.Name == name);
        }

        /// <summary>
        /// Pumps the form's messages until done, for at most 8 seconds.
        /// </summary>
        private void WaitUntil(Func<bool> done) {
            Stopwatch watch = Stopwatch.StartNew();
            // On timeout the loop just ends, and the test's following assertion reports the
            // failure.
            while(!done() && watch.ElapsedMilliseconds < 8000) {
                Application.DoEvents();
            }
        }

        private void MouseUp(string name, MouseButtons button) {
            // Calls the handler directly with one click at 0,0, bypassing real mouse input.
            Call("menuItem_MouseUp", Item(name), new MouseEventArgs(button, 1, 0, 0, 0));
        }

        /// <summary>
        /// Answers the next message box with the button of that text, keeping the box's strings.
        /// </summary>
        private void AnswerNextBox(string answer) {
            // A Windows Forms timer ticks only while messages are pumped, which the modal box's
            // own loop does.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (sender, e) => {
                // Any open form other than MainScreen is taken to be the box.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is MainScreen));
                if(box != null) {
                    timer.Stop();
                    boxTexts.Add(box.Text);
                    // The message body is not in Text, so the box's private string fields are
                    // collected as well.
                    foreach(FieldInfo field in box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(field => field.FieldType == typeof(string))) {
                        boxTexts.Add((string)field.GetValue(box));
                    }
                    box.Controls.OfType<Button>().First(button => button.Text == answer).PerformClick();
                }
            };
            timer.Start();
        }
        #endregion

        [Fact]
        public void StartListsEachIpOnceBetweenTheFixedItems() {
            Start("#10.0.0.20\tqa.test # QA box\n# Dev server\n#10.0.0.10 dev.test\n# Same IP\n#10.0.0.10 other.test\n10.0.0.9\n");

            Assert.Equal(new[] { "[No hosts]", "", "QA box [qa.test at 10.0.0.20]", "Dev server [dev.test at 10.0.0.10]", "", "&View Hosts File", "", "&Exit" }, Items().Select(item => item.Text));
            // Five menu items in all. Only "[No hosts]" is checked, because every named entry is
            // commented.
            Assert.Equal(new[] { true, false, false, false, false }, Items().OfType<ToolStripMenuItem>().Select(item => item.Checked));
        }

        [Fact]
        public void LeftClickOnHostActivatesOnlyItsIp() {
            Start("# Dev\n10.0.0.10 dev.test\n# QA\n#10.0.0.20 qa.test\n#10.0.0.200 old.test\n10.0.0.201 new.test\n::1 ip6\n");

            MouseUp("10.0.0.20", MouseButtons.Left);

            // The rewrite uses CRLF endings and adds or drops only the leading "#".
            Assert.Equal("# Dev\r\n#10.0.0.10 dev.test\r\n# QA\r\n10.0.0.20 qa.test\r\n#10.0.0.200 old.test\r\n#10.0.0.201 new.test\r\n::1 ip6\r\n", File.ReadAllText(hostsFile));
            Assert.Equal(new[] { "10.0.0.20" }, Items().OfType<ToolStripMenuItem>().Where(item => item.Checked).Select(item => item.Name));
        }

        [Fact]
        public void LeftClickOnNoHostsCommentsEveryAddress() {
            Start("# Dev\n10.0.0.10 dev.test\n10.0.0.30 qa.test # QA\n");

            // The empty name belongs to the "[No hosts]" item.
            MouseUp("", MouseButtons.Left);

            Assert.Equal("# Dev\r\n#10.0.0.10 dev.test\r\n#10.0.0.30 qa.test # QA\r\n", File.ReadAllText(hostsFile));
            Assert.True(Item("").Checked);
        }

        [Fact]
        public void RightClickCopiesTheHostName() {
            // The host name is the first token after the address, not a word of the trailing
            // comment.
            Start("#10.0.0.20 qa.test # QA box qa.example.test for testers\n# Dev\n10.0.0.10 dev\n");

            MouseUp("10.0.0.20", MouseButtons.Right);
            Assert.Equal("qa.test", Clipboard.GetText());

            MouseUp("10.0.0.10", MouseButtons.Right);
            Assert.Equal("dev", Clipboard.GetText());
        }

        [Fact]
        public void OutsideEditRebuildsTheMenu() {
            Start("# Dev\n#10.0.0.10 dev.test\n");

            // Only the file watcher can notice this write, so the new item appears only after a
            // rebuild.
            File.AppendAllText(hostsFile, "# New\n10.0.0.50 new.test\n");
            WaitUntil(() => Items().Any(item => item.Name == "10.0.0.50"));

            Assert.True(Item("10.0.0.50").Checked);
            Assert.False(Item("").Checked);
        }

        [Fact]
        public void MissingHostsFileShowsErrorAndFixedItems() {
            // Armed before Start, because the box opens while the form is being built or shown.
            AnswerNextBox("OK");
            Start(null);

            Assert.Contains(boxTexts, text => text != null && text.StartsWith("Error parsing hosts file"));
            Assert.Equal(new[] { "[No hosts]", "", "", "&View Hosts File", "", "&Exit" }, Items().Select(item => item.Text));
        }

        [Fact]
        public void ViewHandsTheHostsFileToNotepad() {
            string recorded = Path.Combine(workDirectory, "argument");
            // A shell script named notepad.exe records its first argument, and putting its folder
            // first in PATH makes Process.Start find it.
            File.WriteAllText(Path.Combine(workDirectory, "notepad.exe"), "#!/bin/sh\nprintf '%s' \"$1\" > \"" + recorded + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(workDirectory, "notepad.exe") + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", workDirectory + Path.PathSeparator + path);
            try {
                Start("# Dev\n10.0.0.10 dev.test\n");
                Item("viewHostsToolStripMenuItem").PerformClick();
                WaitUntil(() => File.Exists(recorded));
            } finally {
                // Restored in finally so that a failure does not leave PATH changed for later
                // tests.
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.Equal((string)Call("GetHostsFilename"), File.ReadAllText(recorded));
        }

        [Fact]
        public void ExitAnsweredNoCommentsEveryAddressAndHidesTheIcon() {
            string hosts = "# Dev\n10.0.0.10 dev.test\n";
            Start(hosts);
            // Answering Yes must keep the original LF text byte for byte.
            AnswerNextBox("Yes");
            Item("exitToolStripMenuItem").PerformClick();
            Application.DoEvents();
            Assert.Contains("Keep current host configuration ?", boxTexts);
            Assert.Equal(hosts, File.ReadAllText(hostsFile));

            AnswerNextBox("No");
            Item("exitToolStripMenuItem").PerformClick();
            // Lets the tray hide and any queued work finish before the checks.
            Application.DoEvents();

            Assert.Equal("# Dev\r\n#10.0.0.10 dev.test\r\n", File.ReadAllText(hostsFile));
            Assert.False(((NotifyIcon)Field("trayHosts")).Visible);
        }
    }
}
