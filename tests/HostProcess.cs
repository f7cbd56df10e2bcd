/*
 * Drives the stub host as a separate dotnet process on a throwaway game folder. Its stdout and
 * stderr are gathered into one locked buffer that Transcript later cuts into per-action pieces. A
 * test either calls Run, which starts the host if needed, sends the actions plus quit and waits
 * for exit, or uses Start, Send and WaitFor to act while the host is still running. Dispose kills
 * a live host and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace UltimateScanner.Tests
{
    // stubs/Host as its own process on a temporary game folder with Ultimate Scanner.dll in its
    // plugins folder; the player's actions go to its standard input, one per line.
    internal sealed class HostProcess : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder per instance keeps tests from sharing config files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "us-game-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both output handlers append here from other threads, so every access locks it.
        /// </summary>
        private readonly StringBuilder _out = new StringBuilder();
        private Process _process;

        public HostProcess()
        {
            Directory.CreateDirectory(Plugins);
            Directory.CreateDirectory(ConfigFolder);
            // The plugin is copied in at construction; Config must follow before Start so the host
            // reads it at load.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Ultimate Scanner.dll"), Path.Combine(Plugins, "Ultimate Scanner.dll"));
        }

        public string Plugins { get { return Path.Combine(Root, "BepInEx", "plugins"); } }
        public string ConfigFolder { get { return Path.Combine(Root, "BepInEx", "config"); } }
        public string ConfigPath { get { return Path.Combine(ConfigFolder, "LorlaRo.Ultimate_Scanner.cfg"); } }

        /// <summary>
        /// Overwrites the whole config file and returns this so it chains onto the constructor.
        /// </summary>
        public HostProcess Config(string text) { File.WriteAllText(ConfigPath, text); return this; }

        public void Start()
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            psi.ArgumentList.Add(Root);
            _process = Process.Start(psi);
            // Handlers are attached before BeginOutputReadLine so no line is missed; null Data
            // marks the end of a stream and is skipped. Stderr lines share the buffer with a
            // prefix.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine("stderr: " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void Send(params string[] actions)
        {
            foreach (string a in actions) _process.StandardInput.WriteLine(a);
            // Flushing hands the actions over at once, even when the test only waits afterwards.
            _process.StandardInput.Flush();
        }

        public string Output { get { lock (_out) return _out.ToString(); } }

        public void WaitFor(string text, double seconds = 60)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                // Polls every 50 ms and fails with the whole output once the time limit passes.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "no \"" + text + "\" in:\n" + Output);
                Thread.Sleep(50);
            }
        }

        // Runs the actions to the end and hands back what the host printed.
        public Transcript Run(params string[] actions)
        {
            // Run may follow Start and Send on the same host, but it always sends quit, so a host
            // can be Run only once.
            if (_process == null) Start();
            Send(actions);
            Send("quit");
            // The timed wait gives up after 180 s. The untimed wait after it also waits for the
            // asynchronous readers to drain, without which the last lines could be missing.
            Assert.True(_process.WaitForExit(180000), "the host did not stop:\n" + Output);
            _process.WaitForExit();
            return new Transcript(Output);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and cleanup errors are swallowed so Dispose
            // cannot hide a test's own failure.
            try { if (_process != null && !_process.HasExited) _process.Kill(true); } catch (Exception) { }
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }

    // What the host printed, cut at the echo ("> action") of each action.
    internal sealed class Transcript
    {
        public readonly string All;
        private readonly List<KeyValuePair<string, string>> _steps = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Output before the first echo is stored under the empty action, which is why After("")
        /// returns the load log. Each "&gt; " line closes the current step and opens one keyed by
        /// the trimmed action, and carriage returns are stripped so Windows line ends do not affect
        /// matching.
        /// </summary>
        public Transcript(string all)
        {
            All = all;
            string action = string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (string line in all.Split('\n'))
            {
                if (!line.StartsWith("> ")) { sb.Append(line.TrimEnd('\r')).Append('\n'); continue; }
                _steps.Add(new KeyValuePair<string, string>(action, sb.ToString()));
                action = line.Substring(2).Trim();
                sb.Clear();
            }
            // Whatever followed the last echo becomes the final step.
            _steps.Add(new KeyValuePair<string, string>(action, sb.ToString()));
        }

        // What the n-th (from 1) run of this action printed.
        public string After(string action, int n = 1)
        {
            // n counts down over matching steps, so After("hud", 2) returns the second hud's
            // output; a missing action or too large an n throws with the full output.
            foreach (KeyValuePair<string, string> s in _steps)
                if (s.Key == action && --n == 0) return s.Value;
            throw new ArgumentException("no such step " + action + " in:\n" + All);
        }

        public override string ToString() { return All; }
    }
}
