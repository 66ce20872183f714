using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class WindowTests
{
    const string Pref = @"HKEY_CURRENT_USER\Software\DalsaVik\Updates";

    // Runs start on an STA thread; act is called once with the first open form, then the thread ends.
    static void Drive(Action start, Action<Form> act)
    {
        EventHandler idle = null;
        idle = (s, e) => { if (Application.OpenForms.Count == 0) return; Application.Idle -= idle; act(Application.OpenForms[0]); };
        var t = new Thread(() => { Application.Idle += idle; start(); });
        t.SetApartmentState(ApartmentState.STA); t.Start();
        Assert.True(t.Join(20000));
    }

    [Fact]
    public void SettingsCheckBoxWritesAtLogin()
    {
        Registry.SetValue(Pref, "AtLogin", 0);
        bool before = true;
        Drive(() => Program.Main(new[] { "--check" }), form =>
        {
            var box = form.Controls.OfType<CheckBox>().Single();
            before = box.Checked;
            box.Checked = true;
            form.Close();
        });
        Assert.False(before);
        Assert.Equal(1, Registry.GetValue(Pref, "AtLogin", null));
    }
}
