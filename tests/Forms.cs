using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DragonLinkFirmwareUpdate.Tests
{
    /// <summary>Reaches Form1's private members, and answers the modal windows it opens.</summary>
    static class Forms
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

        public static T Get<T>(object form, string name) => (T)form.GetType().GetField(name, Private).GetValue(form);

        public static void Set(object form, string name, object value) => form.GetType().GetField(name, Private).SetValue(form, value);

        public static void Call(object target, string name, params object[] args) =>
            (target as Type ?? target.GetType()).GetMethod(name, Private).Invoke(target is Type ? null : target, args);

        public static void Raise(Form1 form, string handler) => Call(form, handler, form, EventArgs.Empty);

        /// <summary>A new Form1 whose timer1 is stopped, so that no scan starts behind the test's back.</summary>
        public static Form1 NewForm()
        {
            var form = new Form1();
            Get<Timer>(form, "timer1").Stop();
            return form;
        }

        /// <summary>Once a window other than <paramref name="owner"/> is open, hands it to <paramref name="answer"/>.</summary>
        public static Timer Answer(Form owner, Action<Form> answer)
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var shown = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (shown == null || shown == owner || !shown.Visible) return;
                timer.Stop();
                answer(shown);
            };
            timer.Start();
            return timer;
        }

        /// <summary>Once a message box is open, hands its text to <paramref name="read"/> and closes it.</summary>
        public static Timer AnswerMessage(Form owner, Action<string> read) =>
            // Mono's MessageBox form keeps its text in msgbox_text.
            Answer(owner, shown => { read(Get<string>(shown, "msgbox_text")); shown.Close(); });

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control =>
            parent.Controls.Cast<Control>()
                .Select(c => c as T != null && match((T)c) ? (T)c : Find(c, match))
                .FirstOrDefault(c => c != null);
    }
}
