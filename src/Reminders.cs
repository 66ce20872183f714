/*
 * Watches the product's current log for accepted remote sessions and shows a licence offer when
 * more than 30 of them fall within a rolling 30-day window. Reminders polls SessionTail every 2.5
 * seconds. SessionTail reads only the bytes appended since its saved offset, keeps the lines that
 * SessionCounter.Accepted recognises, and passes their timestamps to the counter. The log's
 * creation time, the offset and the timestamps persist in connections.dat, so a restart neither
 * recounts old lines nor loses the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

internal sealed class SessionCounter
{
    /// <summary>
    /// Prune removes only from the front, so timestamps are expected to arrive oldest first.
    /// </summary>
    private readonly Queue<long> times = new Queue<long>();
    internal const int Free = 30;
    internal int Count { get { return times.Count; } }
    /// <summary>
    /// Removes entries that are 30 days old or older relative to utc. For example, with utc at day
    /// 40, an entry at exactly day 10 goes, and one tick later stays.
    /// </summary>
    internal void Prune(DateTime utc) { while (times.Count > 0 && times.Peek() <= utc.AddDays(-30).Ticks) times.Dequeue(); }
    internal bool Add(DateTime utc)
    {
        Prune(utc);
        times.Enqueue(utc.Ticks);
        while (times.Count > 31) times.Dequeue();
        // Returns true for a session that makes 31 in the window, and again for each later one
        // while 30 earlier sessions remain within 30 days.
        return Count > Free;
    }
    internal string Save() { return string.Join(",", times); }
    /// <summary>
    /// Rebuilds the queue from Save's comma list. It skips entries that fail to parse and those not
    /// within the 30 days up to now, and caps the queue at 31; an empty line yields an empty queue.
    /// </summary>
    internal void Restore(string line, DateTime now)
    {
        times.Clear();
        long value;
        foreach (var part in line.Split(','))
            if (long.TryParse(part, out value) && value > now.AddDays(-30).Ticks && value <= now.Ticks && times.Count < 31) times.Enqueue(value);
    }
    /// <summary>
    /// A line counts when it starts with '[', has the client.rs INFO tag (with either slash)
    /// starting within the first 45 characters, and the bracket closing that tag is followed
    /// directly by " peer info supported_encoding:".
    /// </summary>
    internal static bool Accepted(string text)
    {
        int marker = text.IndexOf("] INFO [src\\client.rs:", StringComparison.Ordinal);
        if (marker < 0) marker = text.IndexOf("] INFO [src/client.rs:", StringComparison.Ordinal);
        if (marker < 0 || marker > 45 || text.Length == 0 || text[0] != '[') return false;
        int end = text.IndexOf(']', marker + 2);
        return end > marker && text.IndexOf("] peer info supported_encoding:", marker + 2, StringComparison.Ordinal) == end;
    }
}

internal sealed class SessionTail
{
    private readonly string log, state;
    internal readonly SessionCounter Counter = new SessionCounter();
    private long created, offset;
    private bool initial;
    /// <summary>
    /// state must hold exactly three lines: the log's creation ticks, the byte offset and the saved
    /// timestamps. Otherwise initial stays true, and the first Poll starts at the log's end instead
    /// of counting its history.
    /// </summary>
    internal SessionTail(string file, string storage)
    {
        log = file; state = storage; initial = true;
        if (!File.Exists(state)) return;
        var lines = File.ReadAllLines(state);
        if (lines.Length == 3 && long.TryParse(lines[0], out created) && long.TryParse(lines[1], out offset) && offset >= 0)
        { Counter.Restore(lines[2], DateTime.UtcNow); initial = false; }
    }
    private void Save()
    {
        var next = state + ".new";
        File.WriteAllLines(next, new[] { created.ToString(), offset.ToString(), Counter.Save() });
        if (File.Exists(state)) File.Replace(next, state, null); else File.Move(next, state);
    }
    internal int Poll()
    {
        // With no log yet, the first poll saves offset 0 and creation 0, so a log that appears
        // later is read from its start.
        if (!File.Exists(log)) { if (initial) { initial = false; Save(); } return 0; }
        var id = File.GetCreationTimeUtc(log).Ticks;
        int found = 0;
        using (var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // On a first run with an existing log, everything already in it is skipped by starting
            // at its current length.
            if (initial) { initial = false; created = id; offset = file.Length; Save(); return 0; }
            // A different creation time or a file shorter than the offset means the log was
            // replaced or truncated, so reading restarts at 0.
            if (created != id || offset > file.Length) { created = id; offset = 0; }
            if (offset == file.Length) return 0;
            file.Position = offset;
            var buffer = new byte[16384];
            int r;
            // Only the first 180 bytes of each line are kept, which is enough for the timestamp
            // and tags; longer lines are truncated, not split.
            var line = new byte[180];
            int filled = 0;
            long absolute = offset;
            while ((r = file.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < r; i++)
                {
                    absolute++;
                    if (buffer[i] == '\n')
                    {
                        var text = System.Text.Encoding.ASCII.GetString(line, 0, filled);
                        if (SessionCounter.Accepted(text) && text.Length >= 34)
                        {
                            DateTimeOffset t;
                            // The timestamp is 33 characters: a 19-character date and time, a dot
                            // and 6 fraction digits, a space, and a 6-character offset. found
                            // counts only sessions that push the window past 30 and occurred
                            // within the last 2 minutes, so an older backlog updates the count
                            // without raising offers.
                            if (DateTimeOffset.TryParseExact(text.Substring(1, 33), "yyyy-MM-dd HH:mm:ss.ffffff zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out t) &&
                                t.UtcDateTime > DateTime.UtcNow.AddDays(-30) && t.UtcDateTime <= DateTime.UtcNow.AddMinutes(2) && Counter.Add(t.UtcDateTime) &&
                                t.UtcDateTime > DateTime.UtcNow.AddMinutes(-2)) found++;
                        }
                        filled = 0;
                        // offset moves only past complete lines, so a partly written last line is
                        // read again on the next poll.
                        offset = absolute;
                    }
                    else if (filled < line.Length) line[filled++] = buffer[i];
                }
            }
        }
        // Runs whenever new bytes were read: old sessions age out and the new offset is stored.
        Counter.Prune(DateTime.UtcNow);
        Save();
        return found;
    }
}

/// <summary>
/// Tray application context that owns the notify icon and the polling timer, and shows at most one
/// offer window at a time.
/// </summary>
internal sealed class Reminders : ApplicationContext
{
    private readonly NotifyIcon icon;
    private readonly Timer timer = new Timer();
    private readonly SessionTail tail;
    /// <summary>
    /// Offers earned while a window is open wait here; each Scan that finds no window open shows
    /// one and uses one up.
    /// </summary>
    private int pending;
    private Form visible;
    internal Reminders(string folder)
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string log = Path.Combine(appData, "DalsaVik", "log", "DalsaVik_rCURRENT.log");
        tail = new SessionTail(log, Path.Combine(folder, "connections.dat"));
        var menu = new ContextMenuStrip();
        // Starts a new instance with --check, which Main handles as its default window.
        menu.Items.Add("Обновления…", null, (sender, args) => Process.Start(Application.ExecutablePath, "--check"));
        menu.Items.Add("О лицензии", null, (sender, args) => ShowOffer(false));
        menu.Items.Add("Выйти из помощника", null, (sender, args) => ExitThread());
        icon = new NotifyIcon { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), Text = "DalsaVik · Лицензия и обновления", Visible = true, ContextMenuStrip = menu };
        icon.DoubleClick += (sender, args) => ShowOffer(false);
        // Scan runs once at once, then every 2500 ms on the UI thread, since this is a Windows
        // Forms timer.
        timer.Interval = 2500; timer.Tick += (sender, args) => Scan(); Scan(); timer.Start();
    }
    private void Scan()
    {
        // IO and access errors skip this tick, and the timer keeps running.
        try { pending += tail.Poll(); if (pending > 0 && visible == null) { pending--; ShowOffer(true); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// over selects the over-limit text used by Scan; the menu and a double-click show the general
    /// text. An open window is activated instead of opening another, and FormClosed clears visible
    /// so a later Scan can show a waiting offer.
    /// </summary>
    private void ShowOffer(bool over)
    {
        if (visible != null) { visible.Activate(); return; }
        var form = new Form { Text = "DalsaVik · Бесплатный режим", Width = 455, Height = 260, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, BackColor = Color.White, Font = new Font("Segoe UI", 10), Icon = icon.Icon, AutoScaleMode = AutoScaleMode.Dpi };
        visible = form; form.FormClosed += (sender, args) => visible = null;
        form.Controls.Add(new Label { Left = 24, Top = 18, Width = 395, Height = 38, Text = "DalsaVik для вашей команды", Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = Color.FromArgb(14, 116, 144) });
        form.Controls.Add(new Label { Left = 25, Top = 67, Width = 385, Height = 86, Text = over ? "За 30 дней вы подключились более 30 раз. Для работы в организации выберите годовую подписку. Личное использование бесплатно. Сеанс не прервётся." : "Личное использование и получение помощи бесплатны. Для организаций доступна годовая подписка. После 30 подключений за 30 дней появятся напоминания." });
        var buy = new Button { Left = 24, Top = 158, Width = 186, Height = 40, Text = "Купить лицензию", BackColor = Color.FromArgb(14, 116, 144), FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        // If no browser can be started, the address is shown in a message box and the offer stays
        // open.
        buy.Click += (sender, args) => { try { Process.Start(new ProcessStartInfo("https://vendor.example/#plan") { UseShellExecute = true }); form.Close(); } catch (Win32Exception) { MessageBox.Show("https://vendor.example/#plan"); } };
        var later = new Button { Left = 220, Top = 158, Width = 174, Height = 40, Text = "Продолжить" };
        later.Click += (sender, args) => form.Close();
        form.Controls.Add(later); form.Controls.Add(buy); form.CancelButton = later; form.Show();
    }
    /// <summary>
    /// Stops the timer first so no Scan runs during teardown, and hides the icon before disposing
    /// it so it does not linger in the tray.
    /// </summary>
    protected override void ExitThreadCore() { timer.Stop(); timer.Dispose(); icon.Visible = false; icon.Dispose(); if (visible != null) visible.Close(); base.ExitThreadCore(); }
}
