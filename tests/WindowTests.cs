/*
 * Runs the updater's windows from start to finish with Windows Forms: each test queues its work
 * onto one background STA thread through OnUi, which waits up to 20 seconds and rethrows any
 * failure on the test thread. Drive starts a message loop on that thread and meanwhile polls a
 * list of steps from a timer, moving to the next step only when the current one reports it has
 * acted. Steps locate windows through Application.OpenForms, read private fields by reflection and
 * then check the registry value and files the program wrote.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// Per-user registry key where the program keeps the AtLogin preference.
    /// </summary>
    const string Pref = @"HKEY_CURRENT_USER\Software\DalsaVik\Updates";
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    // Mono ends a message loop without a main form through a window owned by the first thread that
    // used Windows Forms, so every test that starts one runs on this single STA thread.
    static WindowTests()
    {
        // A background thread, so a stuck queue does not keep the test process alive.
        var ui = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA); ui.Start();
    }

    internal static void OnUi(Action act)
    {
        Exception error = null;
        var done = new ManualResetEventSlim();
        // The failure is captured before done is set, so the waiting thread always wakes and sees
        // it.
        work.Add(() => { try { act(); } catch (Exception e) { error = e; } done.Set(); });
        Assert.True(done.Wait(20000), "UI thread timed out");
        if (error != null) throw error;
    }

    // Runs start on the UI thread and calls each step every 300 ms on it until the step returns true.
    static void Drive(Action start, params Func<bool>[] steps)
    {
        OnUi(() =>
        {
            int next = 0;
            var tick = new System.Windows.Forms.Timer { Interval = 300 };
            // A step that returns false is retried on the next tick; the timer is disposed once
            // the last step succeeds.
            tick.Tick += (s, e) => { if (steps[next]()) next++; if (next == steps.Length) tick.Dispose(); };
            // The timer starts before start because start usually blocks inside its own message
            // loop, and the ticks run from that loop.
            tick.Start(); start();
        });
    }

    /// <summary>
    /// Null unless exactly one form is open, so steps wait until the expected window is the only
    /// one.
    /// </summary>
    static Form Open() { return Application.OpenForms.Count == 1 ? Application.OpenForms[0] : null; }

    [Fact]
    public void SettingsCheckBoxWritesAtLogin()
    {
        // Reset to 0 so the checkbox should open unchecked and the final 1 can only come from the
        // test's click.
        Registry.SetValue(Pref, "AtLogin", 0);
        bool before = true;
        Drive(() => Program.Main(new[] { "--check" }), () =>
        {
            if (Open() == null) return false;
            var box = Open().Controls.OfType<CheckBox>().Single();
            before = box.Checked;
            box.Checked = true;
            Open().Close();
            return true;
        });
        Assert.False(before);
        Assert.Equal(1, Registry.GetValue(Pref, "AtLogin", null));
    }

    /// <summary>
    /// Matches by runtime type name, which is how Mono's built-in file dialog and message box are
    /// found.
    /// </summary>
    static Form Find(string type) { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == type); }

    [Fact]
    public void OpenFileChecksTheChosenKit()
    {
        var kit = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".odupdate");
        File.WriteAllText(kit, "abc.def");
        string text = null;
        Drive(() => Program.Main(new[] { "--check" }),
            () =>
            {
                var form = Open();
                if (form == null) return false;
                // BeginInvoke lets this tick return true before the modal file dialog opens, so
                // the next step can run inside the dialog's loop.
                form.BeginInvoke((Action)(() => form.Controls.OfType<Button>().Single(b => b.Text == "Открыть файл…").PerformClick()));
                return true;
            },
            () =>
            {
                var dialog = Find("DialogForm");
                if (dialog == null) return false;
                // The file-name box is the combo box that starts empty.
                dialog.Controls.OfType<ComboBox>().Single(c => c.Text == "").Text = kit;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "Open").PerformClick();
                return true;
            },
            () =>
            {
                var box = Find("MessageBoxForm");
                if (box == null) return false;
                // Reads the text from a private field of Mono's message box, since it has no
                // public accessor.
                text = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                box.Close();
                return true;
            });
        Assert.StartsWith("Не удалось проверить обновление", text);
    }

    [Fact]
    public void TrayMenuOpensOneOfferAndExits()
    {
        Reminders context = null;
        int offers = 0;
        // The tray icon is a private field of Reminders; its context menu items are read through
        // reflection.
        Func<ToolStripItemCollection> menu = () => ((NotifyIcon)typeof(Reminders).GetField("icon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(context)).ContextMenuStrip.Items;
        Drive(() => { context = new Reminders(Program.Folder); Application.Run(context); },
            () => { menu()[1].PerformClick(); menu()[1].PerformClick(); return true; },
            () => { offers = Application.OpenForms.Count; menu()[2].PerformClick(); return true; });
        Assert.Equal(1, offers);
        Assert.Empty(Application.OpenForms.Cast<Form>());
    }

    [Fact]
    public void LoginCountsSessionsAndOffersOverLimit()
    {
        Registry.SetValue(Pref, "AtLogin", 0);
        // The client log path the login mode tails; writing it empty means the tail starts with
        // nothing to count.
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalsaVik", "log", "DalsaVik_rCURRENT.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        File.WriteAllText(log, "");
        string text = null;
        Drive(() => Program.Main(new[] { "--login" }),
            () =>
            {
                // A second login start from inside the running loop, before any session lines
                // exist.
                Program.Main(new[] { "--login" });
                var lines = "";
                // 31 session lines stamped in local time within the last minute, enough to cross
                // the limit.
                for (int i = 0; i < 31; i++) lines += "[" + DateTime.Now.AddSeconds(-i).ToString("yyyy-MM-dd HH:mm:ss.ffffff zzz") + "] INFO [src\\client.rs:9] peer info supported_encoding: x\n";
                File.AppendAllText(log, lines);
                return true;
            },
            () =>
            {
                if (Open() == null) return false;
                text = string.Join(" ", Open().Controls.OfType<Label>().Select(l => l.Text));
                Open().Controls.OfType<Button>().Single(b => b.Text == "Продолжить").PerformClick();
                // Ends the message loop that the first login start is running on the UI thread.
                Application.ExitThread();
                return true;
            });
        Assert.Contains("более 30 раз", text);
        // The saved counter file must hold exactly three lines after this run.
        Assert.Equal(3, File.ReadAllLines(Path.Combine(Program.Folder, "connections.dat")).Length);
    }
}
