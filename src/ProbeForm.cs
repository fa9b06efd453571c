/*
 * The settings form the probe's user works in, in three tabs: enrollment (ITM server URL and a
 * one-time code traded for the probe token, saved to the config the service rereads every 30 s),
 * Veeam (connection settings saved to the secrets, and «اعتماد به این گواهی», which pins a
 * certificate the client refused), and status (state.json shown on a timer, and run-now). Messages
 * go to a label on each tab; only pinning a certificate asks in a dialog. Handlers stay on the UI
 * thread, so their awaits keep the context.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyriRo.Checks;

namespace CyriRo
{
    /// <summary>
    /// Builds its three tabs in the constructor and fills them from the config and secrets files.
    /// After that it talks to the service only through Store's files: it writes config.json,
    /// secrets.json and the run-now file, and reads state.json. It keeps no copy of either settings
    /// file between clicks; every save reads the file again.
    /// </summary>
    internal sealed class ProbeForm : Form
    {
        internal readonly TextBox ServerBox = new TextBox();
        internal readonly TextBox CodeBox = new TextBox();
        internal readonly Label EnrollMessage = Note();
        private readonly TextBox _veeamHost = new TextBox();
        private readonly TextBox _veeamPort = new TextBox();
        private readonly TextBox _veeamUser = new TextBox();
        private readonly TextBox _veeamPass = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox _veeamVersion = new TextBox();
        private readonly Label _veeamMessage = Note();
        private readonly ListView _checks = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
        private readonly Label _status = Note();
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so RefreshStatus can touch the list
        /// and label directly; 5000 ms means the view lags the service by up to 5 s.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 5000 };

        public ProbeForm()
        {
            Text = "پروب CyriRo — نسخه‌ی " + ProbeApi.Version;
            // Measurable swaps in a font found by family name when this host can't measure the
            // loaded one, so every control inherits a usable font.
            Font = Measurable(AppFont.Get(10f));
            // RightToLeftLayout mirrors the form only while RightToLeft is Yes, so both settings
            // are needed for the Persian layout.
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            ClientSize = new Size(720, 440);

            // Page hands back the tab's two-column table through out. Each Row call then adds one
            // label and control pair, filling the table row by row. An empty label keeps a button
            // or message in the second column.
            var enroll = Page("ثبت در ITM", out var t1);
            Row(t1, "آدرس سرور ITM", ServerBox);
            Row(t1, "کد یک‌بارمصرف", CodeBox);
            // NewButton takes an Action, so this async lambda runs as fire-and-forget from the
            // Click handler. EnrollAsync puts server and write failures on EnrollMessage instead
            // of letting them escape.
            Row(t1, "", NewButton("ثبت", async () => await EnrollAsync()));
            Row(t1, "", EnrollMessage);

            var veeam = Page("Veeam", out var t2);
            Row(t2, "سرور Veeam", _veeamHost);
            Row(t2, "پورت", _veeamPort);
            Row(t2, "نام کاربری", _veeamUser);
            Row(t2, "رمز", _veeamPass);
            Row(t2, "نسخه‌ی API (خالی = خودکار)", _veeamVersion);
            // TypedSecrets starts from the saved file, so saving keeps VeeamCertPin, which has no
            // box on this tab.
            Row(t2, "", NewButton("ذخیره", () => { Store.Write(Store.SecretsPath, TypedSecrets()); _veeamMessage.Text = "ذخیره شد"; }));
            Row(t2, "", NewButton("اعتماد به این گواهی", async () => await TrustAsync()));
            Row(t2, "", _veeamMessage);

            var status = new TabPage("وضعیت");
            // Five columns of 130 px, in the same order as the string array RefreshStatus builds
            // for each row.
            foreach (var h in new[] { "دستگاه", "چک", "وضعیت", "خلاصه", "آخرین اجرا" }) _checks.Columns.Add(h, 130);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            bottom.Controls.Add(NewButton("همین حالا اجرا کن", RunNow));
            bottom.Controls.Add(_status);
            // Docked controls are laid out from the last-added back to the first. The bottom bar
            // therefore claims its strip before the Fill list takes what remains; reversing these
            // two Adds would let the list run under the bar.
            status.Controls.Add(_checks);
            status.Controls.Add(bottom);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.AddRange(new[] { enroll, veeam, status });
            Controls.Add(tabs);

            var cfg = Store.Read<ProbeConfig>(Store.ConfigPath);
            ServerBox.Text = cfg.Server;
            // Enrolled reads Token, which unprotects it; the token itself never reaches a box, and
            // the code box stays empty.
            if (cfg.Enrolled) EnrollMessage.Text = "این پروب ثبت شده است؛ برای ثبت دوباره کد تازه وارد کنید";
            var s = Store.Read<ProbeSecrets>(Store.SecretsPath);
            _veeamHost.Text = s.VeeamHost;
            _veeamPort.Text = s.VeeamPort.ToString();
            _veeamUser.Text = s.VeeamUser;
            // The password is unprotected into the masked box, so a later save writes back the
            // same value unless it was edited.
            _veeamPass.Text = s.VeeamPass;
            _veeamVersion.Text = s.VeeamApiVersion;

            _timer.Tick += (o, e) => RefreshStatus();
            _timer.Start();
            // The first refresh runs at once, so the list doesn't stay empty for the timer's first
            // 5 s.
            RefreshStatus();
        }

        /// <summary>Trades the one-time code for a token and saves the enrolled config.</summary>
        internal async Task EnrollAsync()
        {
            string server = ServerBox.Text.Trim(), code = CodeBox.Text.Trim();
            if (server == "" || code == "") { EnrollMessage.Text = "آدرس سرور ITM و کد یک‌بارمصرف را وارد کنید"; return; }
            EnrollMessage.Text = "در حال ثبت…";
            try
            {
                // The probe has no token yet; with a null token SendAsync sends no Authorization
                // header.
                string token = await new ProbeApi(server, null).EnrollAsync(code, CancellationToken.None);
                // The Token setter protects the new token, and the whole config is replaced,
                // dropping any earlier token.
                Store.Write(Store.ConfigPath, new ProbeConfig { Server = server, Token = token });
                // The code is cleared on success because the server accepts each code once; a
                // second use is refused with 401.
                CodeBox.Text = "";
                EnrollMessage.Text = "ثبت شد؛ سرویس پروب تا نیم دقیقه‌ی دیگر آن را برمی‌دارد";
            }
            catch (ApiException e) when (e.Code == 401) { EnrollMessage.Text = "کد پذیرفته نشد (اشتباه یا مصرف‌شده): " + e.Message; }
            catch (Exception e) { EnrollMessage.Text = "ثبت نشد: " + (e.InnerException ?? e).Message; }
        }

        /// <summary>Logs in with the typed settings; a refused certificate is offered for pinning.</summary>
        private async Task TrustAsync()
        {
            // Login uses the values as typed, not as saved, so settings can be tried before
            // pressing save.
            var s = TypedSecrets();
            _veeamMessage.Text = "در حال اتصال…";
            try
            {
                using (var client = new VeeamClient(s))
                {
                    // ApiVersion is read only after LoginAsync returned, inside the using that
                    // disposes the client.
                    await client.LoginAsync();
                    _veeamMessage.Text = "به Veeam وصل شد (API " + client.ApiVersion + ")";
                }
            }
            catch (VeeamCertException e)
            {
                _veeamMessage.Text = e.Message;
                // Button2 makes No the default, so pressing Enter never pins. RtlReading and
                // RightAlign lay out the Persian text.
                var answer = MessageBox.Show(this,
                    e.Message + "\n\nموضوع: " + e.Subject + "\nانقضا: " + e.NotAfter.ToString("yyyy-MM-dd") +
                    "\nاثر انگشت SHA-256: " + e.Thumbprint + "\n\nبه این گواهی اعتماد شود؟",
                    "گواهی Veeam", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2,
                    MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                // Any answer but Yes leaves secrets.json untouched.
                if (answer != DialogResult.Yes) return;
                s.VeeamCertPin = e.Thumbprint;
                // s holds every typed field, so pinning also saves the host, port, user and
                // password as they stand in the boxes.
                Store.Write(Store.SecretsPath, s);
                _veeamMessage.Text = "گواهی ثبت شد؛ برای آزمودن اتصال دوباره «اعتماد به این گواهی» را بزنید";
            }
            catch (Exception e) { _veeamMessage.Text = e.Message; }
        }

        private ProbeSecrets TypedSecrets()
        {
            var s = Store.Read<ProbeSecrets>(Store.SecretsPath);
            s.VeeamHost = _veeamHost.Text.Trim();
            // A port that doesn't parse falls back to 9419, as with "" or "abc". Any integer that
            // parses, such as 0 or -5, is kept as is.
            s.VeeamPort = int.TryParse(_veeamPort.Text.Trim(), out int port) ? port : 9419;
            s.VeeamUser = _veeamUser.Text.Trim();
            // The password is not trimmed, since leading or trailing spaces may belong to it.
            s.VeeamPass = _veeamPass.Text;
            s.VeeamApiVersion = _veeamVersion.Text.Trim();
            return s;
        }

        /// <summary>The service consumes the file on its next tick and runs every check.</summary>
        internal void RunNow()
        {
            // The folder is created here because run-now may be the first file written on a fresh
            // machine. The file is empty, so only its presence carries the request.
            Directory.CreateDirectory(Store.Dir);
            File.WriteAllText(Store.RunNowPath, "");
            _status.Text = "درخواست اجرا ثبت شد";
        }

        private void RefreshStatus()
        {
            ProbeState st;
            // A missing state.json reads as a new ProbeState: no rows, "0" pending and no error.
            // Any read or parse failure leaves the last list on screen and shows the message, and
            // the next tick tries again.
            try { st = Store.Read<ProbeState>(Store.StatePath); }
            catch (Exception e) { _status.Text = "وضعیت خوانده نشد: " + e.Message; return; }
            // The list is rebuilt from scratch each tick; BeginUpdate and EndUpdate hold the
            // redraw until it is complete.
            _checks.BeginUpdate();
            _checks.Items.Clear();
            foreach (var c in st.Checks)
                _checks.Items.Add(new ListViewItem(new[] { c.Device, c.Label, c.Status, c.Summary, c.LastRun?.ToString("yyyy-MM-dd HH:mm") ?? "" }));
            _checks.EndUpdate();
            // The last error is appended only when it isn't null.
            _status.Text = "در صف ارسال: " + st.Pending + (st.LastError == null ? "" : " — آخرین خطا: " + st.LastError);
        }

        /// <summary>
        /// The font as given, or, where GDI+ can't measure a private-collection family (libgdiplus
        /// under Mono), the same family by name, as AppFont also registered it with GDI.
        /// </summary>
        private static Font Measurable(Font f)
        {
            // Where the family can't be measured, Height throws ArgumentException rather than
            // returning, so both that and a non-positive height fall through.
            try { if (f.Height > 0) return f; }
            catch (ArgumentException) { }
            return new Font(f.FontFamily.Name, f.Size, f.Style);
        }

        /// <summary>
        /// A width cap of 460 with height 0 lets an AutoSize label wrap at 460 px and grow downward
        /// without limit.
        /// </summary>
        private static Label Note() { return new Label { AutoSize = true, MaximumSize = new Size(460, 0) }; }

        private static Button NewButton(string text, Action click)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (o, e) => click();
            return b;
        }

        private static TabPage Page(string title, out TableLayoutPanel table)
        {
            table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(8) };
            // The first column sizes to the widest label, and the second takes all the remaining
            // width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var page = new TabPage(title);
            page.Controls.Add(table);
            return page;
        }

        private static void Row(TableLayoutPanel t, string label, Control c)
        {
            // Only text boxes get a fixed width; buttons and labels keep their AutoSize width.
            if (c is TextBox) c.Width = 320;
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Right | AnchorStyles.Top });
            t.Controls.Add(c);
        }
    }
}
