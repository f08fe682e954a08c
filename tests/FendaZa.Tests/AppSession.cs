using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace FendaZa.Tests
{
    /// <summary>
    /// The app as a user meets it: started by the launcher in its own process with its own Personal folder, driven
    /// by typed commands and read from the screens it prints.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        readonly StringBuilder _output = new StringBuilder();
        readonly Process _process;
        readonly BlockingCollection<string> _typed;
        int _mark;

        public string Home { get; }

        public AppSession(string home = null, string devices = null, string cloud = null, string locale = null)
        {
            Home = home ?? Directory.CreateTempSubdirectory("fendaza-").FullName;
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Launcher.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.Environment["HOME"] = Home;
            if (devices != null)
                start.Environment["BLE_DEVICES"] = devices;
            if (cloud != null)
                start.Environment["SIMPLEDB_DATA"] = cloud;
            if (locale != null)
                start.Environment["LC_ALL"] = locale;
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine("stderr: " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>The app in this test process (one such session a process: the host is process-wide).</summary>
        public AppSession(bool inProcess)
        {
            Home = Directory.CreateTempSubdirectory("fendaza-").FullName;
            Environment.SetEnvironmentVariable("HOME", Home);
            _typed = new BlockingCollection<string>();
            var output = new StringWriterSink(_output);
            new Thread(() => Android.App.Host.Run(typeof(FendaZa.Droid.MainActivity).Assembly, new QueueReader(_typed), output)) { IsBackground = true }.Start();
        }

        /// <summary>Runs an action on the app's main thread and waits for it.</summary>
        public void OnMainThread(Action action)
        {
            var done = new ManualResetEventSlim();
            Android.App.Host.Post(() => { try { action(); } finally { done.Set(); } });
            done.Wait();
        }

        class QueueReader : TextReader
        {
            readonly BlockingCollection<string> _lines;
            public QueueReader(BlockingCollection<string> lines) { _lines = lines; }
            public override string ReadLine() { return _lines.Take(); }
        }

        class StringWriterSink : TextWriter
        {
            readonly StringBuilder _sink;
            public StringWriterSink(StringBuilder sink) { _sink = sink; }
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char value) { lock (_sink) _sink.Append(value); }
            public override void Write(string value) { lock (_sink) _sink.Append(value); }
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>Output printed since the last command was typed.</summary>
        public string Recent { get { lock (_output) return _output.ToString(_mark, _output.Length - _mark); } }

        public AppSession Type(string command)
        {
            // A loading or progress dialog covers the page: a user waits for it before touching the page again.
            if (!command.StartsWith("garment") && command != "quit" && command != "sleep" && command != "resume")
            {
                var deadline = DateTime.Now.AddSeconds(60);
                while ((Screen.Contains("\n(loading") || Screen.Contains("\n(progress")) && DateTime.Now < deadline)
                    Thread.Sleep(50);
            }
            lock (_output)
                _mark = _output.Length;
            if (_typed != null)
            {
                _typed.Add(command);
                return this;
            }
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
            return this;
        }

        /// <summary>Waits until the output since the last command holds every piece of text.</summary>
        public AppSession Expect(params string[] texts)
        {
            return ExpectWithin(30, texts);
        }

        public AppSession ExpectWithin(int seconds, params string[] texts)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < deadline)
            {
                var recent = Recent;
                if (Array.TrueForAll(texts, t => recent.Contains(t)))
                    return this;
                Thread.Sleep(50);
            }
            Assert.Fail("Expected '" + string.Join("', '", texts) + "' in:\n" + Output);
            return this;
        }

        /// <summary>The last screen printed.</summary>
        public string Screen
        {
            get
            {
                var output = Output;
                var start = output.LastIndexOf("==== ", StringComparison.Ordinal);
                var end = output.IndexOf("\n====", start + 1, StringComparison.Ordinal);
                return start < 0 ? "" : end < 0 ? output.Substring(start) : output.Substring(start, end - start);
            }
        }

        /// <summary>The text of the element printed right after the one holding the label; null when the label is not shown.</summary>
        public static string After(string screen, string label)
        {
            var lines = screen.Split('\n');
            var i = Array.FindIndex(lines, l => l.Contains(label));
            if (i < 0)
                return null;
            return System.Text.RegularExpressions.Regex.Replace(lines[i + 1], @"^\s*\[\d+\] ", "").Trim();
        }

        /// <summary>Types the command once what it acts on is on the screen.</summary>
        public AppSession Do(string command, string waitFor)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (!Screen.Contains(waitFor) && DateTime.Now < deadline)
                Thread.Sleep(50);
            return Type(command);
        }

        public AppSession SignIn(string provider = "Twitter")
        {
            Expect("You must sign in");
            Type("tap " + provider).Expect("button: Sign in");
            Type("tap Sign in").ExpectWithin(60, "==== < Devices");
            return this;
        }

        /// <summary>Signs in, allows the scan and connects to the garment: its Playlist page is shown.</summary>
        public AppSession Connect(string garment = "Aurora")
        {
            SignIn();
            Do("tap Allow", "button: Allow").Expect("| " + garment);
            Type("tap " + garment).ExpectWithin(60, "==== < Playlist");
            return this;
        }

        public void Quit()
        {
            Type("quit");
            _process?.WaitForExit(20000);
        }

        public void Dispose()
        {
            if (_process == null)
                Quit();
            else if (!_process.HasExited)
            {
                Quit();
                if (!_process.HasExited)
                    _process.Kill(true);
            }
        }
    }
}
