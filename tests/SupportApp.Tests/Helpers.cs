using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SupportApp.Stubs;
using Xunit;

// The tests share the stand-in's port, the registry and the windows of one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SupportApp.Tests
{
    internal static class Stand
    {
        /// <summary>
        /// The stand-in server, started once in the test process on the port the settings name.
        /// </summary>
        public static readonly StubServer Server = Start();

        private static StubServer Start()
        {
            var server = new StubServer();
            server.Start();
            return server;
        }
    }

    internal static class Dialogs
    {
        /// <summary>
        /// Runs act while a timer hands each modal form that opens, found through
        /// Application.OpenForms, to answer, as a user at the screen would.
        /// </summary>
        public static T Answering<T>(Action<Form> answer, Func<T> act)
        {
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                    if (dialog != null) answer(dialog);
                };
                timer.Start();
                return act();
            }
        }

        public static IEnumerable<Control> Descendants(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }
    }
}
