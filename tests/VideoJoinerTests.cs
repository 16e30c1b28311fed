/*
 * Runs the command-line program and VideoJoinerCore end to end against an ffmpeg executable
 * started by name. Each test instance gets its own random directory under the temp path, created
 * in the constructor and deleted with its contents in Dispose. Clips are made by ffmpeg from lavfi
 * sources and passed through Program.Main with the console captured, or through the core directly.
 * Outputs are checked by reading them back with GetVideoInfo.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Video_Joiner;
using Xunit;

public class VideoJoinerTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public VideoJoinerTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Writes a 320x240, 25 fps test pattern of the given length, adding a sine audio input of the
    /// same length when audio is set. Options go after the inputs, -y overwrites any existing file,
    /// and the wait makes sure the clip exists before it is used.
    /// </summary>
    private string MakeClip(string name, int seconds, bool audio, string options = "")
    {
        string path = Path.Combine(dir, name);
        string args = "-loglevel error -f lavfi -i testsrc=size=320x240:rate=25:duration=" + seconds;
        if (audio) args += " -f lavfi -i sine=duration=" + seconds;
        Process.Start("ffmpeg", args + options + " -y \"" + path + "\"").WaitForExit();
        return path;
    }

    /// <summary>
    /// Redirects Console.Out around Main and restores it in finally, so the captured text is
    /// returned even when Main throws.
    /// </summary>
    private static int Run(out string printed, params string[] args)
    {
        StringWriter writer = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(writer);
        try
        {
            return Program.Main(args);
        }
        finally
        {
            Console.SetOut(console);
            printed = writer.ToString();
        }
    }

    private static VideoInfo Info(string path)
    {
        return new VideoJoinerCore("ffmpeg").GetVideoInfo(path);
    }

    [Fact]
    public void InfoReadsNameTypeSizeDurationAndFrameSize()
    {
        string input = MakeClip("a.mp4", 3, true);
        VideoInfo info = Info(input);
        Assert.Equal("a.mp4", info.FileName);
        Assert.Equal(input, info.FullPath);
        Assert.Equal("MP4", info.Type);
        Assert.Equal(new FileInfo(input).Length, info.Size);
        Assert.Equal(3, info.Duration);
        Assert.Equal(320, info.Width);
        Assert.Equal(240, info.Height);
        // The expected width of 320, despite the 640x480 in the name, shows the size comes from
        // the file itself. A clip written with -live 1 is expected to report a duration of 0.
        info = Info(MakeClip("clip_640x480.mkv", 3, true, " -live 1"));
        Assert.Equal(0, info.Duration);
        Assert.Equal(320, info.Width);
    }

    [Fact]
    public void ConvertWritesOutputOfInputDuration()
    {
        string input = MakeClip("a.mp4", 3, true);
        string output = Path.Combine(dir, "a.avi");
        Assert.Equal(0, Run(out _, "convert", input, output, "5"));
        Assert.Equal(3, Info(output).Duration);
        File.WriteAllText(Path.Combine(dir, "a.txt"), "text");
        // A missing input, an unknown output extension and a text file as input must each end with
        // exit code 1. Running each on a task with a 30 s limit turns a hang in Main's wait into a
        // test failure.
        foreach (string[] names in new string[][] { new string[] { "none.mp4", "b.avi" }, new string[] { "a.mp4", "b.xyz" }, new string[] { "a.txt", "b.avi" } })
        {
            Task<int> failed = Task.Run(() => Run(out _, "convert", Path.Combine(dir, names[0]), Path.Combine(dir, names[1]), "5"));
            Assert.True(failed.Wait(30000));
            Assert.Equal(1, failed.Result);
        }
    }

    [Fact]
    public void ScaleWritesOutputOfGivenSize()
    {
        string input = MakeClip("a.mp4", 3, true);
        string output = Path.Combine(dir, "small.mp4");
        string printed;
        Assert.Equal(0, Run(out printed, "scale", input, "160", "120", output));
        Assert.Contains("Info: Scale: " + input, printed);
        Assert.Contains("Successfull", printed);
        VideoInfo info = Info(output);
        Assert.Equal(160, info.Width);
        Assert.Equal(120, info.Height);
    }

    [Fact]
    public void JoinTakesStreamsByIndexAndByType()
    {
        string first = MakeClip("a.mp4", 3, true);
        string second = MakeClip("b.mp4", 2, true);
        foreach (string command in new string[] { "0", "1" })
        {
            string output = Path.Combine(dir, "out" + command + ".mp4");
            string printed;
            // The 3 s and 2 s clips must give a 5 s output with either join command value, and the
            // total must be printed before the join runs.
            Assert.Equal(0, Run(out printed, "join", output, "5", command, first, second));
            Assert.Contains("Total duration: 5 s", printed);
            Assert.Contains("Progress: 100%", printed);
            Assert.Contains("Successfull", printed);
            Assert.Equal(5, Info(output).Duration);
        }
    }

    [Fact]
    public void JoinOfClipWithoutAudioFails()
    {
        string first = MakeClip("a.mp4", 3, true);
        string second = MakeClip("mute.mp4", 2, false);
        string printed;
        Assert.Equal(1, Run(out printed, "join", Path.Combine(dir, "out.mp4"), "5", "0", first, second));
        // The clip without audio makes the join fail, and the printed error must contain this
        // phrase.
        Assert.Contains("matches no streams", printed);
    }

    [Fact]
    public void AbortStopsRunningJob()
    {
        string input = MakeClip("long.mp4", 10, false);
        string output = Path.Combine(dir, "big.mp4");
        VideoJoinerCore core = new VideoJoinerCore("ffmpeg");
        ManualResetEventSlim running = new ManualResetEventSlim(false);
        bool finished = false;
        int progress = 0;
        core.OnProgress += (double percent) =>
        {
            Interlocked.Increment(ref progress);
            running.Set();
        };
        core.OnFinish += (string msg) => finished = true;
        // An abort with no job running must not stop the scale that is started next.
        core.Abort();
        core.ScaleVideo(input, 1280, 960, output);
        Assert.True(running.Wait(30000));
        // Queries a file while the scale may still be running, then aborts. After a 500 ms pause
        // the progress count must not change over the next 1.5 s, and the finish event must not
        // fire. Interlocked and Volatile are used because the callback may run on another thread.
        core.GetVideoInfo(input);
        core.Abort();
        Thread.Sleep(500);
        int seen = Volatile.Read(ref progress);
        Thread.Sleep(1500);
        Assert.Equal(seen, Volatile.Read(ref progress));
        Assert.False(finished);
    }

    [Fact]
    public void WrongCommandOrMissingFileFails()
    {
        string printed;
        Assert.Equal(1, Run(out printed, "play"));
        Assert.StartsWith("Usage: ", printed);
        Assert.Equal(1, Run(out printed, "info", Path.Combine(dir, "none.mp4")));
        Assert.Contains("none.mp4", printed);
        Assert.DoesNotContain(" at ", printed);
    }
}
