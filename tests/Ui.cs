/*
 * Gives every test the same STA thread running a WinForms message loop, plus helpers to run code
 * there, read private fields by reflection, poll conditions and answer message boxes; tests run
 * one at a time, as the assembly attribute requires.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the programs' windows on one UI thread with its message loop, as their Main does.
static class Ui
{
    private static readonly Control thread = Loop();

    private static Control Loop()
    {
        using var ready = new BlockingCollection<Control>();
        // Reading Handle creates the control's window on the loop thread, so a later Invoke on it
        // runs there; Application.Run with no form keeps the loop alive.
        var loop = new Thread(() => { var control = new Control(); _ = control.Handle; ready.Add(control); Application.Run(); }) { IsBackground = true };
        loop.SetApartmentState(ApartmentState.STA);
        loop.Start();
        return ready.Take();
    }

    public static T On<T>(Func<T> action) => (T)thread.Invoke(action);
    public static void On(Action action) => thread.Invoke(action);

    public static Form Start(string type)
    {
        var form = On(() => (Form)Activator.CreateInstance(Type.GetType(type, true), true));
        // Show is only posted, so a message box raised while the form is showing does not block
        // Start.
        thread.BeginInvoke(new Action(form.Show));
        return form;
    }

    public static T Get<T>(this object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

    public static void Until(Func<bool> condition) => Wait(() => On(condition));

    public static void Wait(Func<bool> condition)
    {
        // Polls every 200 ms and fails with "timed out" once 30 seconds have passed.
        for (var end = DateTime.Now.AddSeconds(30); !condition(); Thread.Sleep(200))
            Assert.True(DateTime.Now < end, "timed out");
    }

    // Waits for a message box, answers it and returns its text.
    public static string Answer(DialogResult answer = DialogResult.OK)
    {
        Form box = null;
        Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null);
        return On(() => { var text = box.Get<string>("msgbox_text"); box.DialogResult = answer; return text; });
    }
}
