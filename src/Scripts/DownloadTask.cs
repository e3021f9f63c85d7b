/*
 * Wraps one youtube-dl download and turns its progress lines into TaskOutputInfo fields. The
 * constructor builds the full argument list and keeps a copy. downloadStart runs the process in
 * the store path, and downloadPause sets the pause flag and kills it. downloadContinue starts a
 * new process from the saved copy. Cancelling kills the process and deletes matching .part files
 * once the process object is disposed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;


using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;



using Form = System.Windows.Forms;


namespace YT4KDownloader
{
    public class DownloadTask
    {
        public TaskOutputInfo taskInfo;
        public execYoutubedl downloadExec;
        private String _formatDigest;
        private String _storePath;


        private String _videoTitle;
        public bool isStarted;
        private OutLineProcessor _outLineProcessor;
        private OutLineProcessor _errorOutLineProcessor;
        private List<string> _continueArgs;

        private string _continueStorePath;
        public String _idName;




        private void OutLineProcessor(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrWhiteSpace(outLine.Data))
            {
                Console.WriteLine(outLine.Data);
                String barString = outLine.Data;
                // For "[download]  45.3% of 120.00MiB at  2.10MiB/s ETA 00:27" this gives Percent
                // "45.3%", PercentValue 0.453, Speed "2.10MiB/s" and RemainTime "00:27". A line
                // with no percentage becomes the hint text instead.
                String percentStr = getSpecifiedStringInStringLine(barString, @"\s{1,}[0-9]{1,3}.[0-9]{1,2}%\s{1,}");
                if (!String.IsNullOrEmpty(percentStr))
                {
                    taskInfo.HintStr = _formatDigest;
                    taskInfo.Percent = percentStr.Replace(" ", "");
                    taskInfo.PercentValue = Convert.ToDouble(taskInfo.Percent.Replace("%", "")) / 100.0;
                    taskInfo.Speed = getSpecifiedStringInStringLine(barString, @"\s{1,}[0-9]{1,}\.?[0-9]{1,}[K,G,M]iB/s\s{1,}").Replace(" ", "");
                    taskInfo.RemainTime = getSpecifiedStringInStringLine(barString, @"ETA\s[0-9,:]{4,}").Replace(" ", "").Replace("ETA", "");
                }
                else {
                    taskInfo.HintStr = barString;
                }
            }
        }

        private String getSpecifiedStringInStringLine(string line, string regexStr)
        {
            return Regex.Match(line, regexStr).Value;
        }

        public void downloadStart()
        {
            taskInfo.pauseButton.Content = "暂停";
            isStarted = true;
            // _storePath becomes the working directory, so the downloaded files land there.
            downloadExec.isStarted = true;
            downloadExec.exec(_outLineProcessor, _errorOutLineProcessor , _storePath);
        }


        public void downloadContinue()
        {
            taskInfo.pauseButton.Content = "暂停";
            // The flag is cleared on the old exec object, which still holds the killed process,
            // before a new one is built from the saved arguments.
            downloadExec.isPause = false;
            downloadExec = new execYoutubedl(_continueArgs);
            downloadExec.exec(OutLineProcessor, _errorOutLineProcessor , _continueStorePath);
        }


        public void downloadPause()
        {
            taskInfo.pauseButton.Content = "继续";
            // isPause is set before the kill so that isDone keeps returning false for the exited
            // process. A poller then neither treats the pause as completion nor disposes the
            // process.
            downloadExec.isPause = true;
            downloadExec.process.Kill();
        }

        public void downloadCancel()
        {
            try {
                //暂停的任务进程已退出：清掉暂停标志，isDone才会结束并释放进程，触发下面的清理
                downloadExec.isPause = false;
                downloadExec.kill();
                // Deletion waits for the Disposed event, raised when isDone disposes the process
                // after it exits.
                downloadExec.process.Disposed += delegate(object s, EventArgs o) {
                    
                    deleteCacheFile();
                };

            } catch(NullReferenceException)
            {

                // A NullReferenceException means there is no exec or no process yet, as for a task
                // that never started, so there is nothing to stop or clean.
                return;
            }
        }



        public void deleteCacheFile()
        {
            // For title "clip.mp4" the prefix is "clip", so "clip.f137.mp4.part" is deleted while
            // "clip.mp4" is kept.
            String videoName = System.IO.Path.GetFileNameWithoutExtension(_videoTitle);
            string[] files = Directory.GetFiles(_storePath);
            String shortStr;
            foreach(String f in files)
            {
                shortStr = System.IO.Path.GetFileName(f);
                if(shortStr.StartsWith(videoName) && shortStr.EndsWith("part"))
                {
                    File.Delete(f);
                }

            }
            
        }


        /// <summary>
        /// Returns the full path of the first file in the current working directory whose name ends
        /// in ffmpeg.exe, or null if there is none.
        /// </summary>
        public String getffmpegExec()
        {
            String fileName;
            foreach (String f in Directory.GetFiles(Directory.GetCurrentDirectory()))
            {
                fileName = System.IO.Path.GetFileName(f);
                if (fileName.EndsWith("ffmpeg.exe"))
                {
                   
                    return f;
                }
            }
            return null;
        }


        /// <summary>
        /// Appends to the caller's args in a fixed order: ffmpeg location, --no-playlist, merge
        /// format, subtitles, -f, and the URL last. "webm" merges to mkv and "mp4" to mp4.
        /// subtitleOp 1 adds English and 2 adds all subtitles, both as srt. An empty formatsStr
        /// leaves out -f.
        /// </summary>
        public DownloadTask(OutLineProcessor errorOutLineProcesser , List<string> args, string videoUrl, string formatsStr , string videoTitle , string formatDigest , String storePath , string idName, int subtitleOp = 0 , string formatSpecical = null )
        {
            _formatDigest = formatDigest;
            _storePath = storePath;
            _videoTitle = videoTitle;
            _idName = idName;
            taskInfo = new TaskOutputInfo();
            taskInfo.Percent = "0.0%";
            taskInfo.Speed = "----";
            taskInfo.PercentValue = 0.0;
            taskInfo.RemainTime = "00:00:00";
            taskInfo.videoTitle = videoTitle;
            taskInfo.HintStr = formatDigest;
            String exec = getffmpegExec();
            args.Add("--ffmpeg-location");
            args.Add(exec);
            args.Add("--no-playlist");

            if(!string.IsNullOrEmpty(formatSpecical))
            {
                if(formatSpecical == "webm")
                {
                    args.Add("--merge-output-format");
                    args.Add("mkv");
                } else if(formatSpecical == "mp4")
                {
                    args.Add("--merge-output-format");
                    args.Add("mp4");
                }
            }


            switch(subtitleOp)
            { 
                case 1:
                    args.Add("--write-sub");
                    args.Add("--sub-lang");
                    args.Add("en");
                    args.Add("--convert-subs");
                    args.Add("srt");
                    break;
                case 2:
                    args.Add("--all-subs");
                    args.Add("--convert-subs");
                    args.Add("srt");
                    break;

            }


            if (!string.IsNullOrEmpty(formatsStr))
            {
                args.Add("-f");
                args.Add(formatsStr);
            }
            args.Add(videoUrl);
            _continueStorePath = storePath;
            // The copy is made after the URL is appended, so a resumed run repeats the whole
            // command.
            _continueArgs = new List<string>();
            foreach(String a in args)
            {
                _continueArgs.Add(a);
            }
            Console.WriteLine( mergeArgs(args));
            downloadExec = new execYoutubedl(args);
            taskInfo.downloadTaskRef = this;
            this._outLineProcessor = new OutLineProcessor(OutLineProcessor);
            this._errorOutLineProcessor = errorOutLineProcesser;
        }


        /// <summary>
        /// Joins the arguments with trailing spaces and no quoting; used only for the console log.
        /// </summary>
        private String mergeArgs(List<string> args)
        {
            String formatStr = "";
            foreach (String a in args)
            {
                formatStr = formatStr + a;
                formatStr = formatStr + " ";
            }
            return formatStr;
        }

    }
}
