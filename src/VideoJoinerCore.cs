/*
 * Drives an external ffmpeg executable to probe, rescale, re-encode and concatenate media files,
 * and reports progress and results through events. GetVideoInfo runs ffmpeg synchronously and
 * parses its stderr banner into a VideoInfo. PrepareJoin fills listVideoInfo and TotalDuration,
 * which RunJoin then uses to build one concat filter command. RunJoin, ScaleVideo and runConvert
 * start ffmpeg in the background through runFFMPEG. Each stderr line then goes to
 * process_ErrorDataReceived, which turns "time=" readings into percentages against TotalDuration
 * or durationScale (chosen by CurrentTask) and raises OnProgress, OnFinish or OnError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Video_Joiner
{
    class VideoJoinerCore
    {
        /// <summary>
        /// Path of the ffmpeg executable; every process this class starts uses it.
        /// </summary>
        private string FFMPEGPath;
        /// <summary>
        /// Most recent background process started by runFFMPEG; Abort acts only on this one, not on
        /// the short-lived probe processes.
        /// </summary>
        private Process process;
        private bool isError;
        /// <summary>
        /// Accumulates every stderr line of background runs; PrepareJoin clears it.
        /// </summary>
        public string Log { get; set; }
        /// <summary>
        /// Inputs of the next join, in concatenation order; RunJoin reads this list, so it must be
        /// filled by PrepareJoin or edited and followed by RePrepareJoin first.
        /// </summary>
        public List<VideoInfo> listVideoInfo;
        /// <summary>
        /// Sum of the whole-second durations in listVideoInfo; the denominator for join progress.
        /// </summary>
        public int TotalDuration = 0;
        /// <summary>
        /// Whole-second duration of the file being scaled; the denominator for scale progress.
        /// </summary>
        private int durationScale = 0;
        private bool scalable;
        /// <summary>
        /// Selects the progress denominator: "JOIN" uses TotalDuration, "SCALE" uses durationScale,
        /// and any other value leaves the percentage at 0.
        /// </summary>
        public string CurrentTask = "";

        #region Event
        public delegate void OnErrorEventHandler(string ErrMsg);
        public delegate void OnFinishEventHandler(string Msg);
        public delegate void OnProgressEventHandler(double percent);
        public delegate void OnInfoEventHandler(string Msg);

        /// <summary>
        /// Backing delegate fields of the four events; the handler raises them directly after a
        /// null check.
        /// </summary>
        private OnProgressEventHandler onProgress;
        private OnErrorEventHandler onError;
        private OnFinishEventHandler onFinish;
        private OnInfoEventHandler onInfo;

        public event OnProgressEventHandler OnProgress
        {
            // Lock-free subscribe: combine the handler into a snapshot, then publish it only if
            // the field still holds that snapshot, retrying when another thread changed it in
            // between so no subscription is lost. The other accessors follow the same pattern.
            add
            {
                OnProgressEventHandler handler2;
                OnProgressEventHandler handler = this.onProgress;
                do
                {
                    handler2 = handler;
                    OnProgressEventHandler handler3 = (OnProgressEventHandler)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange<OnProgressEventHandler>(ref this.onProgress, handler3, handler2);
                }
                while (handler != handler2);
            }
            // Lock-free unsubscribe using the same compare-and-swap retry loop with
            // Delegate.Remove.
            remove
            {
                OnProgressEventHandler handler2;
                OnProgressEventHandler handler = this.onProgress;
                do
                {
                    handler2 = handler;
                    OnProgressEventHandler handler3 = (OnProgressEventHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange<OnProgressEventHandler>(ref this.onProgress, handler3, handler2);
                }
                while (handler != handler2);
            }
        }

        public event OnErrorEventHandler OnError
        {
            add
            {
                OnErrorEventHandler handler2;
                OnErrorEventHandler handler = this.onError;
                do
                {
                    handler2 = handler;
                    OnErrorEventHandler handler3 = (OnErrorEventHandler)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange<OnErrorEventHandler>(ref this.onError, handler3, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                OnErrorEventHandler handler2;
                OnErrorEventHandler handler = this.onError;
                do
                {
                    handler2 = handler;
                    OnErrorEventHandler handler3 = (OnErrorEventHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange<OnErrorEventHandler>(ref this.onError, handler3, handler2);
                }
                while (handler != handler2);
            }
        }

        public event OnFinishEventHandler OnFinish
        {
            add
            {
                OnFinishEventHandler handler2;
                OnFinishEventHandler handler = this.onFinish;
                do
                {
                    handler2 = handler;
                    OnFinishEventHandler handler3 = (OnFinishEventHandler)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange<OnFinishEventHandler>(ref this.onFinish, handler3, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                OnFinishEventHandler handler2;
                OnFinishEventHandler handler = this.onFinish;
                do
                {
                    handler2 = handler;
                    OnFinishEventHandler handler3 = (OnFinishEventHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange<OnFinishEventHandler>(ref this.onFinish, handler3, handler2);
                }
                while (handler != handler2);
            }
        }

        public event OnInfoEventHandler OnInfo
        {
            add
            {
                OnInfoEventHandler handler2;
                OnInfoEventHandler handler = this.onInfo;
                do
                {
                    handler2 = handler;
                    OnInfoEventHandler handler3 = (OnInfoEventHandler)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange<OnInfoEventHandler>(ref this.onInfo, handler3, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                OnInfoEventHandler handler2;
                OnInfoEventHandler handler = this.onInfo;
                do
                {
                    handler2 = handler;
                    OnInfoEventHandler handler3 = (OnInfoEventHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange<OnInfoEventHandler>(ref this.onInfo, handler3, handler2);
                }
                while (handler != handler2);
            }
        }
        #endregion

        /// <summary>
        /// Only stores the path; nothing runs until a probe, join, scale or convert call.
        /// </summary>
        public VideoJoinerCore(string ffmpegPath)
        {
            this.FFMPEGPath = ffmpegPath;
            this.process = null;
            this.listVideoInfo = new List<VideoInfo>();
        }

        /// <summary>
        /// Re-encodes one file with ffmpeg's -q quality and overwrites the output (-y). CurrentTask
        /// is not set here, so progress percentages follow whatever value it already holds.
        /// </summary>
        public void runConvert(string inputFile, string outPutFile, int quality)
        {
            isError = false;
            string param = " -i \"" + inputFile + "\" -q " + quality + " -y " + "\"" + outPutFile + "\"";
            runFFMPEG(FFMPEGPath, param);
        }

        /// <summary>
        /// Probes each file in turn, blocking on one ffmpeg run per file, then totals the
        /// durations.
        /// </summary>
        public void PrepareJoin(List<string> listInputFile)
        {
            this.Log = "";
            this.listVideoInfo = new List<VideoInfo>();
            foreach (string file in listInputFile) this.listVideoInfo.Add(this.GetVideoInfo(file));
            this.RePrepareJoin();
        }

        /// <summary>
        /// Recomputes TotalDuration from listVideoInfo; call it after editing that public list
        /// directly.
        /// </summary>
        public void RePrepareJoin()
        {
            this.TotalDuration = 0;
            foreach (VideoInfo item in listVideoInfo)
            {
                TotalDuration += item.Duration;
            }
        }

        /// <summary>
        /// Probes first, synchronously, so durationScale is known before the background scale run
        /// reports progress.
        /// </summary>
        public void ScaleVideo(string inputFile, int width, int height, string outputFile)
        {
            VideoInfo vinfo = this.GetVideoInfo(inputFile);
            this.durationScale = vinfo.Duration;
            if (this.onInfo != null) this.onInfo("Scale: " + inputFile);
            this.CurrentTask = "SCALE";
            // Builds, for example, -i "in.mp4" -vf scale=640:360 -q 0 -y "out.mp4".
            string param = " -i \"" + inputFile + "\" -vf scale=" + width + ":" + height + " -q 0 -y \"" + outputFile + "\"";
            this.runFFMPEG(this.FFMPEGPath, param);
        }


        /// <summary>
        /// Starts one ffmpeg run that decodes every file in listVideoInfo and concatenates its
        /// video and audio into a single output.
        /// </summary>
        public void RunJoin(List<string> listInputFile, string outPutFile, int quality, int command = 0)
        {
            this.CurrentTask = "JOIN";
            this.isError = false;
            string strRunCmd = "";

            #region "Merge"
            // Input index i in the filter graph is the position of the file in listVideoInfo.
            foreach (VideoInfo item in this.listVideoInfo)
            {
                strRunCmd += " -i \"" + item.FullPath + "\"";
            }

            strRunCmd += " -filter_complex \"";

            // Mode 0 picks streams by absolute index, assuming stream 0 is video and stream 1 is
            // audio; mode 1 picks the first video and first audio stream by type; any other value
            // adds no stream labels.
            if (command == 0)
            {
                for (int i = 0; i < this.listVideoInfo.Count; i++)
                {
                    strRunCmd += "[" + i + ":0]" + " [" + i + ":1]" + " ";
                }
            }
            else if (command == 1)
            {
                for (int i = 0; i < this.listVideoInfo.Count; i++)
                {
                    strRunCmd += "[" + i + ":v]" + " [" + i + ":a:0]" + " ";
                }
            }
           
            // With three inputs and mode 0 the graph reads "[0:0] [0:1] [1:0] [1:1] [2:0] [2:1]
            // concat=n=3:v=1:a=1:unsafe=1 [v] [a]", and the two labelled outputs are mapped into
            // the file.
            strRunCmd += "concat=n=" + this.listVideoInfo.Count + ":v=1:a=1:unsafe=1 [v] [a]\" -map [v] -map [a] -q " + quality + " -y " +  "\"" + outPutFile + "\"";
            #endregion
            Console.WriteLine("Join: " + strRunCmd);
            this.runFFMPEG(this.FFMPEGPath, strRunCmd);
        }

        /// <summary>
        /// Returns as soon as ffmpeg starts; results arrive only through the stderr callback and
        /// the events, and stdout is not redirected.
        /// </summary>
        private void runFFMPEG(string ffmpegPath, string param)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            startInfo.FileName = ffmpegPath;
            startInfo.Arguments = param;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            this.process = new Process();
            this.process.StartInfo = startInfo;
            this.process.ErrorDataReceived += process_ErrorDataReceived;
            this.process.Start();
            // Asynchronous reading must begin after Start; each stderr line then raises
            // ErrorDataReceived on a background thread, so event handlers run off the caller's
            // thread.
            this.process.BeginErrorReadLine();
        }

        /// <summary>
        /// Classifies each ffmpeg stderr line; the first matching branch wins, so a line containing
        /// "Duration" is never read as progress.
        /// </summary>
        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // This runs before the null check, so the end-of-stream call, whose Data is null,
            // appends an empty line.
            Log += e.Data + "\r\n";
            Console.WriteLine("Err: " + e.Data);

            if (e.Data == null) return;
            if (e.Data.Contains("Duration"))
            {
            }
            else if (e.Data.Contains("time="))
            {
                //frame=  310 fps=278 q=-1.0 Lsize=    9937kB time=00:00:10.30 bitrate=7907.3kbits/s    

                string regexTime = "time=(?<time>[^b]+)";
                // The group captures up to the next 'b': "time=00:00:10.30 bitrate=…" yields
                // "00:00:10.30 ".
                Match matchTime = Regex.Match(e.Data, regexTime);
                if (matchTime.Success)
                {
                    TimeSpan timeDur = new TimeSpan();

                    // A failed parse leaves zero, which the check below skips.
                    TimeSpan.TryParse(matchTime.Groups["time"].Value.Trim(), out timeDur);
                    double currentTime = timeDur.TotalSeconds;
                    if (currentTime > 0)
                    {
                        double percent = 0;
                        // Example: 10.3 s into a join with TotalDuration 40 gives 10.3/40×100 =
                        // 25.75, rounded to 26.
                        if (CurrentTask == "JOIN")
                        {
                            percent = Math.Round(((currentTime / this.TotalDuration) * 100), 0);
                        }
                        else if (CurrentTask == "SCALE")
                        {
                            percent = Math.Round(((currentTime / this.durationScale) * 100), 0);
                        }

                        // Caps at 100. A zero denominator gives infinity in double arithmetic,
                        // which this also turns into 100.
                        percent = (percent < 100) ? percent : 100;
                        if (this.onProgress != null) this.onProgress(percent);
                    }
                }
            }
            else if (e.Data.Contains("overhead"))
            {
                // Success is inferred from the final summary line containing "overhead".
                if (this.onFinish != null) this.onFinish("Successfull");
            }
            else if (e.Data.Contains("Cannot"))
            {
                if (this.onFinish != null) this.onFinish("Fail");
            }
            else if (e.Data.Contains("Unsupported")
                || e.Data.Contains("Error")
                || e.Data.Contains("do not match the")
                || e.Data.Contains("Failed to configure")
                || e.Data.Contains("matches no streams")
                || e.Data.Contains("No such file or directory")
                || e.Data.Contains("Invalid argument")
                || e.Data.Contains("Invalid data found")
                )
            {
                // Only the first listed phrase that appears matters; the whole line is passed to
                // subscribers.
                if (this.onError != null)
                {
                    this.onError(e.Data);
                    isError = !isError;
                }
            }
        }

        /// <summary>
        /// Kills the latest background run if it is still alive; no event is raised for the kill
        /// itself.
        /// </summary>
        public void Abort()
        {
            if (this.process != null && !this.process.HasExited) this.process.Kill();
        }

        /// <summary>
        /// Blocks until ffmpeg exits. A field stays 0 when its pattern is not found.
        /// </summary>
        public VideoInfo GetVideoInfo(string FilePath)
        {
            VideoInfo videoinfo = new VideoInfo();
            string param = " -i \"" + FilePath + "\"";

            #region "Get Duration"
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            startInfo.FileName = FFMPEGPath;
            startInfo.Arguments = param;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            Process process = new Process();
            process.StartInfo = startInfo;
            process.Start();

            // ReadToEnd returns only after ffmpeg closes stderr, which makes the probe
            // synchronous.
            string outputInfo = process.StandardError.ReadToEnd();
            // Removing " 0x" keeps hex tags on the Video line from being read as a width-x-height
            // pair.
            outputInfo = outputInfo.Replace(" 0x","");

            // Takes the first digits-x-digits pair after "Video: " on the same line, e.g.
            // 1920x1080.
            string regexW = "Video: [^\\n]*?(?<width>[\\d]+)x(?<height>[\\d]+)";
            Match matchW = Regex.Match(outputInfo, regexW);
            if (matchW.Success)
            {
                videoinfo.Width = int.Parse(matchW.Groups["width"].Value);
                videoinfo.Height = int.Parse(matchW.Groups["height"].Value);
            }

            // Captures the text between "Duration: " and ", start:", e.g. 00:01:05.50.
            string regexTime = "Duration: (?<duration>.+?), start:";
            Match matchTime = Regex.Match(outputInfo, regexTime);
            if (matchTime.Success)
            {
                TimeSpan timeDur = new TimeSpan();
                TimeSpan.TryParse(matchTime.Groups["duration"].Value.Trim(), out timeDur);

                // The cast truncates: 00:01:05.50 is 65.5 s, which gives 65; an unparsable value
                // such as N/A gives 0.
                videoinfo.Duration = (int)timeDur.TotalSeconds;
            }
            #endregion

            // FileInfo.Length throws if the file does not exist.
            FileInfo fInfo = new FileInfo(FilePath);
            videoinfo.FileName = fInfo.Name;
            videoinfo.FullPath = fInfo.FullName;
            // ".mp4" becomes "MP4"; a file with no extension gives an empty string.
            videoinfo.Type = fInfo.Extension.ToUpper().Replace(".","");

            videoinfo.Size = fInfo.Length;

            return videoinfo;
        }
    }
}
