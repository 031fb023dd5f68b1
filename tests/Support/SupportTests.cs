/*
 * Exercises the support module as ModuleHost loads it. The bug-report test starts the receiver
 * program on a free local port, points DALROLIA_SUPPORT_ENDPOINT at it and runs the bug action.
 * That action shows a form, so a WinForms timer ticking in the dialog's loop calls FillAndSend to
 * fill the form in and send it. The receiver writes the post to a subfolder, and the test checks
 * the fields and the attached log found there. The contact test only checks that the mail link is
 * not refused by the link check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using Xunit;

namespace DalroLia.V2.Tests.Support
{
    public class SupportTests
    {
        /// <summary>
        /// The bug action as the settings page calls it: the form is filled in and sent (under
        /// Xvfb), and the post reaches the endpoint stand-in with its fields and the diagnostic log.
        /// </summary>
        [Fact]
        public void TheBugFormPostsTheReportAndLogToTheEndpoint()
        {
            string received = TestFolders.New();
            int port = FreePort();
            // Runs the receiver under mono from the Support folder beside the SimHub output, with
            // stdout redirected so its first line can be read.
            var start = new ProcessStartInfo("mono", "SupportReceiver.exe --port " + port + " --out \"" + received + "\"")
            {
                WorkingDirectory = Path.Combine(TestFolders.SimHub, "..", "Support"),
                UseShellExecute = false, RedirectStandardOutput = true
            };
            using (Process receiver = Process.Start(start))
            {
                try
                {
                    // Reading the Listening line blocks until the receiver is ready, before
                    // anything posts to it.
                    Assert.StartsWith("Listening", receiver.StandardOutput.ReadLine());
                    Environment.SetEnvironmentVariable("DALROLIA_SUPPORT_ENDPOINT", "http://127.0.0.1:" + port + "/contact.php");
                    IDalroLiaActionModule actions = StartSupport();

                    ModuleActionResult result;
                    // The timer belongs to the test thread; while ExecuteAction runs the dialog,
                    // its ticks arrive every 100 ms through that dialog's loop.
                    using (var timer = new Timer { Interval = 100 })
                    {
                        timer.Tick += FillAndSend;
                        timer.Start();
                        result = actions.ExecuteAction("bug");
                    }

                    Assert.True(result.Success, result.Message);
                    // Single requires exactly one received post.
                    string folder = Directory.GetDirectories(received).Single();
                    string fields = File.ReadAllText(Path.Combine(folder, "fields.txt"));
                    Assert.Contains("path: /contact.php", fields);
                    Assert.Contains("name: Test Rijder", fields);
                    Assert.Contains("email: rijder@example.com", fields);
                    Assert.Contains("message: De kaart blijft leeg.", fields);
                    Assert.Contains("consent: yes", fields);
                    Assert.Contains("attachment: file dalrolia-hub-bugreport.log", fields);
                    string log = File.ReadAllText(Path.Combine(folder, "dalrolia-hub-bugreport.log"));
                    Assert.Contains("automatisch diagnose-log", log);
                    Assert.Contains("Steun & Contact gestart.", log);
                }
                finally
                {
                    // Runs even when an assertion fails, so later tests do not inherit the
                    // endpoint and the receiver process does not outlive the test.
                    Environment.SetEnvironmentVariable("DALROLIA_SUPPORT_ENDPOINT", null);
                    receiver.Kill();
                }
            }
        }

        /// <summary>The mail links go to the contact address, which the link check lets through.</summary>
        [Fact]
        public void MailLinksToTheContactAddressPassTheLinkCheck()
        {
            ModuleActionResult result = StartSupport().ExecuteAction("contact");

            // The refusal is recognised only by this exact message, so any other result passes.
            Assert.NotEqual("De koppeling is om veiligheidsredenen geweigerd.", result.Message);
        }

        /// <summary>
        /// Discovers modules in the built Modules folder with a fresh data folder, starts the
        /// support module by id and returns its instance as the action interface.
        /// </summary>
        private static IDalroLiaActionModule StartSupport()
        {
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), TestFolders.New());
            host.Discover();
            Assert.True(host.Start("dalrolia.v2.support"));
            return (IDalroLiaActionModule)host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == "dalrolia.v2.support").Instance;
        }

        /// <summary>
        /// Shared across the ticks of one test; xUnit creates a new class instance for each test,
        /// so both start cleared.
        /// </summary>
        private int _ticks;
        private bool _sent;

        /// <summary>
        /// Runs in the dialog's own message loop: fills the form and clicks send once, then closes
        /// the confirmation; gives up by closing every form after twenty seconds.
        /// </summary>
        private void FillAndSend(object sender, EventArgs e)
        {
            Form[] forms = Application.OpenForms.Cast<Form>().ToArray();
            // 200 ticks at 100 ms is the twenty-second limit.
            if (++_ticks > 200) { foreach (Form open in forms) open.Close(); return; }
            Form form = forms.FirstOrDefault(f => f.Text == "Bug melden aan DalroLia");
            if (form == null) return;
            // After the send, every open form except the bug form is closed on each tick, which
            // dismisses the confirmation.
            if (_sent) { foreach (Form open in forms.Where(f => f != form)) open.Close(); return; }
            // Text boxes are taken in control order as name, email and message, and the single
            // checkbox is the consent.
            TextBox[] boxes = form.Controls.OfType<TextBox>().ToArray();
            boxes[0].Text = "Test Rijder";
            boxes[1].Text = "rijder@example.com";
            boxes[2].Text = "De kaart blijft leeg.";
            form.Controls.OfType<CheckBox>().Single().Checked = true;
            _sent = true;
            // Clicked from the dialog's loop, not inside this tick, so the ticks go on while the
            // confirmation shows.
            Button send = form.Controls.OfType<Button>().Single();
            form.BeginInvoke((Action)send.PerformClick);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, which is read back and released
        /// for the receiver to use.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
