/*
 * Runs two youtube-dl queries for one URL in sequence and shows their output live: first the file
 * name, then the format list. Each run is polled by a 500 ms thread-pool timer. When the first run
 * is done, its callback moves to the UI thread and starts the format query; when the second is
 * done, its callback closes the window and passes the collected lines on. Stdout from both runs
 * builds up in one shared list, and the first stdout line sets the title. If the parent window
 * holds a fixed format string, the formats are parsed and checked against it so the download can
 * be queued without asking the user.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

using System.Threading;

using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;


using Form = System.Windows.Forms;


namespace YT4KDownloader
{
    /// <summary>
    /// Interaction logic for AnalyzeResouceWindow.xaml
    /// </summary>
    public partial class AnalyzeResouceWindow : Window
    {
        private Timer GetNameTimer;
        private Timer GetFormatsTimer;
        private execYoutubedl getNameExec;
        private execYoutubedl getFormatsExec;
        private List<string> _args;
        private List<string> formatLines;
        private string videoUrl;

        /// <summary>
        /// Set from the first non-empty stdout line, which is the --get-filename output; later
        /// lines leave it unchanged.
        /// </summary>
        private string videoTitle;
	private string formatDigest;

	private object _parent;

        public AnalyzeResouceWindow(List<string> args , string url , object parent = null)
        {
            InitializeComponent();
            _parent = parent;
            formatLines = new List<string>();
            _args = new List<string>();
            // The copy is taken before the name-query flags are appended to args below, so the
            // later format query starts from the caller's original arguments only.
            foreach(String a in args)
            {
                _args.Add(a);
            }
            videoUrl = url;

            TextBlockOutLine.Inlines.Add("获取资源名称...");
            TextBlockOutLine.Inlines.Add(new LineBreak());
            args.Add("--get-filename");
            args.Add("--no-playlist");
            args.Add(url);
            getNameExec = new execYoutubedl(args);
            getNameExec.exec(OutLineProcessor , ErrorOutLineProcessor);
            GetNameTimer = new System.Threading.Timer(new TimerCallback(checkGetNameExecIsDone), getNameExec, 0, 500);
        }

        private void checkGetNameExecIsDone(object o)
        {
            // isDone reports true only on the third poll in a row that finds the process exited.
            // This callback runs on a timer thread, so the UI work and the next run are moved onto
            // the dispatcher thread.
            if((o as execYoutubedl).isDone())
            {
                this.Dispatcher.Invoke(new Action(() => {
                    GetNameTimer.Dispose();
                    TextBlockOutLine.Inlines.Add("获取视频格式...");
                    TextBlockOutLine.Inlines.Add(new LineBreak());
                    _args.Add("--no-playlist");
                    _args.Add("-F");
                    _args.Add(videoUrl);
                    getFormatsExec = new execYoutubedl(_args);
                    getFormatsExec.exec(OutLineProcessor, ErrorOutLineProcessor);
                    GetFormatsTimer = new System.Threading.Timer(new TimerCallback(checkGetFormatsExecIsDone), getFormatsExec, 0, 500);
                }));
            }
        }

        private void checkGetFormatsExecIsDone(object o)
        {
            if((o as execYoutubedl).isDone())
            {
                this.Dispatcher.Invoke(new Action(()=> {
                    GetFormatsTimer.Dispose();
                    this.Close();
                    List<string> temp = new List<string>();
                    foreach (String s in formatLines)
                    {
                        temp.Add(s);
                    }

                    // Assumes _parent is a MainWindow. Without a fixed format string the user
                    // picks formats in SelectFormats, which gets its own copy of the lines.
                    if ( (_parent as MainWindow).isFixFcodes == false || (_parent as MainWindow).fixFcodes == null )
                    {
                        SelectFormats previewW = new SelectFormats(videoUrl, temp, videoTitle ,formatDigest, _parent);
                        previewW.Show();
                    } else {
                        // 如果没有用户选择过，则匹配fixFcodes准备下载
                        // 首先解析GetFormats这个格式队列
                        List<FormatModel> formats = new List<FormatModel>();
                        GetFormats(formatLines, formats);
                        // 然后看formats有没有和fixFcodes匹配的索引，存在则开始下载，不存在则报提示用户手动选择
                        String thisFcodeStr = (_parent as MainWindow).fixFcodes;
                            // 确定每一个输入的索引编号是否存在
                        String[] list = thisFcodeStr.Split('+');
                        // A fixed string such as "137+140" names several formats. Each part must
                        // equal a parsed formatCode, and the loop stops at the first part with no
                        // match, leaving isExists false.
                        bool isExists = true;
                        foreach(String s in list)
                        {
                            isExists = false;
                            foreach(FormatModel m in formats)
                            {
                                if (m.formatCode == s)
                                {
                                    isExists = true;
                                }
                            }
                            if (!isExists)
                            {
                                break;
                            }
                        }
                        if(!isExists)
                        {
                            System.Windows.MessageBox.Show(this, "这个资源没有和固定格式相匹配，请选择格式", "提示");
                            SelectFormats specifiedW = new SelectFormats(videoUrl, temp, videoTitle, formatDigest, _parent);
                            specifiedW.Show();
                        } else {
                            // 存在则准备下载任务，要一个视频关联字幕的选项
                            int subtitleOp = (_parent as MainWindow).subtitleOp;
                            (_parent as MainWindow).explictAddOneDownloadTask(videoUrl, thisFcodeStr, videoTitle , formatDigest , subtitleOp);
                        }


                    }





                }));

            }
        }

        /// <summary>
        /// Parses the -F table lines into FormatModel entries, keeping only lines that start with a
        /// two- or three-digit code followed by three or more spaces. For "137          mp4
        /// 1920x1080  1080p 2.5MiB" the code is "137", the extension "mp4", the resolution
        /// "1920x1080", the size "2.5MiB" and the note "1080p 2.5MiB". A field whose pattern does
        /// not match stays empty.
        /// </summary>
        private void GetFormats(List<string> formatLines, List<FormatModel> formats)
        {

            foreach (string item in formatLines)
            {
                string code = getSpecifiedStringInStringLine(item, "^[0-9]{2,3}\\s{3,}");
                if (!string.IsNullOrEmpty(code))
                {
                    FormatModel f = new FormatModel();
                    f.formatCode = code.Replace(" ", "");
                    string extStr = getSpecifiedStringInStringLine(item, "\\s{3,}[a-z,0-9]{3,}\\s{3,}");
                    f.formatExt = extStr.Replace(" ", "");
                    f.formatResolution = getSpecifiedStringInStringLine(item, "[0-9]{3,}x[0-9]{3,}");
                    f.size = getSpecifiedStringInStringLine(item, "[0-9]{1,}\\.?[0-9]{1,}[G,M]iB");
                    f.isBest = Regex.IsMatch(item, @"(best)");
                    if (!string.IsNullOrEmpty(f.formatResolution))
                    {
                        // The resolution holds only digits and x, so it works as a literal split
                        // pattern. Without a resolution the note comes from after the extension
                        // match, and with neither it stays unset.
                        string[] split_string = Regex.Split(item, f.formatResolution + "  ");
                        f.formatNote = split_string[1];
                    } else if(!string.IsNullOrEmpty(f.formatExt)){
                        string[] split_string = Regex.Split(item, extStr);
                        f.formatNote = split_string[1];
                    }
                    formats.Add(f);
                }
            }
        }


        /// <summary>
        /// Stderr handler, called on a reader thread. Lines starting with WARNING, ignoring spaces,
        /// are only logged. Any other non-blank line opens a message box, and Dispatcher.Invoke
        /// blocks this reader thread until the box is dismissed.
        /// </summary>
        private void ErrorOutLineProcessor(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrWhiteSpace(outLine.Data))
            {
                Console.WriteLine(outLine.Data);
                String barString = outLine.Data;
                if(barString.Replace(" " , "").StartsWith("WARNING"))
                {
                    return;
                }
                this.Dispatcher.Invoke(new Action(()=> {
                    System.Windows.MessageBox.Show(barString, "Youtube-dl.exe提示错误");
                }));
            }
        }


        /// <summary>
        /// Stdout handler for both runs, called on a reader thread. The list and the title are
        /// updated there; only the text block and the scrolling run on the UI thread.
        /// </summary>
        private void OutLineProcessor(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                Console.WriteLine(outLine.Data);
                if(String.IsNullOrEmpty(videoTitle))
                {
                    videoTitle = outLine.Data;
                }
                formatLines.Add(outLine.Data);

                this.Dispatcher.Invoke(new Action(()=> {
                    TextBlockOutLine.Inlines.Add(outLine.Data);
                    TextBlockOutLine.Inlines.Add(new LineBreak());
                    TextScroll.ScrollToBottom();
                }));
            }
        }


        /// <summary>
        /// Kills whichever run is still going and stops its timer. Calling isDone here also
        /// advances its exit counter. getFormatsExec stays null until the name query has finished.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (!getNameExec.isDone())
            {
                GetNameTimer.Dispose();
                getNameExec.kill();
            }
            if (getFormatsExec != null)
            {
                if (!getFormatsExec.isDone())
                {
                    GetFormatsTimer.Dispose();
                    getFormatsExec.kill();
                }
            }
            this.Close();
        }


        /// <summary>
        /// Returns the first match, or an empty string when there is none, which callers test with
        /// IsNullOrEmpty.
        /// </summary>
        private String getSpecifiedStringInStringLine(string line, string regexStr)
        {
            return Regex.Match(line, regexStr).Value;
        }



    }
}
