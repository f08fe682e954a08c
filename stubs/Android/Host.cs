// Stand-in for the Android system around the app (the host): it starts the activity marked MainLauncher as Android
// would, runs the app's main thread, shows the current page and its dialogs as text and takes typed commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Content.PM;
using Xamarin.Forms;

namespace Android.App
{
    public static class Host
    {
        public interface IStatusLine
        {
            string StatusText { get; }
        }

        internal class Dialog
        {
            public string Title;
            public string Message;
            public string[] Buttons;
            public TaskCompletionSource<int> Answer;
        }

        class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { Host.Post(() => d(state)); }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                var done = new ManualResetEventSlim();
                Host.Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        static readonly object OutputLock = new object();
        internal static readonly List<Dialog> Dialogs = new List<Dialog>();
        internal static readonly List<IStatusLine> Statuses = new List<IStatusLine>();
        static Thread _mainThread;
        static TextWriter _output;
        static volatile bool _quit;
        static volatile bool _dirty = true;
        static Application _application;
        static Page _shownPage;
        static string _lastScreen;
        static DateTime _lastRender;
        static string _appLabel;

        public static bool IsMainThread { get { return Thread.CurrentThread == _mainThread; } }
        public static Application Application { get { return _application; } }

        /// <summary>Starts the app, then reads commands until the input ends or says quit.</summary>
        public static int Run(Assembly appAssembly, TextReader input, TextWriter output)
        {
            Start(appAssembly, output);
            string line;
            while (!_quit && (line = input.ReadLine()) != null)
            {
                var command = line.Trim();
                if (command == "quit")
                    break;
                if (command.Length > 0)
                    Post(() => Execute(command));
            }
            Stop();
            return 0;
        }

        /// <summary>Launches the MainLauncher activity on a new main thread, as Android does.</summary>
        public static void Start(Assembly appAssembly, TextWriter output)
        {
            _output = output;
            // The app's Personal folder, as Android gives every app its own files folder.
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.Create);
            var launcher = appAssembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            _appLabel = launcher.GetCustomAttribute<ActivityAttribute>().Label;
            _mainThread = new Thread(MainLoop) { Name = "main", IsBackground = true };
            _mainThread.Start();
            Post(() =>
            {
                var activity = (Activity)Activator.CreateInstance(launcher);
                activity.Create(null);
                _application?.SendStart();
            });
        }

        /// <summary>Android pauses the activity when the user leaves the app: the app sleeps, then the host stops.</summary>
        public static void Stop()
        {
            var slept = new ManualResetEventSlim();
            Post(async () =>
            {
                try
                {
                    if (_application != null)
                        await _application.SendSleepAsync();
                }
                finally
                {
                    slept.Set();
                }
            });
            slept.Wait(TimeSpan.FromSeconds(10));
            Quit();
            _mainThread.Join(TimeSpan.FromSeconds(5));
        }

        public static void Quit()
        {
            _quit = true;
            Post(() => { });
        }

        public static void Post(Action action)
        {
            Queue.Add(action);
        }

        /// <summary>Marks the screen as changed so that it is printed again.</summary>
        public static void Invalidate()
        {
            _dirty = true;
        }

        public static void WriteLine(string text)
        {
            lock (OutputLock)
            {
                _output.WriteLine(text);
                _output.Flush();
            }
        }

        internal static void Show(Application application)
        {
            _application = application;
            Invalidate();
        }

