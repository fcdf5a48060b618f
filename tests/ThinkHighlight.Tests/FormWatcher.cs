using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThinkHighlight.Tests
{
    /// <summary>
    /// Watches the open forms while a message loop runs (a modal dialog or a message box runs
    /// one): each message box's text is recorded and answered, and each new form of a watched
    /// type is handed to its handler once.
    /// </summary>
    internal sealed class FormWatcher : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 50 };
        private readonly HashSet<Form> _seen = new HashSet<Form>();
        private readonly Dictionary<Type, Action<Form>> _handlers = new Dictionary<Type, Action<Form>>();
        public readonly List<string> Messages = new List<string>();
        public Func<string, DialogResult> Answer = text => DialogResult.OK;

        public FormWatcher()
        {
            _timer.Tick += Tick;
            _timer.Start();
        }

        public FormWatcher On<T>(Action<T> handler) where T : Form
        {
            _handlers[typeof(T)] = form => handler((T)form);
            return this;
        }

        private void Tick(object sender, EventArgs e)
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (!form.Visible || !_seen.Add(form)) continue;
                if (form.GetType().Name == "MessageBoxForm")
                {
                    var text = (string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    Messages.Add(text);
                    var answer = Answer(text);
                    // A box shown from a worker thread is answered on that thread.
                    if (form.InvokeRequired) form.BeginInvoke(new Action(() => form.DialogResult = answer));
                    else form.DialogResult = answer;
                }
                else if (_handlers.TryGetValue(form.GetType(), out var handler))
                {
                    handler(form);
                }
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Calls a form's private event handler as its control would.
        /// </summary>
        public static void Handle(Form form, string handler, object sender = null)
        {
            form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new[] { sender ?? form, EventArgs.Empty });
        }
    }
}
