/*
 * Queues Program.Main as work on one shared background STA thread and gives each test the Form1 it
 * creates. Tests reach the program only through Ui, which marshals onto that thread with
 * Form.Invoke, and through reflection helpers for private members. Start and Dispose must
 * alternate: the queue runs one Main at a time, so a program that never exits blocks every later
 * start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace _quateVel.Tests
{
    /// <summary>
    /// The program started as Program.Main starts it, from a cleared settings key with WebPort set
    /// to a free port. Every start runs on one STA thread: Mono's WinForms posts await
    /// continuations to the first thread that ran a message loop.
    /// </summary>
    public sealed class RunningApp : IDisposable
    {
        public const string KeyPath = "SOFTWARE\\\\quateVel";
        public Form1 Form { get; private set; }
        public int Port { get; private set; }
        public readonly CookieContainer Cookies = new CookieContainer();
        /// <summary>
        /// Items run in order on uiThread, and each Main returns only when its message loop ends,
        /// so the next item waits until then.
        /// </summary>
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();
        /// <summary>
        /// Lazy, so the first start creates the thread and every later start reuses it.
        /// </summary>
        private static readonly Lazy<Thread> uiThread = new Lazy<Thread>(() =>
        {
            var thread = new Thread(() => { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        });
        /// <summary>
        /// Set when this start's Main returns, normally or by exception; Exited waits on it.
        /// </summary>
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        private HttpClient http;

        /// <summary>
        /// The previous start: its form is told apart from the new one, and it is checked to have
        /// ended.
        /// </summary>
        private static RunningApp last;

        public static RunningApp Start(IDictionary<string, object> settings = null, bool keepSettings = false)
        {
            // A previous Main still running would hold the queue and make this start time out, so
            // that case is reported here.
            Assert.True(last == null || last.ended.IsSet, "the program of the previous test did not end");
            // Deleting the key makes the program read defaults plus the port and the given
            // settings; keepSettings keeps what the last program saved.
            if (!keepSettings) Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            int port = FreePort();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("WebPort", port);
                foreach (var pair in settings ?? new Dictionary<string, object>()) key.SetValue(pair.Key, pair.Value);
            }
            var app = new RunningApp { Port = port };
            app.http = new HttpClient(new HttpClientHandler { CookieContainer = app.Cookies }) { Timeout = TimeSpan.FromSeconds(20) };
            uiWork.Add(() => { try { Program.Main(); } finally { app.ended.Set(); } });
            _ = uiThread.Value;
            // The previous form can still be in OpenForms, so only a different Form1 that already
            // has a handle counts.
            Form1 form = WaitFor(() => Application.OpenForms.OfType<Form1>().FirstOrDefault(f => f != last?.Form && f.IsHandleCreated));
            app.Form = form;
            last = app;
            // Form1_Load runs once the window is shown; screenMenuItem is among the last things it sets.
            WaitFor(() => app.Ui(() => form.Visible && Get(form, "screenMenuItem") != null) ? form : null);
            return app;
        }

        /// <summary>Settings as name, value pairs.</summary>
        public static Dictionary<string, object> With(params object[] pairs)
        {
            var settings = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) settings[(string)pairs[i]] = pairs[i + 1];
            return settings;
        }

        /// <summary>
        /// Polls every 50 ms until the probe gives non-null. An InvalidOperationException, such as
        /// Invoke before a handle exists, counts as not yet. On timeout the message lists the open
        /// forms.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, int seconds = 20) where T : class
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                T value = null;
                try { value = probe(); } catch (InvalidOperationException) { }
                if (value != null) return value;
                Assert.True(DateTime.UtcNow < deadline, "timed out; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Name + (f.IsHandleCreated ? "" : " without handle"))));
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free loopback port; the listener stops at once so the
        /// program can bind it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public static object Setting(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
                return key?.GetValue(name);
        }

        public static void Save(string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                key.SetValue(name, value);
        }

        /// <summary>
        /// Runs on the program's UI thread; waits while the window handle is being recreated (a
        /// change of ShowInTaskbar does that).
        /// </summary>
        public T Ui<T>(Func<T> func)
        {
            for (int tries = 0; ; tries++)
            {
                // Handle errors are retried up to 100 times at 50 ms, about five seconds, while
                // the program still runs; other errors pass through.
                try { return (T)Form.Invoke(func); }
                catch (InvalidOperationException ex) when (ex.Message.Contains("handle") && !ended.IsSet && tries < 100) { Thread.Sleep(50); }
            }
        }

        public void Ui(Action action) => Ui(() => { action(); return true; });

        /// <summary>
        /// Waits a little while the UI thread keeps handling its messages and timers, such as the
        /// X server's answers to window moves.
        /// </summary>
        public void Pump(int milliseconds)
        {
            // The empty Invoke returns only after the UI thread has handled what was queued ahead
            // of it.
            Thread.Sleep(milliseconds);
            Ui(() => { });
        }

        public bool Exited(int seconds = 10) => ended.Wait(TimeSpan.FromSeconds(seconds));

        // Private members of the program, reached the way the program itself reaches them.
        public static object Get(object target, string name)
        {
            // A Type target reads static members. Otherwise the object's type and then its bases
            // are searched, field before property.
            Type type = target as Type ?? target.GetType();
            for (; type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
                FieldInfo field = type.GetField(name, flags);
                if (field != null) return field.GetValue(target is Type ? null : target);
                PropertyInfo property = type.GetProperty(name, flags);
                if (property != null) return property.GetValue(target is Type ? null : target);
            }
            throw new MissingMemberException(name);
        }

        public static void Set(object target, string name, object value)
        {
            // Looks only at fields declared on Form1, not at base classes as Get does.
            typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            for (; type != null; type = type.BaseType)
            {
                // The first method with the name and argument count is taken, so overloads with
                // the same count are not told apart.
                MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
                if (method != null) return method.Invoke(target is Type ? null : target, args);
            }
            throw new MissingMethodException(name);
        }

        public T F<T>(string name) => Ui(() => (T)Get(Form, name));

        public object Run(string name, params object[] args) => Ui(() => Call(Form, name, args));

        public void Click(string menuItemField) => Ui(() => F<ToolStripMenuItem>(menuItemField).PerformClick());

        public void DoubleClick() =>
            Ui(() => Call(Form, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 10, 10, 0)));

        public HttpResponseMessage Http(string path, string postBody = null, int? port = null)
        {
            string url = "http://127.0.0.1:" + (port ?? Port) + path;
            // Blocks on the task with Result; a body makes the request a POST.
            return postBody == null
                ? http.GetAsync(url).Result
                : http.PostAsync(url, new StringContent(postBody)).Result;
        }

        public string Text(string path, string postBody = null) =>
            Http(path, postBody).Content.ReadAsStringAsync().Result;

        /// <summary>Captures what the program writes to standard error, where the sound stand-in reports.</summary>
        public static string CaptureError(Action action)
        {
            // Console.Error is swapped while action runs and restored even if it throws.
            TextWriter original = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try { action(); }
            finally { Console.SetError(original); }
            return writer.ToString();
        }

        public void Dispose()
        {
            http.Dispose();
            try
            {
                // Exit is posted with BeginInvoke from inside Ui, so it runs after the Invoke has
                // returned; a program that has already ended is left alone.
                if (!ended.IsSet && !Form.IsDisposed) Ui(() => Form.BeginInvoke((Action)(() => Application.Exit())));
            }
            catch (InvalidOperationException) { }
            // Not asserted here, where it would hide the test's own failure; the next start checks it.
            Exited(15);
        }
    }
}