        public static Task<int> ShowDialog(string title, string message, string[] buttons, CancellationToken cancelToken)
        {
            var dialog = new Dialog { Title = title, Message = message, Buttons = buttons, Answer = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously) };
            lock (Dialogs)
                Dialogs.Add(dialog);
            cancelToken.Register(() => Close(dialog, -1));
            Invalidate();
            return dialog.Answer.Task;
        }

        internal static void Close(Dialog dialog, int answer)
        {
            lock (Dialogs)
            {
                if (!Dialogs.Remove(dialog))
                    return;
            }
            Invalidate();
            if (answer < 0)
                dialog.Answer.TrySetCanceled();
            else
                dialog.Answer.TrySetResult(answer);
        }

        internal static void ShowStatus(IStatusLine status)
        {
            lock (Statuses)
            {
                if (!Statuses.Contains(status))
                    Statuses.Add(status);
            }
            Invalidate();
        }

        internal static void HideStatus(IStatusLine status)
        {
            lock (Statuses)
                Statuses.Remove(status);
            Invalidate();
        }

        /// <summary>The system's permission dialog; the answer reaches the activity through OnRequestPermissionsResult.</summary>
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            // This stub shows the dialog for every request, while Android answers at once, without
            // a dialog, for permissions that are already granted.
            ShowDialog("Permission", "Allow " + _appLabel + " to use " + string.Join(", ", permissions) + "?", new[] { "Allow", "Deny" }, CancellationToken.None)
                .ContinueWith(t => Post(() =>
                {
                    bool granted = t.Result == 0;
                    activity.RecordPermissionAnswer(permissions, granted);
                    activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => granted ? Permission.Granted : Permission.Denied).ToArray());
                }));
        }

        static void MainLoop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            while (!_quit)
            {
                if (Queue.TryTake(out var action, 20))
                {
                    _dirty = true;
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        WriteLine("! " + e.GetType().Name + ": " + e.Message);
                    }
                }
                if (_quit)
                    break;
                if (_dirty && (Queue.Count == 0 || DateTime.Now - _lastRender > TimeSpan.FromMilliseconds(250)))
                {
                    try
                    {
                        TrackCurrentPage();
                        Render();
                    }
                    catch (Exception e)
                    {
                        WriteLine("! screen: " + e.GetType().Name + ": " + e.Message);
                    }
                }
            }
        }

        internal static Page CurrentPage
        {
            get
            {
                var main = _application?.MainPage;
                return (main as NavigationPage)?.CurrentPage ?? main;
            }
        }

        /// <summary>Raises Appearing and Disappearing when the navigation stack changes, as a renderer would.</summary>
        static void TrackCurrentPage()
        {
            var page = CurrentPage;
            if (page == _shownPage)
                return;
            var previous = _shownPage;
            _shownPage = page;
            Screen.ForgetCells();
            previous?.SendDisappearing();
            if (previous == null)
                _application.MainPage.SendAppearing();
            else
                page?.SendAppearing();
            Invalidate();
        }

        static Screen _screen;

        static void Render()
        {
            _lastRender = DateTime.Now;
            if (_application == null)
                return;
            _dirty = false;
            _screen = new Screen(CurrentPage);
            if (_screen.Text != _lastScreen)
            {
                _lastScreen = _screen.Text;
                WriteLine(_screen.Text);
            }
        }

        static void Execute(string command)
        {
            var words = command.Split(' ', 2);
            var verb = words[0];
            var rest = words.Length > 1 ? words[1].Trim() : "";
            switch (verb)
            {
                case "garment":
                    WriteLine(Plugin.BLE.GarmentSimulator.Command(rest));
                    return;
                case "sleep":
                    _application.SendSleepAsync();
                    WriteLine("(asleep)");
                    return;
                case "resume":
                    WriteLine("(resumed)");
                    _application.SendResume();
                    return;
                case "back":
                    Back();
                    return;
            }
            TrackCurrentPage();
            Render();
            _screen.Execute(verb, rest);
        }

        /// <summary>A loading or progress dialog covers the page, as Acr's do on Android.</summary>
        internal static bool IsBusy
        {
            get
            {
                lock (Statuses)
                    return Statuses.Count > 0;
            }
        }

        static void Back()
        {
            lock (Dialogs)
            {
                if (Dialogs.Count > 0 || IsBusy)
                {
                    WriteLine(IsBusy ? "busy" : "a dialog is open");
                    return;
                }
            }
            var navigation = _application.MainPage as NavigationPage;
            if (navigation == null || navigation.Navigation.NavigationStack.Count < 2 || !NavigationPage.GetHasBackButton(navigation.CurrentPage))
            {
                WriteLine("no back button");
                return;
            }
            if (!navigation.CurrentPage.SendBackButtonPressed())
                navigation.PopAsync();
        }
    }
}
