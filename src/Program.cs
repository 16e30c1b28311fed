/*
 * Parses the command line into one of four VideoJoinerCore operations (info, join, convert,
 * scale), prints the core's info, progress, error and finish events, and turns the outcome into an
 * exit code. The info command returns at once. The others wait on a completion source that the
 * first error or finish event fills, so Main stays alive until the job reports its end.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Video_Joiner
{
    class Program
    {
        public static int Main(string[] args)
        {
            VideoJoinerCore core = new VideoJoinerCore("ffmpeg");
            TaskCompletionSource<string> done = new TaskCompletionSource<string>();
            core.OnInfo += (string msg) => Console.WriteLine("Info: " + msg);
            core.OnProgress += (double percent) => Console.WriteLine("Progress: " + percent + "%");
            core.OnError += (string msg) =>
            {
                Console.WriteLine("Error: " + msg);
                // TrySetResult keeps only the first outcome, so a finish that follows an error, or
                // the reverse, is ignored.
                done.TrySetResult(msg);
            };
            core.OnFinish += (string msg) =>
            {
                Console.WriteLine(msg);
                done.TrySetResult(msg);
            };
            Console.CancelKeyPress += (object sender, ConsoleCancelEventArgs e) => core.Abort();

            // With no arguments the command is empty and falls through to the usage text.
            string command = (args.Length > 0) ? args[0] : "";
            try
            {
                if (command == "info" && args.Length >= 2)
                {
                    for (int i = 1; i < args.Length; i++)
                    {
                        VideoInfo info = core.GetVideoInfo(args[i]);
                        Console.WriteLine(info.FileName + ": " + info.Duration + " s, " + info.Width + "x" + info.Height + ", " + info.Type + ", " + info.Size + " bytes");
                    }
                    return 0;
                }
                else if (command == "join" && args.Length >= 6)
                {
                    // Skips the command, output, quality and join-command arguments. For "join
                    // out.mp4 5 0 a.mp4 b.mp4" this takes indices 4 and 5, which are the two
                    // clips.
                    List<string> files = new List<string>(args).GetRange(4, args.Length - 4);
                    core.PrepareJoin(files);
                    Console.WriteLine("Total duration: " + core.TotalDuration + " s");
                    core.RunJoin(files, args[1], int.Parse(args[2]), int.Parse(args[3]));
                }
                else if (command == "convert" && args.Length >= 4)
                {
                    core.runConvert(args[1], args[2], int.Parse(args[3]));
                }
                else if (command == "scale" && args.Length >= 5)
                {
                    core.ScaleVideo(args[1], int.Parse(args[2]), int.Parse(args[3]), args[4]);
                }
                else
                {
                    Console.WriteLine("Usage: info FILE... | join OUTPUT QUALITY COMMAND FILE FILE... | convert INPUT OUTPUT QUALITY | scale INPUT WIDTH HEIGHT OUTPUT");
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Only the message is printed, with no stack trace.
                Console.WriteLine(ex.Message);
                return 1;
            }
            // Blocks until an error or finish event arrives. Only the finish text "Successfull"
            // counts as success, so any error message gives 1.
            return (done.Task.Result == "Successfull") ? 0 : 1;
        }
    }
}
