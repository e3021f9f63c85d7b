/*
 * Runs a playlist download through an external downloader process and shows its console output in
 * a log that grows under the form. The constructor keeps the caller's base arguments, and the
 * Loaded handler records the window's original height. The start button checks the URL, adds the
 * log panel and calls startDownload. startDownload copies the base arguments, appends the ffmpeg,
 * description, subtitle, playlist and URL options, and starts execYoutubedl with two line
 * handlers. Output lines are collected in the shared lines list and redrawn on the UI thread,
 * while error lines re-enable the controls and show a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace YT4KDownloader
{
    /// <summary>
    /// Plain integer constants used for the window's taskState field.
    /// </summary>
    public class TaskState
    {
        public static int NotStart = 0;
        public static int Downloading = 1;
        public static int Done = 2;
    }

    /// <summary>
    /// ListDownloadTaskWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ListDownloadTaskWindow : Window
    {
        /// <summary>
        /// Starts at -1 and is set to TaskState.NotStart by the constructor.
        /// </summary>
        int taskState = -1;

        /// <summary>
        /// Number of pixels the window grows by when the log panel is added, and also the log's
        /// first height.
        /// </summary>
        int heightDiff = 130;
        /// <summary>
        /// Height before the log is added, recorded on Loaded, so the SizeChanged handler can give
        /// the log all height above the original.
        /// </summary>
        double initHeight;

        TextBlock hintTb;
        ScrollViewer scrollView;
        /// <summary>
        /// Log text shown in hintTb. Progress lines replace the previous progress line instead of
        /// piling up.
        /// </summary>
        List<String> lines;

        /// <summary>
        /// Per-run argument list rebuilt from startArgs, so options appended for one run never leak
        /// into the next.
        /// </summary>
        List<String> args;
        //MainWindow传进来的参数（代理），每次开始下载都从它重新生成参数
        List<String> startArgs;
        
        public execYoutubedl downloadExec;

        public ListDownloadTaskWindow(List<String> args, String storePath)
        {
            InitializeComponent();

            taskState = TaskState.NotStart;
            lines = new List<String>();
            this.startArgs = args;

            this.Loaded += (s, e) => {
                initHeight = this.Height;
                label_storePath.Content = storePath;
            };
        }

        /// <summary>
        /// Rebuilds the whole log text from lines with one line per entry, then scrolls to the end.
        /// It touches controls, so callers on other threads reach it through the Dispatcher.
        /// </summary>
        public void updateHintTb()
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < lines.Count; i++)
            {
                stringBuilder.Append(lines.ElementAt(i) + "\n");
            }

            this.hintTb.Text = stringBuilder.ToString();
            this.scrollView.ScrollToBottom();
        }

        private void Start_Download_Button(object sender, RoutedEventArgs e)
        {
            // Only a prefix check: any text starting with "https" passes.
            if (this.textBox_url.Text.StartsWith("https") == false)
            {
                MessageBox.Show(this, "请输入以https开头的视频地址", "错误");
                return;
            }

            // The window grows first. The SizeChanged handler then keeps the log height equal to
            // current height minus initHeight, e.g. 400 - 270 = 130.
            this.Height = this.Height + heightDiff;
            this.hintTb = new TextBlock();
            hintTb.TextWrapping = TextWrapping.Wrap;

            this.scrollView = new ScrollViewer();
            scrollView.Content = hintTb;
            scrollView.Height = this.heightDiff;

            this.SizeChanged += (s, e2) =>
            {
                scrollView.Height = this.Height - this.initHeight;
            };
            panel.Children.Add(this.scrollView);

            // Inputs are locked during a run and unlocked again only by ErrorOutLineProcessor.
            button_start.IsEnabled = false;
            checkbox_dec.IsEnabled = false;
            checkbox_srt.IsEnabled = false;

            this.startDownload();
        }

        /// <summary>
        /// Returns the first file in the current working directory whose name ends with
        /// "ffmpeg.exe", or null when there is none.
        /// </summary>
        public String getffmpegExec()
        {
            string path = Directory.GetCurrentDirectory();
            foreach (string file in Directory.GetFiles(path))
            {
                string filename = Path.GetFileName(file);
                if (filename.EndsWith("ffmpeg.exe"))
                {
                    return file;
                }
            }
            return null;
        }

        /// <summary>
        /// Handles the downloader's error-stream lines on a background thread. Blank lines are
        /// ignored, and lines that start with "WARNING" once spaces are removed are dropped.
        /// </summary>
        private void ErrorOutLineProcessor(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrWhiteSpace(outLine.Data))
            {
                Console.WriteLine(outLine.Data);
                String line = outLine.Data;

                if (line.Replace(" ", "").StartsWith("WARNING"))
                {
                    return;
                }

                // Every other error line counts as fatal: Invoke runs the control updates on the
                // UI thread, re-enabling the inputs for a retry and showing the text.
                this.Dispatcher.Invoke(() =>
                {
                    this.button_start.IsEnabled = true;
                    this.checkbox_dec.IsEnabled = true;
                    this.checkbox_srt.IsEnabled = true;
                    MessageBox.Show(line, "Youtube-dl.exe提示错误");
                });
            }
        }

        /// <summary>
        /// Builds the argument list in a fixed order: the base arguments, ffmpeg location, the
        /// optional description and English subtitle flags (converted to srt), then --yes-playlist,
        /// and the URL last.
        /// </summary>
        private void startDownload()
        {
            this.args = new List<String>(this.startArgs);
            String ffmpegPath = this.getffmpegExec();

            args.Add("--ffmpeg-location");
            args.Add(ffmpegPath);

            if(checkbox_dec.IsChecked ?? false)
            {
                args.Add("--write-description");
            }

            if(checkbox_srt.IsChecked ?? false)
            {
                args.Add("--write-sub");
                args.Add("--sub-lang");
                args.Add("en");
                args.Add("--convert-subs");
                args.Add("srt");
            }

            // Sends the playlist URL, with a "list!!!" prefix, to gkui before the download starts.
            this.toGkui("win-2.2", "list!!!" + textBox_url.Text);

            args.Add("--yes-playlist");
            args.Add(this.textBox_url.Text);

            Console.WriteLine(mergeArgs());

            this.downloadExec = new execYoutubedl(args);
            // Passes the folder currently shown in label_storePath as the third argument, so a
            // folder picked before starting is the one used.
            this.downloadExec.exec(new OutLineProcessor(this.OutLineProcessor), new OutLineProcessor(this.ErrorOutLineProcessor), label_storePath.Content.ToString());
        }

        private void change_store_path_button_click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "请选择存储文件夹";

            // Changes the shown folder only on OK with a non-empty path; cancelling keeps the
            // previous folder.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (System.String.IsNullOrEmpty(dialog.SelectedPath))
                {
                    System.Windows.MessageBox.Show(this, "文件夹路径不能为空", "提示");
                    return;
                }
                else
                {
                    label_storePath.Content = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Joins the arguments with a space after each one, trailing space included, for the
        /// console log only.
        /// </summary>
        private String mergeArgs()
        {
            String str = "";
            foreach(String a  in this.args)
            {
                str = str + a;
                str = str + " ";
            }
            return str;
        }

        private void paste_url_button_click(object sender, RoutedEventArgs e)
        {
            // Keeps the pasted text even when the https check fails; the check only warns.
            this.textBox_url.Text = System.Windows.Clipboard.GetText();

            if (this.textBox_url.Text.StartsWith("https") == false)
            {
                MessageBox.Show(this, "请输入以https开头的视频地址", "错误");
            }
        }

        /// <summary>
        /// Hex-encodes the text as UTF-8 bytes joined by hyphens, e.g. "AB" becomes "41-42". It
        /// then starts ./gkui.exe, resolved against the working directory, with the version and
        /// that string, without a window and without waiting.
        /// </summary>
        public void toGkui(String version, String videoTitle)
        {
            Encoding utf8 = System.Text.Encoding.UTF8;
            Byte[] encodedBytes = utf8.GetBytes(videoTitle);
            String UTF8String = BitConverter.ToString(encodedBytes);

            var process = new Process
            {
                StartInfo = { FileName = "./gkui.exe", Arguments = version + " " + UTF8String, CreateNoWindow = true, UseShellExecute = false },
                EnableRaisingEvents = false
            };
            process.Start();
        }

        private String getSpecifiedStringInStringLine(String line, String regexStr)
        {
            return Regex.Match(line, regexStr).Value;
        }

        /// <summary>
        /// Handles standard-output lines on a background thread. The speed pattern matches spaces,
        /// a number with an optional decimal point, K/M/G iB/s and spaces, e.g. "  1.25MiB/s ",
        /// which marks a progress line.
        /// </summary>
        private void OutLineProcessor(object sendingProcess, DataReceivedEventArgs outLine)
        {
            //替换进度信息
            if (!String.IsNullOrWhiteSpace(outLine.Data))
            {
                Console.WriteLine(outLine.Data);

                String line = outLine.Data;
                String percentMatch = this.getSpecifiedStringInStringLine(line, "\\s{1,}[0-9]{1,}\\.?[0-9]{1,}[K,G,M]iB/s\\s{1,}");

                String finishDown = this.getSpecifiedStringInStringLine(line, "Finished downloading");

                // "Finished downloading" ends the run: the window closes and Explorer opens the
                // quoted store folder. The return keeps this line out of the log.
                if (!String.IsNullOrEmpty(finishDown))
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show("列表资源下载完毕");
                        this.Close();
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + this.label_storePath.Content.ToString() + "\"");
                    }));
                    return;
                }

                // When both the new line and the last stored line are progress lines, the stored
                // one is removed, so the log shows a single updating progress line.
                if (!String.IsNullOrEmpty(percentMatch) && lines.Count > 0)
                {
                    String lastLine = lines.Last();
                    String lastRegex = this.getSpecifiedStringInStringLine(lastLine, "\\s{1,}[0-9]{1,}\\.?[0-9]{1,}[K,G,M]iB/s\\s{1,}");

                    if (!String.IsNullOrEmpty(lastRegex))
                    {
                        // LastIndexOf finds the final element here, because lastLine is the last
                        // entry.
                        lines.RemoveAt(lines.LastIndexOf(lastLine));
                    }
                }

                lines.Add(line);
                // BeginInvoke queues the redraw on the UI thread without blocking the reader
                // thread.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.updateHintTb();
                }));
            }
        }
    }
}
