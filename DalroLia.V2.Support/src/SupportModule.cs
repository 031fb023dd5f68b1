/*
 * Provides a hub module that offers support actions: opening a website, composing mail to a fixed
 * contact address, sending a bug report, and opening a donation page. The host hands over a
 * context in Initialize and then calls Start; ExecuteAction refuses every action until the running
 * flag is set. Each action id either opens a shell link that must pass IsAllowedTarget or opens
 * the bug report dialog. In that dialog, BuildDiagnosticLog writes a system summary plus the tails
 * of module log files into the data directory, and SendBugReport posts the form fields and that
 * file as multipart form data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Support
{
    public sealed class SupportModule : IDalroLiaModule, IDalroLiaActionModule
    {
        /// <summary>
        /// Used both to build mailto targets and to validate them in IsAllowedTarget, so a change
        /// here affects both in step.
        /// </summary>
        private const string ContactAddress = "support@dalrolia.example";
        /// <summary>
        /// Default report endpoint, used only when the DALROLIA_SUPPORT_ENDPOINT environment
        /// variable is not set.
        /// </summary>
        private const string ReportEndpoint = "https://dalrolia.example/contact.php";
        /// <summary>
        /// Appears in the dialog subtitle, the log header, the user agent and two of the posted
        /// form fields.
        /// </summary>
        private const string HubVersion = "0.7.1";
        /// <summary>
        /// Set only by Initialize; Start throws while it is null, while Stop tolerates null.
        /// </summary>
        private IModuleContext _context;
        /// <summary>
        /// The only input to GetHealth and the gate checked first by ExecuteAction.
        /// </summary>
        private bool _running;

        public ModuleManifest Manifest
        {
            get
            {
                // A fresh manifest is built on every read of the property.
                return new ModuleManifest
                {
                    SchemaVersion = 1,
                    ModuleId = "dalrolia.v2.support",
                    DisplayName = "Steun & Contact",
                    Version = "0.2.0",
                    MinimumHubVersion = "0.2.0",
                    EntryAssembly = "RC2.Support.dll",
                    ReleaseChannel = "test",
                    PackageType = "module"
                };
            }
        }

        /// <summary>
        /// Rejects a null context; calling it again replaces the stored context.
        /// </summary>
        public void Initialize(IModuleContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            _context = context;
            _context.Logger.Information("Steun & Contact geïnitialiseerd.");
        }

        /// <summary>
        /// Throws if Initialize has not run, so the running flag can never be true without a
        /// context.
        /// </summary>
        public void Start()
        {
            EnsureInitialized();
            _running = true;
            _context.Logger.Information("Steun & Contact gestart.");
        }

        /// <summary>
        /// Safe to call before Initialize: it clears the flag and skips logging when there is no
        /// context.
        /// </summary>
        public void Stop()
        {
            _running = false;
            if (_context != null) _context.Logger.Information("Steun & Contact gestopt.");
        }

        public ModuleHealth GetHealth()
        {
            // Health depends only on the running flag, not on network or mail availability.
            return _running ? ModuleHealth.Healthy("Contactfuncties staan klaar.") : ModuleHealth.Stopped("Steun & Contact staat uit.");
        }

        /// <summary>
        /// Returns a new list on each call; the ids here must match the case labels in
        /// ExecuteAction, or the action falls through to the failure branch.
        /// </summary>
        public IList<ModuleAction> GetActions()
        {
            return new List<ModuleAction>
            {
                Action("website", "DalroLia website", "Open de officiële DalroLia-website.", true),
                Action("contact", "Stuur een bericht", "Open je eigen mailprogramma met DalroLia als ontvanger.", false),
                Action("bug", "Meld een fout", "Stuur versie, systeeminformatie en het actuele HUB-log automatisch mee.", true),
                Action("idea", "Stuur een idee in", "Deel een suggestie rechtstreeks met DalroLia.", false),
                Action("donate", "Steun DalroLia", "Open de beveiligde vrijwillige donatiepagina van DalroLia.", true)
            };
        }

        /// <summary>
        /// The id is trimmed and lower-cased before matching, so " Bug " selects the bug case, and
        /// null becomes empty and fails; the raw, unnormalized id is what gets logged.
        /// </summary>
        public ModuleActionResult ExecuteAction(string actionId)
        {
            if (!_running) return ModuleActionResult.Failed("Schakel de module eerst in.");
            string target;
            string success;
            switch ((actionId ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "website":
                    target = "https://team.dalrolia.example/";
                    success = "DalroLia-website geopend.";
                    break;
                case "contact":
                    // The body is passed already percent-encoded (%0D%0A for line breaks) because
                    // MailTarget escapes only the subject.
                    target = MailTarget("Contact", "Hallo DalroLia,%0D%0A%0D%0A");
                    success = "Nieuw contactbericht geopend.";
                    break;
                case "bug":
                    // Returns directly, so the bug report path skips IsAllowedTarget and
                    // Process.Start entirely.
                    return ShowBugReportDialog();
                case "idea":
                    target = MailTarget("Idee voor DalroLia HUB 2.0", "Hallo DalroLia,%0D%0A%0D%0AMijn idee:%0D%0A%0D%0A");
                    success = "Nieuw ideebericht geopend.";
                    break;
                case "donate":
                    target = "https://www.paypal.com/donate/?hosted_button_id=YOUR_BUTTON_ID";
                    success = "Beveiligde donatiepagina geopend.";
                    break;
                default:
                    return ModuleActionResult.Failed("Onbekende of ongeldige actie.");
            }
            // Every link is checked even though it is built from constants, so pointing a case at
            // another host makes that action fail here.
            if (!IsAllowedTarget(target)) return ModuleActionResult.Failed("De koppeling is om veiligheidsredenen geweigerd.");
            try
            {
                // UseShellExecute lets the operating system open the URL or mailto link with the
                // user's default handler.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                _context.Logger.Information("Gebruiker opende supportactie: " + actionId);
                return ModuleActionResult.Succeeded(success);
            }
            catch (Exception exception)
            {
                _context.Logger.Error("Supportactie kon niet worden geopend.", exception);
                return ModuleActionResult.Failed("De koppeling kon niet worden geopend.");
            }
        }

        private static ModuleAction Action(string id, string title, string description, bool requiresOnline)
        {
            return new ModuleAction { ActionId = id, Title = title, Description = description, RequiresOnline = requiresOnline };
        }

        /// <summary>
        /// Only the subject goes through EscapeDataString, e.g. "Idee voor" becomes "Idee%20voor";
        /// the body is appended unchanged, so callers must pass it already encoded.
        /// </summary>
        private static string MailTarget(string subject, string encodedBody)
        {
            return "mailto:" + ContactAddress + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + encodedBody;
        }

        /// <summary>
        /// Shows a modal form and blocks until it closes; the result is Succeeded only if the click
        /// handler set sent after a successful post, and closing the window otherwise returns
        /// Failed.
        /// </summary>
        private ModuleActionResult ShowBugReportDialog()
        {
            using (var form = new Form())
            {
                form.Text = "Bug melden aan DalroLia";
                form.Width = 620;
                form.Height = 590;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.BackColor = Color.FromArgb(16, 24, 39);
                form.ForeColor = Color.White;

                var title = Label("BUGRAPPORT", 24, 22, 540, true);
                var subtitle = Label("DalroLia HUB 2.0 v" + HubVersion + " en een begrensd diagnose-log worden automatisch toegevoegd.", 24, 58, 540, false);
                // TextField adds its own caption and box to the form, so only the remaining
                // controls are added explicitly below.
                var name = TextField(form, "NAAM", 24, 108, false);
                var email = TextField(form, "E-MAILADRES", 24, 174, false);
                var message = TextField(form, "WAT GING ER MIS? BESCHRIJF OOK WAT JE DEED", 24, 240, true);
                var consent = new CheckBox
                {
                    Left = 24, Top = 430, Width = 540, Height = 42,
                    Text = "Ik geef toestemming om dit rapport, mijn e-mailadres en het diagnose-log te versturen.",
                    ForeColor = Color.FromArgb(170, 188, 210), BackColor = form.BackColor
                };
                var send = new Button
                {
                    Left = 350, Top = 482, Width = 214, Height = 40,
                    Text = "VERSTUUR BUGRAPPORT",
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(39, 211, 243), ForeColor = Color.FromArgb(7, 16, 24)
                };
                var status = Label(string.Empty, 24, 486, 310, false);
                status.ForeColor = Color.FromArgb(155, 234, 248);

                form.Controls.Add(title); form.Controls.Add(subtitle); form.Controls.Add(consent);
                form.Controls.Add(status); form.Controls.Add(send);

                // Captured by the click handler, which is the only place that sets it.
                bool sent = false;
                send.Click += delegate
                {
                    // The e-mail check only needs an '@' after the first character: "@x" is
                    // rejected, while "a@" is accepted.
                    if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(message.Text) || string.IsNullOrWhiteSpace(email.Text) || email.Text.IndexOf('@') <= 0)
                    {
                        status.Text = "Vul naam, e-mail en omschrijving in.";
                        return;
                    }
                    if (!consent.Checked)
                    {
                        status.Text = "Geef eerst toestemming voor verzending.";
                        return;
                    }
                    // The button is disabled before the blocking network work so a second click
                    // cannot start another send; Refresh repaints because the work runs on the UI
                    // thread.
                    send.Enabled = false;
                    send.Text = "VERSTUREN...";
                    status.Text = "Rapport wordt veilig verstuurd...";
                    form.Refresh();
                    try
                    {
                        // The log file is rebuilt on every attempt, so a retry sends fresh
                        // content.
                        string logPath = BuildDiagnosticLog();
                        SendBugReport(name.Text, email.Text, message.Text, logPath);
                        _context.Logger.Information("Bugrapport met diagnose-log verstuurd.");
                        sent = true;
                        MessageBox.Show(form, "Verstuurd! DalroLia heeft je rapport en diagnose-log ontvangen.", "DalroLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        form.Close();
                    }
                    catch (Exception exception)
                    {
                        _context.Logger.Error("Bugrapport kon niet worden verstuurd.", exception);
                        // The dialog stays open and the button is re-enabled, so the user can
                        // retry with the same input.
                        status.Text = "Versturen lukt niet. Controleer je internetverbinding.";
                        send.Enabled = true;
                        send.Text = "OPNIEUW PROBEREN";
                    }
                };
                form.ShowDialog();
                return sent ? ModuleActionResult.Succeeded("Bugrapport en logbestand zijn verstuurd.") : ModuleActionResult.Failed("Bugrapport niet verstuurd.");
            }
        }

        /// <summary>
        /// Headings get 16pt bold text at 34 px high; other labels get 9pt regular text at 42 px
        /// high, enough for two lines.
        /// </summary>
        private static Label Label(string text, int left, int top, int width, bool heading)
        {
            return new Label
            {
                Text = text, Left = left, Top = top, Width = width, Height = heading ? 34 : 42,
                Font = new Font("Segoe UI", heading ? 16F : 9F, heading ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = heading ? Color.White : Color.FromArgb(170, 188, 210), BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// The caption sits at top with a height of 20 and the box 22 px below it; for the message
        /// field at 240, the box spans 262 to 404, just above the consent box at 430.
        /// </summary>
        private static TextBox TextField(Form form, string caption, int left, int top, bool multiline)
        {
            var label = Label(caption, left, top, 540, false);
            label.Height = 20;
            var box = new TextBox
            {
                Left = left, Top = top + 22, Width = 540, Height = multiline ? 142 : 30,
                Multiline = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
                BackColor = Color.FromArgb(21, 31, 50), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10F)
            };
            form.Controls.Add(label); form.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Climbs three levels up from the data directory: C:\App\Data\Modules\support gives C:\App
        /// and then C:\App\Logs\Modules. With fewer levels, logs stays empty, Directory.Exists
        /// returns false, and only the summary is written.
        /// </summary>
        private string BuildDiagnosticLog()
        {
            string dataPath = Path.GetFullPath(_context.DataDirectory);
            DirectoryInfo appDirectory = Directory.GetParent(dataPath);
            if (appDirectory != null) appDirectory = appDirectory.Parent;
            if (appDirectory != null) appDirectory = appDirectory.Parent;
            string logs = appDirectory == null ? string.Empty : Path.Combine(appDirectory.FullName, "Logs", "Modules");
            var report = new StringBuilder();
            report.AppendLine("DalroLia HUB 2.0 automatisch diagnose-log");
            report.AppendLine("Versie: " + HubVersion);
            report.AppendLine("Windows: " + Environment.OSVersion.VersionString);
            report.AppendLine("64-bit proces: " + Environment.Is64BitProcess);
            report.AppendLine("Tijd UTC: " + DateTime.UtcNow.ToString("o"));

            if (Directory.Exists(logs))
            {
                // The recursive pattern also matches rotated names such as module.log.1; each
                // section header shows the parent folder name and the file name.
                foreach (string path in Directory.GetFiles(logs, "module.log*", SearchOption.AllDirectories))
                {
                    report.AppendLine();
                    report.AppendLine("--- " + Path.GetFileName(Path.GetDirectoryName(path)) + "/" + Path.GetFileName(path) + " ---");
                    byte[] bytes = File.ReadAllBytes(path);
                    // Only the last 65536 bytes of a file are kept: a 100000-byte file gives start
                    // 34464. The cut can land inside a multi-byte UTF-8 character.
                    int start = Math.Max(0, bytes.Length - 65536);
                    report.AppendLine(Encoding.UTF8.GetString(bytes, start, bytes.Length - start));
                    // The limit counts characters and is checked after a section is appended, so
                    // the report can exceed it by up to one section before the loop stops.
                    if (report.Length >= 4194304) break;
                }
            }
            // Overwrites the same file on every call and writes UTF-8 without a byte-order mark.
            string output = Path.Combine(_context.DataDirectory, "dalrolia-hub-bugreport.log");
            File.WriteAllText(output, report.ToString(), new UTF8Encoding(false));
            return output;
        }

        /// <summary>
        /// Throws on any failure to connect, write or read, and the dialog's catch turns that into
        /// a retry prompt.
        /// </summary>
        private static void SendBugReport(string name, string email, string message, string logPath)
        {
            // The "N" format gives 32 hex digits, making it unlikely that the boundary appears
            // inside a field or the log content.
            string boundary = "dalrolia-" + Guid.NewGuid().ToString("N");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("DALROLIA_SUPPORT_ENDPOINT") ?? ReportEndpoint);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Accept = "application/json";
            request.UserAgent = "DalroLia-HUB/" + HubVersion;
            // Each timeout is 25 seconds, and the dialog stays unresponsive for that long because
            // it calls this on the UI thread.
            request.Timeout = 25000;
            request.ReadWriteTimeout = 25000;
            // The request body must be fully written and its stream disposed before GetResponse is
            // called.
            using (Stream stream = request.GetRequestStream())
            {
                WriteField(stream, boundary, "name", name.Trim());
                WriteField(stream, boundary, "email", email.Trim());
                WriteField(stream, boundary, "category", "Bug melden");
                WriteField(stream, boundary, "version", "DalroLia HUB 2.0 v" + HubVersion);
                WriteField(stream, boundary, "message", message.Trim() + "\r\n\r\n--- Automatisch toegevoegd door de app ---\r\nApp: DalroLia HUB 2.0\r\nVersie: " + HubVersion + "\r\nSysteem: " + Environment.OSVersion.VersionString);
                WriteField(stream, boundary, "consent", "yes");
                WriteField(stream, boundary, "website", string.Empty);
                // Sends Unix seconds from five seconds ago: if the current Unix time were 1000000,
                // the value would be 999995.
                WriteField(stream, boundary, "form_started", Convert.ToInt64((DateTime.UtcNow.AddSeconds(-5) - new DateTime(1970, 1, 1)).TotalSeconds).ToString());
                WriteField(stream, boundary, "source", "app");
                WriteFile(stream, boundary, "attachment", logPath);
                // The boundary followed by a trailing "--" ends the multipart body.
                WriteUtf8(stream, "--" + boundary + "--\r\n");
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                int status = (int)response.StatusCode;
                // HttpWebRequest already throws WebException for error statuses; this also turns
                // any other code outside 200 to 299 into an exception.
                if (status < 200 || status >= 300) throw new InvalidOperationException("DalroLia-servercode " + status);
            }
        }

        /// <summary>
        /// Null values are sent as empty strings; the name is inserted unquoted-escaped, so field
        /// names must not contain double quotes or line breaks.
        /// </summary>
        private static void WriteField(Stream stream, string boundary, string name, string value)
        {
            WriteUtf8(stream, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" + (value ?? string.Empty) + "\r\n");
        }

        /// <summary>
        /// The sent file name is fixed whatever the path, and the content is copied as raw bytes
        /// with a CRLF after it, before the next boundary.
        /// </summary>
        private static void WriteFile(Stream stream, string boundary, string field, string path)
        {
            WriteUtf8(stream, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field + "\"; filename=\"dalrolia-hub-bugreport.log\"\r\nContent-Type: text/plain\r\n\r\n");
            byte[] bytes = File.ReadAllBytes(path);
            stream.Write(bytes, 0, bytes.Length);
            WriteUtf8(stream, "\r\n");
        }

        /// <summary>
        /// Encoding.UTF8.GetBytes emits no byte-order mark, so only the text itself is written.
        /// </summary>
        private static void WriteUtf8(Stream stream, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Rejects relative or unparsable targets; a mailto target is judged only by its recipient
        /// prefix.
        /// </summary>
        private static bool IsAllowedTarget(string target)
        {
            Uri uri;
            if (!Uri.TryCreate(target, UriKind.Absolute, out uri)) return false;
            // For mailto URIs, the recipient (user info and host) must begin with the contact
            // address.
            if (string.Equals(uri.Scheme, Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase))
                return (uri.UserInfo + "@" + uri.Host).StartsWith(ContactAddress, StringComparison.OrdinalIgnoreCase);
            // Any scheme other than https is rejected at this point, including plain http.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(uri.Host, "team.dalrolia.example", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Host, "www.paypal.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only Start calls this; ExecuteAction relies on the running flag instead, which Start
        /// sets only after this check passes.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_context == null) throw new InvalidOperationException("Module is niet geïnitialiseerd.");
        }
    }
}
