/*
 * Runs the update assistant in one of three modes chosen by the command line. "--policy" reads the
 * cached manifest and sets exit code 42 for a newer required version. "--login" starts the tray
 * reminders under a per-session mutex, with an optional background check. Any other start shows a
 * small window with a check button and a file picker. Every check goes through RunCheck: it reads
 * the envelope online or from a file, parses it with Update.Read, and then reports, shows a
 * notice, or asks for consent and hands off to Download, which verifies the package and starts
 * msiexec.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    /// <summary>
    /// Per-user cache folder. Policy is the cached manifest copy that the --policy mode reads.
    /// </summary>
    internal static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaVik", "Updates");
    internal static readonly string Policy = Path.Combine(Folder, "latest.odupdate");
    private const string Title = "DalsaVik · Обновления", Pref = @"HKEY_CURRENT_USER\Software\DalsaVik\Updates";

    /// <summary>
    /// Copies the response body for url into to. It refuses redirects and non-200 responses, and it
    /// refuses bodies over limit, checked both by declared length and by counting bytes in
    /// CopyBounded.
    /// </summary>
    private static void Get(string url, Stream to, long limit)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.AllowAutoRedirect = false;
        // This callback is installed only when PublicRelease is false. It tolerates a host-name
        // mismatch but fails on any other TLS error, and it accepts the certificate only within
        // its validity dates and when its SHA-256 equals the pinned value.
        if (!Update.PublicRelease) request.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
        {
            if (cert == null || (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;
            using (var pinned = new X509Certificate2(cert))
            using (var hash = System.Security.Cryptography.SHA256.Create())
                return DateTime.Now >= pinned.NotBefore && DateTime.Now <= pinned.NotAfter &&
                    BitConverter.ToString(hash.ComputeHash(pinned.RawData)).Replace("-", "") ==
                        "3DF25D65B227C9C0D42FD888BAED96CCF4382EBD6563F841927EE025EEF157B6";
        };
        // Timeout bounds getting the response; ReadWriteTimeout bounds each read of the body.
        request.Timeout = 15000; request.ReadWriteTimeout = 30000; request.UserAgent = "DalsaVik-Updates/1";
        using (var response = (HttpWebResponse)request.GetResponse())
        {
            // ContentLength is -1 when the server sends no length, which passes here and leaves
            // the byte limit to CopyBounded.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException();
            using (var body = response.GetResponseStream()) Update.CopyBounded(body, to, limit);
        }
    }
    /// <summary>
    /// A null local fetches ManifestUrl; otherwise the given file is read. Both sources are capped
    /// at 8192 bytes and decoded as ASCII, which covers the base64-and-dot envelope.
    /// </summary>
    internal static string ReadEnvelope(string local)
    {
        using (var memory = new MemoryStream())
        {
            if (local == null) Get(Update.ManifestUrl, memory, 8192);
            else using (var file = File.OpenRead(local)) Update.CopyBounded(file, memory, 8192);
            return System.Text.Encoding.ASCII.GetString(memory.ToArray());
        }
    }

    /// <summary>
    /// Modal consent dialog that shows the version and the signed note. It returns true only for
    /// the install button; the later button, Esc or closing the window all count as no.
    /// </summary>
    private static bool Confirm(Update u)
    {
        using (var form = new Form { Text = Title, Width = 490, Height = 333, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White, Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), AutoScaleMode = AutoScaleMode.Dpi, Font = new Font("Segoe UI", 10) })
        {
            var ink = Color.FromArgb(14, 116, 144);
            form.Controls.Add(new Label { Left = 24, Top = 18, Width = 420, Height = 36, Text = "Доступен DalsaVik " + u.VersionText, ForeColor = ink, Font = new Font("Segoe UI", 16, FontStyle.Bold) });
            form.Controls.Add(new TextBox { Left = 26, Top = 65, Width = 410, Height = 83, BorderStyle = BorderStyle.None, ReadOnly = true, Multiline = true, BackColor = Color.White, Text = u.Note, ScrollBars = ScrollBars.Vertical });
            form.Controls.Add(new Label { Left = 24, Top = 157, Width = 420, Height = 60, Text = "Сейчас установлен пакет " + Update.Current + ". Завершите удалённые сеансы перед установкой. Windows может запросить права администратора." });
            var later = new Button { Left = 192, Top = 232, Width = 96, Height = 38, Text = "Позже", DialogResult = DialogResult.Cancel };
            var ok = new Button { Left = 300, Top = 232, Width = 144, Height = 38, Text = "Установить", BackColor = ink, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
            form.Controls.Add(later); form.Controls.Add(ok); form.CancelButton = later;
            return form.ShowDialog() == DialogResult.OK;
        }
    }

    /// <summary>
    /// Writes the package into a fresh random subfolder so that runs never share a file. For a
    /// local manifest, the package must sit next to the manifest file under FileName. A failure at
    /// any step deletes the partial file and rethrows to RunCheck.
    /// </summary>
    private static void Download(Update u, string local, string envelope)
    {
        var dir = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var part = Path.Combine(dir, u.FileName);
        try
        {
            // CreateNew fails if the file already exists, and FileShare.None blocks other opens
            // while it is written.
            using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (local == null) Get(u.PackageUrl, output, u.Size);
                else using (var input = File.OpenRead(Path.Combine(Path.GetDirectoryName(local), u.FileName))) Update.CopyBounded(input, output, u.Size);
            }
            // Read-only sharing denies writers while the size, hash and manifest are checked and
            // msiexec is started.
            using (var file = File.Open(part, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                u.Verify(file);
                // Parsing the same envelope again repeats the expiry check at install time; a null
                // result means the offer no longer counts as newer.
                if (Update.Read(envelope) == null) throw new InvalidDataException();
                // msiexec is started by its full path in the system directory, and the package
                // path is quoted so spaces survive.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + part + "\"") { UseShellExecute = false, WorkingDirectory = Environment.SystemDirectory });
            }
        }
        catch { if (File.Exists(part)) File.Delete(part); throw; }
    }
    /// <summary>
    /// Writes the envelope to a temporary file beside Policy, then swaps it in with File.Replace or
    /// File.Move so readers see either the old or the new file complete. IO and access errors are
    /// swallowed so a failed cache write never aborts the check.
    /// </summary>
    private static void Cache(string envelope)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var next = Policy + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(next, envelope, System.Text.Encoding.ASCII);
            if (File.Exists(Policy)) File.Replace(next, Policy, null);
            else File.Move(next, Policy);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// login is true for the sign-in background check, where an up-to-date result and errors stay
    /// silent. A notice-kind manifest fetched online only tells the user to get the package from an
    /// administrator; the same manifest opened from a local file goes on to the consent dialog.
    /// </summary>
    private static void RunCheck(string local, bool login)
    {
        try
        {
            var envelope = ReadEnvelope(local);
            var u = Update.Read(envelope);
            // Only online manifests in non-public builds are cached for --policy.
            if (local == null && !Update.PublicRelease) Cache(envelope);
            if (u == null)
            {
                if (!login) MessageBox.Show("Установлен актуальный пакет DalsaVik " + Update.Current + ".", Title);
                return;
            }
            if (local == null && u.Notice)
            {
                MessageBox.Show("Доступен DalsaVik " + u.VersionText + ".\n\n" + u.Note + "\n\nПолучите комплект обновления у администратора. В меню «Пуск» откройте DalsaVik Updates и выберите «Открыть файл…».", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!Confirm(u))
            {
                return;
            }
            // Once the user has consented, errors from Download are reported even on a login
            // check.
            login = false;
            Download(u, local, envelope);
        }
        catch (WebException)
        {
            // Connection failures and HTTP error statuses reach here as WebException.
            if (!login) MessageBox.Show("Сервер обновлений недоступен. Повторите проверку позже или скачайте MSI на vendor.example/downloads/.", Title);
        }
        catch (Exception)
        {
            // Signature, format, expiry, size, hash and file errors all land here.
            if (!login) MessageBox.Show("Не удалось проверить обновление. Установка не начата. Скачайте актуальный MSI на vendor.example/downloads/ или проверьте подпись и срок действия локального комплекта.", Title);
        }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Sets TLS 1.2 as the protocol for this process's HttpWebRequest connections.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if (args.Length == 1 && args[0] == "--policy")
        {
            // Exit code 42 means the cached manifest offers a newer version whose note starts with
            // the required prefix. A missing file, a failed check or no newer version leave the
            // code at 0.
            try { var u = Update.Read(ReadEnvelope(Policy)); if (u != null && u.Required) Environment.ExitCode = 42; }
            catch (Exception) { Environment.ExitCode = 0; }
            return;
        }
        bool atLogin = true;
        // A missing key or value reads as on, only a stored 0 turns the option off, and denied
        // registry access also turns it off.
        try { atLogin = Convert.ToString(Registry.GetValue(Pref, "AtLogin", 1)) != "0"; }
        catch (SecurityException) { atLogin = false; }
        if (args.Length == 1 && args[0] == "--login")
        {
            bool created;
            // The Local\ mutex allows one assistant per logon session, so a second --login start
            // returns at once.
            using (new Mutex(true, @"Local\DalsaVik.Assistant", out created)) if (created) try
            {
                Directory.CreateDirectory(Folder);
                using (var context = new Reminders(Folder))
                {
                    // The check runs on its own STA thread, so its dialogs can show while
                    // Application.Run drives the tray on this thread. IsBackground keeps the check
                    // from holding the process open after the tray exits.
                    if (atLogin) { var check = new Thread(() => RunCheck(null, true)); check.SetApartmentState(ApartmentState.STA); check.IsBackground = true; check.Start(); }
                    Application.Run(context);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return;
        }
        using (var form = new Form { Text = Title, Width = 455, Height = 281, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), AutoScaleMode = AutoScaleMode.Dpi, BackColor = Color.White, Font = new Font("Segoe UI", 10) })
        {
            form.Controls.Add(new Label { Left = 22, Top = 18, Width = 385, Height = 36, Text = "DalsaVik  " + Update.Current, ForeColor = Color.FromArgb(14, 116, 144), Font = new Font("Segoe UI", 16, FontStyle.Bold) });
            var pref = new CheckBox { Left = 25, Top = 66, Width = 390, Height = 28, Checked = atLogin, Text = "Проверять обновления при входе в Windows" };
            // Each toggle writes 1 or 0 at once, in the form read above.
            pref.CheckedChanged += (sender, e) => Registry.SetValue(Pref, "AtLogin", pref.Checked ? 1 : 0);
            form.Controls.Add(pref);
            form.Controls.Add(new Label { Left = 25, Top = 98, Width = 390, Height = 72, Text = "При подключении по ID DalsaVik проверяет минимальную версию. Установка начнётся только с вашего согласия." });
            var check = new Button { Left = 24, Top = 179, Width = 185, Height = 38, Text = "Проверить сейчас", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(14, 116, 144), ForeColor = Color.White };
            var file = new Button { Left = 220, Top = 179, Width = 174, Height = 38, Text = "Открыть файл…" };
            // The window hides during the check so that RunCheck's dialogs stand alone, then
            // closes, so one start performs at most one check.
            check.Click += (sender, e) => { form.Hide(); RunCheck(null, false); form.Close(); };
            file.Click += (sender, e) => { using (var d = new OpenFileDialog { Filter = "DalsaVik (*.odupdate)|*.odupdate" }) if (d.ShowDialog() == DialogResult.OK) { form.Hide(); RunCheck(d.FileName, false); form.Close(); } };
            form.Controls.Add(check); form.Controls.Add(file);
            form.ShowDialog();
        }
    }
}
