using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Program.Tests;

/// <summary>The speech worker (net48) run under Mono with the engine stand-in built beside it, spoken to as the client does.</summary>
public class WorkerTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public void Worker_StartsReady_ListsVoices_TakesSettings_AndSurvivesStop()
    {
        using var worker = new Worker();
        Assert.Equal("ready", worker.Next().GetProperty("event").GetString());

        worker.Send(new { action = "get_voices" });
        var voices = worker.Next().GetProperty("voices").EnumerateArray().Select(v => v.GetString()).ToList();
        Assert.Contains("Ting-Ting", voices);

        var state = worker.State();
        Assert.Equal("Ting-Ting", state.GetProperty("voice").GetString());
        // These settings commands are sent without reading a reply. If any of them wrote a line,
        // the next Next() would read it in place of the state.
        worker.Send(new { action = "speed", speed = 80 });
        worker.Send(new { action = "volume", volume = 40 });
        worker.Send(new { action = "pitch", pitch = 70 });
        worker.Send(new { action = "voice", voice = "Samantha" });
        state = worker.State();
        Assert.Equal(80, state.GetProperty("speed").GetInt32());
        Assert.Equal(40, state.GetProperty("volume").GetInt32());
        Assert.Equal(70, state.GetProperty("pitch").GetInt32());
        Assert.Equal("Samantha", state.GetProperty("voice").GetString());

        // A voice the engine cannot load leaves the current one speaking.
        worker.Send(new { action = "voice", voice = "Nobody" });
        // A stop right after the first speak must not take the worker down.
        worker.Send(new { action = "speak", text = "hello", request_id = "default-1" });
        worker.Send(new { action = "stop" });
        Assert.Equal("started", worker.Next().GetProperty("event").GetString());
        Assert.Equal("Samantha", worker.State().GetProperty("voice").GetString());

        Assert.Equal(0, worker.Close());
    }

    [Fact]
    public void Worker_SpeaksTheClientsLine_StartedThenCompleted()
    {
        using var worker = new Worker();
        Assert.Equal("ready", worker.Next().GetProperty("event").GetString());

        // The form the client writes (LocalTts.SpeakAndWaitAsync), serialized the same way.
        const string key = "default";
        var requestId = key + "-1";
        worker.Send(new
        {
            action = "speak", channel = key, text = "本机语音自检，冲浪娱乐中心",
            request_id = requestId, speed = 60, volume = 90, pitch = 50, voice = "Ting-Ting"
        });
        var started = worker.Next();
        Assert.Equal("started", started.GetProperty("event").GetString());
        Assert.Equal(requestId, started.GetProperty("request_id").GetString());
        var completed = worker.Next();
        Assert.Equal("completed", completed.GetProperty("event").GetString());
        Assert.Equal(requestId, completed.GetProperty("request_id").GetString());
        Assert.True(completed.GetProperty("ok").GetBoolean());
        Assert.Equal(60, worker.State().GetProperty("speed").GetInt32());
        Assert.Equal(0, worker.Close());
    }

    [Fact]
    public void Worker_WithoutEngine_ReportsAndExits2()
    {
        var empty = Directory.CreateTempSubdirectory("speech-");
        try
        {
            using var worker = new Worker(empty.FullName);
            var line = worker.Next();
            Assert.False(line.GetProperty("ok").GetBoolean());
            Assert.True(worker.Exited(out var code));
            Assert.Equal(2, code);
        }
        finally { empty.Delete(true); }
    }

    private sealed class Worker : IDisposable
    {
        private readonly Process _process;

        public Worker(string? speechRoot = null)
        {
            var exe = Path.Combine(RepoRoot(), "002_tools", "src", "tools", "bin", "Debug", "SurfTtsWorker.exe");
            Assert.True(File.Exists(exe), "worker not built: " + exe);
            var info = new ProcessStartInfo("mono")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false)
            };
            // "Ting-Ting" here is the starting voice that the first test reads back from the
            // state.
            foreach (var arg in new[] { exe, "--channel", "default", "Ting-Ting" }) info.ArgumentList.Add(arg);
            // The debug switch is removed, so the run does not depend on the caller's environment.
            info.Environment.Remove("SURF_TTS_DEBUG");
            if (speechRoot != null) info.Environment["SURF_LOCAL_TTS_SPEECH_ROOT"] = speechRoot;
            else info.Environment.Remove("SURF_LOCAL_TTS_SPEECH_ROOT");
            _process = Process.Start(info)!;
            // Stderr is drained with an empty handler so that, with stderr redirected, a full pipe
            // cannot block the worker while the test waits on stdout.
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginErrorReadLine();
        }

        public void Send(object command)
        {
            _process.StandardInput.WriteLine(JsonSerializer.Serialize(command));
            _process.StandardInput.Flush();
        }

        public JsonElement Next()
        {
            // The 20-second limit turns a silent worker into a TimeoutException instead of a hung
            // test run.
            var line = _process.StandardOutput.ReadLineAsync().WaitAsync(Wait).GetAwaiter().GetResult();
            // A null line means the worker closed stdout, usually because it exited.
            Assert.NotNull(line);
            // Clone gives an element that stays valid apart from the parsed document.
            return JsonDocument.Parse(line!).RootElement.Clone();
        }

        public JsonElement State()
        {
            Send(new { action = "get_state" });
            var state = Next();
            Assert.True(state.GetProperty("ok").GetBoolean());
            return state;
        }

        public bool Exited(out int code)
        {
            var exited = _process.WaitForExit(Wait);
            // -1 marks a worker still running after the wait.
            code = exited ? _process.ExitCode : -1;
            return exited;
        }

        public int Close()
        {
            Send(new { action = "close" });
            Assert.True(Exited(out var code), "worker did not exit after close");
            return code;
        }

        public void Dispose()
        {
            // Kill can still fail if the process exits between the check and the call, so its
            // error is ignored.
            try { if (!_process.HasExited) _process.Kill(true); } catch { }
            _process.Dispose();
        }

        private static string RepoRoot()
        {
            // The search walks up from the test output folder to the first folder holding
            // 002_tools.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "002_tools"))) return dir.FullName;
            throw new DirectoryNotFoundException("repository root not found above " + AppContext.BaseDirectory);
        }
    }
}
