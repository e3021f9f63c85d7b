/*
 * Main window of a downloader that queues video download tasks, caps how many run at once, and
 * keeps the queue across restarts. A new task comes either from an analysis window opened on a URL
 * or from the saved unfinished-task list. addOneDownloadTask records the task, saves the list,
 * builds a DownloadTask and adds a progress card bound to that task's info. A timer checks every
 * 500 ms on the UI thread to retire finished tasks and start waiting ones. taskProcessingCount and
 * taskProcessingLimit are the shared slot counter that the card buttons, the timer check and task
 * creation all adjust.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace YT4KDownloader
{
    /// <summary>
    /// Has the same parameters as DataReceivedEventHandler, so ErrorOutLineProcessor can be wrapped
    /// in it and handed to DownloadTask as its output callback.
    /// </summary>
    public delegate void OutLineProcessor(Object sendingProcess, DataReceivedEventArgs outLine);
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //下载任务List
        private List<DownloadTask> downloadTaskList;
        //监视定时器
        private Timer timer;
        /// <summary>
        /// Persisted copy of the queue (one OneTask per card, matched by idName) that UnfinishTasks
        /// saves after every add, cancel or completion, so the queue can be rebuilt at startup.
        /// </summary>
        private List<OneTask> tasks;


        /// <summary>
        /// Set by the format-fix button and cleared by the normal add button, both before
        /// AddDownloadTask opens the analysis window; fixFcodes is cleared along with it.
        /// </summary>
        public bool isFixFcodes= false;
        public String fixFcodes = null;
        /// <summary>
        /// Passed through to OneTask and DownloadTask as the subtitle option.
        /// </summary>
        public int subtitleOp = 0; //0 不下载 1 下载

        //任务进行数量有限制（流媒体软件总是处理不过来）
        private int taskProcessingCount = 0;
        /// <summary>
        /// Kept within 1..6 by the text box handler; a task may start, resume or be promoted only
        /// while taskProcessingCount is below this value.
        /// </summary>
        private int taskProcessingLimit = 1;

        /// <summary>
        /// 保存路径是否有效
        /// </summary>
        private bool storePathValid = true;

        /// <summary>
        /// 构造器
        /// </summary>
        public MainWindow()
        {
            // InitializeComponent must run first, because the handler below and readConfig use
            // controls defined in the XAML.
            InitializeComponent();
            // 并行下载任务数量输入合法性验证
            ParallelTaskCountTextBox.KeyUp += (s, e) =>
            {
                // Up and Down arrows step the value by one and clamp it to 1..6, e.g. 6 plus Up
                // stays 6 and 1 plus Down stays 1. The try block below then parses the result
                // again.
                if (e.Key == Key.Up || e.Key == Key.Down)
                {

                    short num = Convert.ToInt16(ParallelTaskCountTextBox.Text);
                    if (e.Key == Key.Up)
                    {
                        num++;
                        if (num > 6) num = 6;
                        ParallelTaskCountTextBox.Text = num.ToString();
                    }
                    else
                    {
                        num--;
                        if (num < 1) num = 1;
                        ParallelTaskCountTextBox.Text = num.ToString();
                    }
                    taskProcessingLimit = num;
                }
                // Runs after every key release, so any edit is validated. A non-number such as "a"
                // or an empty box gives FormatException; a value beyond the short range gives
                // OverflowException; a number outside 1..6 is rejected. Each of these resets the
                // box and the limit to 1.
                try
                {
                    short num = Convert.ToInt16(ParallelTaskCountTextBox.Text);
                    if (num < 1 || num > 6)
                    {
                        MessageBox.Show("范围1-6！", "提示");
                        ParallelTaskCountTextBox.Text = "1";
                        taskProcessingLimit = 1;
                        return;
                    }
                    taskProcessingLimit = num;
                }
                catch (System.FormatException)
                {
                    MessageBox.Show("请输入数字，范围1-6", "提示");
                    ParallelTaskCountTextBox.Text = "1";
                    taskProcessingLimit = 1;
                }
                catch (System.OverflowException)
                {
                    MessageBox.Show("范围1-6！", "提示");
                    ParallelTaskCountTextBox.Text = "1";
                    taskProcessingLimit = 1;
                }

            };




            downloadTaskList = new List<DownloadTask>();
            // readConfig fills LabelStorePath, so it must run before storePathIsValid reads that
            // label.
            readConfig();
            tasks = new List<OneTask>();
            // With a missing folder the label turns red and saved tasks are not restored.
            // BrowerStorePathButton_Click restores them once a valid folder is picked.
            if (!storePathIsValid())
            {
                storePathValid = false;
                LabelStorePath.Background = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
                MessageBox.Show("存储路径不存在！请更改为有效路径！", "错误");
            }
            else 
            {
                List<OneTask> unfinishTasks = UnfinishTasks.readUnfinishTasks();
                foreach (OneTask o in unfinishTasks)
                {
                    // Arguments line up with addOneDownloadTask's parameter order (subtitleOp,
                    // formatSpecical, idName). The saved idName is reused so card names and saved
                    // entries keep matching.
                    addOneDownloadTask(o.videoUrl, o.formatsStr, o.videoTitle, o.formatDigest,o.subtitleOp,o.formatSpecical,o.idName);

                }
            }


        }

        /// <summary>
        /// 保存路径是否有效
        /// </summary>
        /// <returns></returns>
        private bool storePathIsValid()
        {
            // The label holds the path as its Content, set by readConfig or the folder browser.
            string path = LabelStorePath.Content.ToString();
            return System.IO.Directory.Exists(path);
        }


        /// <summary>
        /// 添加：具体的一条任务
        /// </summary>
        /// <param name="cellName">类名</param>
        /// <param name="info"></param>
        public void addOneDownloadTaskShow(string cellName, TaskOutputInfo info)
        {
            // Builds one task card: a top row holding start/pause, cancel and the title, a middle
            // row holding percent, progress bar, speed and remaining time, and a hint line. Every
            // changing value is data-bound to info, so the card updates when the task raises
            // property changes.
            Color c = Color.FromArgb(255, 235, 245, 240);
            SolidColorBrush b = new SolidColorBrush(c);
            StackPanel sp = new StackPanel
            {
                Height = 90,
                Background = b,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5)
            };
            DockPanel dockPanel1 = new DockPanel();

            dockPanel1.Height = 30;
            dockPanel1.LastChildFill = true;

            Button button1 = new Button
            {
                Margin = new Thickness(10, 4, 2, 3),
                Padding = new Thickness(4, 0, 4, 0),
                Content = "开始"
            };
            DockPanel.SetDock(button1, Dock.Left);
            info.pauseButton = button1;
            // Three cases. A paused task resumes only if a slot is free. A running task pauses and
            // frees its slot. A task that has not started begins only if a slot is free, otherwise
            // it stays queued for the timer check.
            button1.Click += (s, o) =>
            {
                DownloadTask item = info.downloadTaskRef as DownloadTask;
                if (item.isStarted)
                {
                    if (item.downloadExec.isPause)
                    {

                        if (taskProcessingCount < taskProcessingLimit)
                        {
                            item.downloadContinue();
                            taskProcessingCount++;
                        }
                    }
                    else
                    {
                        item.downloadPause();
                        taskProcessingCount--;
                    }
                }
                else if (taskProcessingCount < taskProcessingLimit)
                {
                    item.downloadStart();
                    taskProcessingCount++;
                }
            };

            Label l = new Label
            {
                Content = info.videoTitle,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            Button button2 = new Button
            {
                Margin = new Thickness(2, 4, 10, 3),
                Padding = new Thickness(4, 0, 4, 0),
                Content = "取消"
            };
            button2.Click += (s, o) =>
            {

                DownloadTask item = info.downloadTaskRef as DownloadTask;
                // A task that never started holds no slot, so it is dropped from both lists and
                // the saved file, and its card is removed right away. A started task keeps its
                // card until checkTaskIfDone sees it done, and that method releases the slot.
                if (!item.isStarted)
                {
                    if (downloadTaskList.Remove(item))
                    {
                        Console.WriteLine("取消还没开始的任务成功");
                    }
                    else
                    {
                        Console.WriteLine("取消还没开始的任务失败");
                    }

                    OneTask target = null;
                    foreach (OneTask o1 in tasks)
                    {
                        if (o1.idName == item._idName)
                        {
                            target = o1;
                        }
                    }
                    if (target != null) tasks.Remove(target);
                    UnfinishTasks.saveUnfinishTasks(tasks);
                    removeOneDownloadTaskShow(item._idName);
                }
                else if (item.downloadExec.isPause)
                {
                    //暂停时已经减过1，任务结束移除时还会再减1，这里补回
                    taskProcessingCount++;
                }
                // Called in every branch, including for tasks just removed that never started.
                item.downloadCancel();
            };
            DockPanel.SetDock(button2, Dock.Right);
            dockPanel1.Children.Add(button1);
            dockPanel1.Children.Add(button2);
            // DockPanel lays out children in order with the last one filling: the buttons dock
            // left and right first, then the title takes the space between them.
            dockPanel1.Children.Add(l);

            DockPanel dockPanel2 = new DockPanel
            {
                Height = 30,
                LastChildFill = true
            };
            Label l1 = new Label
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            l1.SetValue(DockPanel.DockProperty, Dock.Left);

            Binding b1 = new Binding
            {
                Source = info,
                Path = new PropertyPath("Percent")
            };
            // Bound to the Percent property for the text display, while the bar below binds
            // PercentValue.
            BindingOperations.SetBinding(l1, ContentProperty, b1);
            // Maximum 1.0 means PercentValue is read as a fraction, e.g. 0.25 fills a quarter of
            // the bar.
            ProgressBar pb = new ProgressBar
            {
                Height = 15,
                Margin = new Thickness(5, 0, 0, 0),
                Maximum = 1.0d,
                Minimum = 0.0d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Binding b2 = new Binding
            {
                Source = info,
                Path = new PropertyPath("PercentValue")
            };
            BindingOperations.SetBinding(pb, ProgressBar.ValueProperty, b2);

            // The literal text shows only until the binding to Speed supplies a value.
            Label l2 = new Label
            {
                Content = "19.84MiB/s",
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Binding b3 = new Binding
            {
                Source = info,
                Path = new PropertyPath("Speed")
            };
            BindingOperations.SetBinding(l2, ContentProperty, b3);

            Label l3 = new Label
            {
                Content = "01:29:23",
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Binding b4 = new Binding
            {
                Source = info,
                Path = new PropertyPath("RemainTime")
            };
            BindingOperations.SetBinding(l3, ContentProperty, b4);
            DockPanel dockPanel3 = new DockPanel();

            dockPanel3.Children.Add(l2);
            dockPanel3.Children.Add(l3);
            dockPanel3.SetValue(DockPanel.DockProperty, Dock.Right);

            dockPanel2.Children.Add(l1);
            dockPanel2.Children.Add(dockPanel3);
            // The bar is added last so LastChildFill stretches it between the percent label on the
            // left and the speed/time panel on the right.
            dockPanel2.Children.Add(pb);

            Label l4 = new Label
            {
                Content = "",
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            Binding b5 = new Binding
            {
                Source = info,
                Path = new PropertyPath("HintStr")
            };
            BindingOperations.SetBinding(l4, ContentProperty, b5);


            sp.Children.Add(dockPanel1);
            sp.Children.Add(dockPanel2);
            sp.Children.Add(l4);


            // Registering the card under cellName (the task's idName) lets
            // removeOneDownloadTaskShow find it later. WPF's RegisterName throws on a name already
            // registered, which is why GetTimeStamp keeps names distinct.
            RegisterName(cellName, sp);
            MainStack.Children.Add(sp);
        }

        /// <summary>
        /// 删除：具体的一条任务
        /// </summary>
        /// <param name="cellName">类名</param>
        public void removeOneDownloadTaskShow(String cellName)
        {
            // Looks the card up by the name registered in addOneDownloadTaskShow.
            MainStack.Children.Remove(MainStack.FindName(cellName) as UIElement);
        }



        /// <summary>
        /// 错误信息处理委托
        /// </summary>
        /// <param name="sendingProcess"></param>
        /// <param name="outLine"></param>
        private void ErrorOutLineProcessor(Object sendingProcess, DataReceivedEventArgs outLine)
        {

            // Process output events arrive off the UI thread, and a null Data marks end of stream,
            // so blank or null lines are ignored.
            if (!string.IsNullOrWhiteSpace(outLine.Data))
            {
                Console.WriteLine(outLine.Data);
                string realOutlineMsg = outLine.Data;
                //去掉warning的输出
                if (realOutlineMsg.Replace(" ", "").StartsWith(@"WARNING")) return;
                // Dispatcher.Invoke is synchronous, so the output thread waits until the dialog is
                // closed.
                this.Dispatcher.Invoke(() => {
                    MessageBox.Show(realOutlineMsg, "Youtube-dl.exe提示错误");

                });


            }

        }


        /// <summary>
        /// 弹出GetKeyUI窗口
        /// </summary>
        public void toGkui(string version,string videoTitle)
        {
            //utf-8转码
            Encoding unicodeUTF8_Encoding = Encoding.UTF8;
            // The title is sent as UTF-8 bytes written by BitConverter as dash-separated hex
            // pairs, so the argument has no spaces or non-ASCII characters. For example, "A"
            // becomes "41".
            byte[] unicodeUTF8_Bytes = unicodeUTF8_Encoding.GetBytes(videoTitle);
            string unicodeUTF8_BytesStr = BitConverter.ToString(unicodeUTF8_Bytes);

            Process gkuiProcess = new Process
            {
                StartInfo = {
                                       FileName = "./gkui.exe",
                                       Arguments = version + " " + unicodeUTF8_BytesStr,
                                       UseShellExecute = false,
                                       CreateNoWindow = true
                                   },
                EnableRaisingEvents = false
            };

            // Started without waiting and without events; its result is never read.
            gkuiProcess.Start();
        }


        private void mayBeProxy(List<string> args)
        {
            StringBuilder sb = new StringBuilder("");
            if (!string.IsNullOrEmpty(TextBoxProxyServer.Text))
            {
                String proxyServer = TextBoxProxyServer.Text;
                sb.Append(proxyServer);
                if (!String.IsNullOrEmpty(TextBoxProxyPort.Text))
                {
                    sb.Append(":");
                    sb.Append(TextBoxProxyPort.Text);
                }

                if (!String.IsNullOrEmpty(TextBoxProxyUser.Text))
                {
                    String proxyScheme = null;
                    if (proxyServer.StartsWith("https://"))
                        proxyScheme = "https://";
                    if (proxyServer.StartsWith("http://"))
                        proxyScheme = "http://";
                    if (proxyScheme != null)
                    {

                        sb = new StringBuilder("");
                        String[] serverParts = proxyServer.Split('/');
                        sb.Append(proxyScheme);
                        sb.Append(TextBoxProxyUser.Text);
                        sb.Append(":");
                        sb.Append(TextBoxProxyPassword.Text);
                        sb.Append("@");
                        sb.Append(serverParts[2]);
                        sb.Append(":");
                        sb.Append(TextBoxProxyPort.Text);

                    }
                    else
                    {
                        sb = new StringBuilder("");
                        proxyScheme = "http://";
                        sb.Append(proxyScheme);
                        sb.Append(TextBoxProxyUser.Text);
                        sb.Append(":");
                        sb.Append(TextBoxProxyPassword.Text);
                        sb.Append("@");
                        sb.Append(proxyServer);
                        sb.Append(":");
                        sb.Append(TextBoxProxyPort.Text);
                    }




                }




                //proxyServer变成--proxy proxyServer
                args.Add("--proxy");
                args.Add(sb.ToString());
            }

        }


        /// <summary>
        /// Checks the store folder and requires a URL beginning with "https", then opens the
        /// analysis window with the proxy arguments and this window. The task itself is added later
        /// through explictAddOneDownloadTask.
        /// </summary>
        private void AddDownloadTask()
        {

            if (!storePathIsValid())
            {
                storePathValid = false;
                LabelStorePath.Background = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
                MessageBox.Show("存储路径不存在！请更改为有效路径！", "错误");
            }
            else
            {
                if (TextBoxUrl.Text.StartsWith("https"))
                {
                    

                    List<string> args = new List<string>();
                    mayBeProxy(args);
                    AnalyzeResouceWindow analyzeResouceWindow1 = new AnalyzeResouceWindow(args, TextBoxUrl.Text, this);
                    analyzeResouceWindow1.Show();

                }
                else
                {
                    MessageBox.Show(this, "请输入以https开头的视频地址", "错误");
                }
            }
        }


        /// <summary>
        /// 按钮事件：添加下载任务
        /// </summary>
        /// <param name="sender">触发源</param>
        /// <param name="e">路由事件信息</param>
        private void AddDownloadTaskButton_Click(object sender, RoutedEventArgs e)
        {
            // A plain add always leaves fix mode, undoing a previous fix-button click.
            if (isFixFcodes)
            {
                isFixFcodes = false;
                fixFcodes = null;
            }

            AddDownloadTask();
        }

        /// <summary>
        /// 按钮事件：打开下载路径
        /// </summary>
        /// <param name="sender">触发按钮</param>
        /// <param name="e">事件信息</param>
        private void OpenStorePathButton_Click(object sender, RoutedEventArgs e)
        {
            // The path is quoted so a folder name containing spaces reaches explorer as one
            // argument.
            Process.Start("explorer.exe", "\"" + LabelStorePath.Content.ToString() + "\"");
        }

        /// <summary>
        /// 按钮事件：浏览
        /// </summary>
        /// <param name="sender">触发按钮</param>
        /// <param name="e">事件信息</param>
        private void BrowerStorePathButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "请选择存储文件夹";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (String.IsNullOrEmpty(dialog.SelectedPath))
                {
                    MessageBox.Show(this, "文件夹路径不能为空", "提示");
                    return;
                }
                // The new path is saved at once, so it survives a restart even if no task is
                // added.
                LabelStorePath.Content = dialog.SelectedPath;
                saveConfig();
                // Saved tasks are restored here only when the path was invalid at startup; in that
                // case the constructor skipped restoring them.
                if (!storePathValid)
                {
                    storePathValid = true;
                    LabelStorePath.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                    List<OneTask> unfinishTasks = UnfinishTasks.readUnfinishTasks();
                    foreach (OneTask o in unfinishTasks)
                    {
                        addOneDownloadTask(o.videoUrl, o.formatsStr, o.videoTitle,o.formatDigest, o.subtitleOp,o.formatSpecical,o.idName);

                    }
                }


            }
        }

        /// <summary>
        /// 按钮事件：粘贴并且下载
        /// </summary>
        /// <param name="sender">触发按钮</param>
        /// <param name="e">事件信息</param>
        private void PasteAndDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            TextBoxUrl.Text = Clipboard.GetText();
            AddDownloadTaskButton_Click(sender, e);
        }

        /// <summary>
        /// 检查下载是否完成
        /// </summary>
        /// <param name="o">检查所用的数据源</param>
        private void checkTaskIfDone(Object o)
        {
            // The timer calls this on a thread-pool thread; Invoke moves the work onto the UI
            // thread, which owns the lists, the counter and the cards.
            this.Dispatcher.Invoke(new Action(() =>
            {

                if (downloadTaskList.Count != 0)
                {
                    List<DownloadTask> needDelete = new List<DownloadTask>();

                    foreach (DownloadTask t in downloadTaskList)
                    {

                        // Only started tasks are checked; queued ones have no running execution
                        // yet.
                        if (t.isStarted)
                        {
                            //任务完成
                            if (t.downloadExec.isDone())
                            {
                                //对列表动作要等到下面foreach才进行，防止集合错乱
                                needDelete.Add(t);
                                OneTask target = null;
                                foreach (OneTask o in tasks)
                                {
                                    if (o.idName == t._idName)
                                    {
                                        target = o;
                                    }
                                }
                                if (target != null) tasks.Remove(target);
                                UnfinishTasks.saveUnfinishTasks(tasks);
                                removeOneDownloadTaskShow(t._idName);
                   
                            }
                           

                        }

                    }
                    //集合里面删除
                    foreach (DownloadTask t in needDelete)
                    {
                        // Done tasks are removed after the loop, because changing a List while
                        // enumerating it with foreach throws InvalidOperationException.
                        downloadTaskList.Remove(t);

                        //正在处理的任务数也要相应的减1
                        taskProcessingCount--;
                    }
                    //上面休眠的任务启动
                    foreach (DownloadTask t in downloadTaskList)
                    {
                        // Waiting tasks start in list order, which is the order they were added,
                        // until the slots run out. For example, with limit 2, one task running and
                        // three waiting, only the first waiting task starts.
                        if (taskProcessingCount < taskProcessingLimit && (!t.isStarted))


                        {
                            taskProcessingCount++;
                            t.downloadStart();
                        }

                    }

                }
            }));

        }

        /// <summary>
        /// 保存配置
        /// </summary>
        public void saveConfig()
        {

            // Store path and all proxy fields are written together; addOneDownloadTask also calls
            // this, so settings are saved whenever a task is added.
            UserConfig userConfig = new UserConfig();
            userConfig.storePath = LabelStorePath.Content.ToString();
            userConfig.proxy = TextBoxProxyServer.Text;
            userConfig.proxyPort = TextBoxProxyPort.Text;
            userConfig.proxyUser = TextBoxProxyUser.Text;
            userConfig.proxyPwd = TextBoxProxyPassword.Text;
            userConfig.saveData();

        }

        /// <summary>
        /// 判断任务的数据是否合法
        /// </summary>
        /// <param name="videoTitle"></param>
        /// <returns></returns>
        private bool checkTaskIsValid(string videoTitle) 
        {
            // Returns false when any file path in the store folder contains the title's
            // 11-character token. A title without a token always passes.
            String tk = GetResourceToken(videoTitle);
            if (!String.IsNullOrEmpty(tk))
            {
                String[] arr = Directory.GetFiles(LabelStorePath.Content.ToString());
                foreach (String t in arr)
                {
                    if (t.Contains(tk)) return false;
                }
             }
             return true;
        }

        /// <summary>
        /// 获取用于对比
        /// 如果存在，就不可以重下
        /// 11位字母的唯一标识
        /// </summary>
        /// <param name="videoTitle"></param>
        /// <returns></returns>
        private String GetResourceToken(String videoTitle) {
            // The first regex keeps a trailing "-" + 11 characters + "." + a 2 to 5 character
            // extension, and the second extracts the 11 characters. For example,
            // "Clip-abcdefghijk.mp4" matches "-abcdefghijk.mp4" and gives "abcdefghijk"; a title
            // without that ending gives an empty string.
            string tk = Regex.Match(videoTitle, @"-.{11}\..{2,5}$").Value;
            if (!String.IsNullOrEmpty(tk)) {
                tk = Regex.Match(tk, @"-(.{11})\..{2,5}$").Groups[1].ToString();
             
            }
            return tk;
        }

        




        /// <summary>
        /// 读取配置
        /// </summary>
        public void readConfig()
        {
            UserConfig userConfig = UserConfig.ReadUserConfig();
            TextBoxProxyServer.Text = userConfig.proxy;
            TextBoxProxyPort.Text = userConfig.proxyPort;
            TextBoxProxyUser.Text = userConfig.proxyUser;
            TextBoxProxyPassword.Text = userConfig.proxyPwd;
            LabelStorePath.Content = userConfig.storePath;
            // With no saved path the label falls back to the user's desktop folder.
            if (userConfig.storePath == null)
            {
                LabelStorePath.Content = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }




        //上一次生成的时间戳，同一秒内添加的任务依次加1，保证标识不重复
        private static long lastTimeStamp = 0;

        /// <summary>
        /// Seconds since the Unix epoch in UTC, prefixed with "yt". Taking the maximum with the
        /// previous value plus one keeps each result distinct: two calls in second S give ytS and
        /// ytS+1, and a third call in the next second gives ytS+2.
        /// </summary>
        public static String GetTimeStamp()
        {
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            lastTimeStamp = Math.Max(lastTimeStamp + 1, Convert.ToInt64(ts.TotalSeconds));
            return "yt" + lastTimeStamp.ToString();//获取精确到 秒 的时间戳
        }



        /// <summary>
        /// 提供给AnalyzeResouceWindow窗体类调用
        /// 验证有效性（是否重复）
        /// 添加下载任务
        /// </summary>
        /// <param name="videoUrl"></param>
        /// <param name="videoTitle"></param>
        public void explictAddOneDownloadTask(string videoUrl, string formatsStr, string videoTitle,String formatDigest,int subtitleOp=0, String idName = null,String formatSpecical = null)
        {

            // Refuses a task whose title token already appears in a file name in the store folder,
            // before anything is queued or saved.
            if (!checkTaskIsValid(videoTitle))
            {
                MessageBox.Show("目录下存在同名资源！", "错误");
                return;
            }

            addOneDownloadTask(videoUrl, formatsStr, videoTitle,formatDigest, subtitleOp, idName,formatSpecical);




        }


        /// <summary>
        /// 添加一个下载任务
        /// 0是不下载（不添加--write-subs 这么个命令字符串）
        /// 1是下载（添加--write-subs 这么个命令字符串）
        /// idName == null 的情况会用时间戳新建一个标识
        ///            != null 的情况（这是是在程序初始化，通过UnfinishTasks.readUnfinishTasks()获取）
        ///                      传递进来的标识
        /// </summary>
        /// <param name="videoUrl"></param>
        /// <param name="formatsStr"></param>
        /// <param name="videoTitle"></param>
        public void addOneDownloadTask(string videoUrl, string formatsStr, string videoTitle,String formatDigest, int subtitleOp=0,String formatSpecical = null,String idName=null)
        {

            // Runs on every add, including tasks restored at startup.
            toGkui("win-2.2",videoTitle);  

            saveConfig();
            // New tasks get a fresh name; restored ones keep theirs, so the saved entry, the card
            // name and the DownloadTask all share one idName.
            if(idName == null) idName = GetTimeStamp();
            OneTask item = new OneTask();

            item.videoUrl = videoUrl;
            item.formatsStr = formatsStr;
            item.videoTitle = videoTitle;
            item.formatDigest = formatDigest;
            item.idName = idName;
            item.formatSpecical = formatSpecical;
            item.subtitleOp = subtitleOp;
            tasks.Add(item);
            // Saved before the download starts, so a task added just before the program closes is
            // still restored.
            UnfinishTasks.saveUnfinishTasks(tasks);


            //当第一次添加下载任务的时候启动检查器
            if (timer == null)
            {
                // Created once, on the first task, with due time 0 and period 500 ms; it keeps
                // running after that.
                timer = new Timer(checkTaskIfDone, null, 0, 500);
            }
            //生成参数列表
            List<string> args = new List<string>();

            mayBeProxy(args);

            // The store path is read now, so changing the folder later does not move tasks already
            // created.
            DownloadTask downloadTask = new DownloadTask(new OutLineProcessor(ErrorOutLineProcessor), args, videoUrl, formatsStr, videoTitle,formatDigest, LabelStorePath.Content.ToString(), idName, subtitleOp,formatSpecical);
            downloadTaskList.Add(downloadTask);
            addOneDownloadTaskShow(idName, downloadTask.taskInfo);
            // Starts right away only if a slot is free; otherwise the task waits until
            // checkTaskIfDone frees a slot.
            if (taskProcessingCount < taskProcessingLimit)
            {
                taskProcessingCount++;
                downloadTask.downloadStart();
            }
        }

        /// <summary>
        /// 按钮事件：修复YouTube格式支持不完善
        /// </summary>
        /// <param name="sender">触发源</param>
        /// <param name="e">路由事件信息</param>
        private void fixFcodes_Button_Click(object sender, RoutedEventArgs e)
        {

            // Sets the flag before the analysis window opens, using the clipboard text as the URL;
            // AddDownloadTask still checks the folder and the "https" prefix.
            isFixFcodes = true;
            TextBoxUrl.Text = Clipboard.GetText();
            AddDownloadTask();
        }

        /// <summary>
        /// 按钮事件：清单下载
        /// </summary>
        /// <param name="sender">触发源</param>
        /// <param name="e">路由事件信息</param>
        private void startListDownload_Button_Click(Object sender, RoutedEventArgs e)
        {

            // The list window gets its own proxy arguments and the current store path. Its
            // downloads do not go through this window's queue or slot counter.
            List<string> args = new List<string>();
            mayBeProxy(args);
            //新的会话窗口
            ListDownloadTaskWindow listDownloadTaskWindow = new ListDownloadTaskWindow(args, LabelStorePath.Content.ToString());
            listDownloadTaskWindow.Show();

        }
    }
}
