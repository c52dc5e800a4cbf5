/*
 * Runs Host.dll through dotnet with --dir and any extra arguments. Its output is gathered line by
 * line into a list shared with the output event under a lock. The constructor blocks until the
 * host reports it is ready or could not start. Tests then type commands with Ask or AskUntil and
 * end with Quit and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RecipeGate.Tests
{
    /// <summary>The host example in its own process, typed to through standard input.</summary>
    internal sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public HostProcess(string dir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add("--dir");
            start.ArgumentList.Add(dir);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.StandardInput.AutoFlush = true;
            // A "could not start" line also ends this wait without an exception; only the 30
            // second timeout throws here.
            WaitFor(line => line == "ready" || line.StartsWith("could not start"));
        }

        private int Count { get { lock (_lines) return _lines.Count; } }

        /// <summary>
        /// Polls every 50 ms, scanning from index from onward, so lines seen before from never
        /// match; on timeout it throws with the whole output so far.
        /// </summary>
        public string WaitFor(Func<string, bool> match, int from = 0, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                lock (_lines)
                    for (int i = from; i < _lines.Count; i++) if (match(_lines[i])) return _lines[i];
                Thread.Sleep(50);
            }
            lock (_lines) throw new TimeoutException("no such line in:\n" + string.Join("\n", _lines));
        }

        public string WaitFor(string text) => WaitFor(line => line.Contains(text));

        /// <summary>Types a command and returns its result line.</summary>
        public string Ask(string command)
        {
            // The line count is taken before the command is written, so an answer left by an
            // earlier identical command is skipped: a second Ask("keys") only matches a "keys:"
            // line printed after it was typed.
            int from = Count;
            _process.StandardInput.WriteLine(command);
            return WaitFor(line => line.StartsWith(command + ":"), from);
        }

        /// <summary>Asks again every half second until the answer holds the text, for at most 20 s.</summary>
        public string AskUntil(string command, string text)
        {
            string answer = Ask(command);
            // 40 tries half a second apart give about 20 seconds plus the time of each Ask; if the
            // text never shows up, the last answer is returned and nothing throws.
            for (int i = 0; i < 40 && !answer.Contains(text); i++)
            {
                Thread.Sleep(500);
                answer = Ask(command);
            }
            return answer;
        }

        public void Quit()
        {
            _process.StandardInput.WriteLine("quit");
            // Waits at most 20 seconds for the host to exit; if it is still running, Dispose kills
            // it.
            _process.WaitForExit(20000);
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}
