/*
 * Lets the user pick which listed formats of one video to download and hands the choice back to
 * the main window. The constructor parses the format lines into FormatModel rows and picks a
 * default pair: an m4a audio row plus the mp4 or webm row with the most pixels. It then builds one
 * checkbox row per format and pre-checks that pair. Checkbox handlers keep selectFormats and
 * custom_selectFormats in step and refresh the digest label, while the best, extreme and custom
 * toggles swap what selectFormats holds. The done button allows at most one video and one audio,
 * joins their codes and calls the main window's task method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace YT4KDownloader
{
    /// <summary>
    /// SelectFormats.xaml 的交互逻辑
    /// </summary>
    public partial class SelectFormats : Window
    {
        /// <summary>
        /// Every row parsed from the format lines, in input order. This is the order of the
        /// on-screen rows.
        /// </summary>
        List<FormatModel> formats;
        /// <summary>
        /// Formats the done button submits. Depending on the active toggle, it is filled from best
        /// rows, the extreme pair or the manual picks.
        /// </summary>
        List<FormatModel> selectFormats;

        /// <summary>
        /// Default pair from GetExtremeFormatModels: the audio row first if found, then the chosen
        /// video row.
        /// </summary>
        List<FormatModel> extremeFormats;

        /// <summary>
        /// Formats checked through the row checkboxes, kept so the custom toggle can restore them
        /// after another toggle replaced selectFormats.
        /// </summary>
        List<FormatModel> custom_selectFormats;

        String _videoUrl;
        String _videoTitle;
        String _formatDigest;
        Object _parent;

        SolidColorBrush brush;
        SolidColorBrush check_brush;

        public SelectFormats(String videoUrl, List<String> formatLines, String videoTitle, String formatDigest, Object parent = null)
        {
            InitializeComponent();

            this._videoTitle = videoTitle;
            this._formatDigest = formatDigest;
            this._parent = parent;
            this._videoUrl = videoUrl;

            this.formats = new List<FormatModel>();
            this.selectFormats = new List<FormatModel>();
            this.extremeFormats = new List<FormatModel>();
            this.custom_selectFormats = new List<FormatModel>();

            //初始颜色
            Color cl = Color.FromArgb(255, 240, 240, 240);
            brush = new SolidColorBrush(cl);

            //选中颜色
            Color cl2 = Color.FromArgb(255, 255, 97, 0);
            check_brush = new SolidColorBrush(cl2);

            // Order matters: rows must be parsed before the extreme pair is chosen, and the row
            // controls must exist before checkBoxRef and CellStackPanelRef are used below.
            this.GetFormats(formatLines);
            this.GetExtremeFormatModels();
            this.layoutSubView();

            // The list starts locked because the extreme pair is the initial choice; unchecking
            // ExtremeFormat unlocks it.
            this.MainStackPanel.IsEnabled = false;

            this.selectFormats.Clear();
            foreach (FormatModel fm in this.extremeFormats)
            {
                StackPanel cell_stackpanel = fm.CellStackPanelRef as StackPanel;
                cell_stackpanel.Background = check_brush;

                CheckBox checkbox = fm.checkBoxRef as CheckBox;
                // Setting IsChecked raises the row's Checked handler, which adds the format to
                // selectFormats and custom_selectFormats and refreshes the digest. The list was
                // cleared just before, so it ends up holding exactly the pair.
                checkbox.IsChecked = true;
            }

            this.VideoTitleLabel.Content = videoTitle;

            // Replaces the selection with every row whose line contained "best". The digest shows
            // the last such row as resolution, extension and note.
            this.bestSelect.Checked += (object s, RoutedEventArgs a) =>
            {
                this.FormatScroll.IsEnabled = false;

                this.selectFormats.Clear();
                foreach (FormatModel fm in this.formats)
                {
                    if (fm.isBest)
                    {
                        this._formatDigest = fm.formatResolution + "," + fm.formatExt + "," + fm.formatNote;
                        this.SelectDigest.Content = "已选择：" + this._formatDigest;

                        this.selectFormats.Add(fm);
                    }
                }
            };

            this.bestSelect.Unchecked += (object s, RoutedEventArgs a) =>
            {
                this.FormatScroll.IsEnabled = true;
                this.SelectDigest.Content = "";

                // Removes only the first "best" row. The break is needed because the list is
                // changed while it is being iterated.
                foreach (FormatModel fm in this.selectFormats)
                {
                    if (fm.isBest)
                    {
                        this.selectFormats.Remove(fm);
                        break;
                    }
                }
            };

            this.ExtremeFormat.Unchecked += (object s, RoutedEventArgs e) =>
            {
                this.MainStackPanel.IsEnabled = true;
            };

            //最高画质
            this.ExtremeFormat.Checked += (object s, RoutedEventArgs e) =>
            {
                this.FormatScroll.IsEnabled = true;
                this.MainStackPanel.IsEnabled = false;
                this.selectFormats.Clear();

                // A row that is still unchecked is added by its own Checked handler. A row that is
                // already checked raises no event, so it is added here by hand, followed by a
                // digest refresh.
                foreach (FormatModel fm in this.extremeFormats)
                {
                    StackPanel cell_stackpanel = fm.CellStackPanelRef as StackPanel;
                    cell_stackpanel.Background = check_brush;

                    CheckBox checkbox = fm.checkBoxRef as CheckBox;
                    if (checkbox.IsChecked == false)
                    {
                        checkbox.IsChecked = true;
                    }
                    else
                    {
                        this.selectFormats.Add(fm);
                        this.changeDigest();
                    }
                }
            };

            this.customSelect.Checked += (object s, RoutedEventArgs e) =>
            {
                this.FormatScroll.IsEnabled = true;
                this.SelectDigest.Content = "";

                // Restores the manual picks only if any exist; otherwise selectFormats stays as it
                // is.
                if (custom_selectFormats.Count != 0)
                {
                    this.selectFormats.Clear();
                    this.selectFormats.AddRange(this.custom_selectFormats);
                    this.changeDigest();
                }
            };

            this.customSelect.Unchecked += (object s, RoutedEventArgs e) =>
            {
                this.FormatScroll.IsEnabled = false;
                this.SelectDigest.Content = "";
            };
        }

        /// <summary>
        /// Rebuilds the digest as "resolution,ext(size);" per selected format, e.g.
        /// "1920x1080,mp4(120.5MiB);". A blank resolution is shown with an audio-only label. The
        /// text is stored in _formatDigest and shown in SelectDigest.
        /// </summary>
        private void changeDigest()
        {
            StringBuilder stringBuilder = new StringBuilder("");

            foreach (FormatModel fm in this.selectFormats)
            {
                String resolution = fm.formatResolution;
                if (String.IsNullOrWhiteSpace(resolution))
                {
                    resolution = "(仅音频)";
                }

                stringBuilder.Append(resolution);
                stringBuilder.Append(",");

                stringBuilder.Append(fm.formatExt);
                stringBuilder.AppendFormat("({0});", fm.size);
            }
            this._formatDigest = stringBuilder.ToString();
            this.SelectDigest.Content = "已选择：" + stringBuilder;
        }

        /// <summary>
        /// Adds to both lists, so a manual pick survives a later switch to another toggle and back
        /// to custom.
        /// </summary>
        private void addSelectFomats(FormatModel fm)
        {
            this.selectFormats.Add(fm);
            this.custom_selectFormats.Add(fm);
            this.changeDigest();
        }

        private void removeSelectFomats(FormatModel fm)
        {
            this.selectFormats.Remove(fm);
            this.custom_selectFormats.Remove(fm);
            this.changeDigest();
        }

        //布局SubView,进行选择
        private void layoutSubView()
        {
            int count = 0;

            foreach (FormatModel f in formats)
            {
                // Per-row copy of the index for the Unchecked handler, which needs it to restore
                // the row's alternating background.
                int copy_count = count;
                StackPanel CellStackPanel = new StackPanel();
                CellStackPanel.Orientation = Orientation.Horizontal;


                StackPanel select_pan = new StackPanel();
                select_pan.VerticalAlignment = VerticalAlignment.Center;
                select_pan.Width = 20;
                select_pan.Margin = new System.Windows.Thickness(8, 0, 0, 0);

                //选择框
                CheckBox ch = new CheckBox();
                ch.VerticalAlignment = VerticalAlignment.Center;
                ch.Checked += (object sender, RoutedEventArgs args) =>
                {
                    CellStackPanel.Background = check_brush;

                    this.addSelectFomats(f);
                };
                ch.Unchecked += (object sender, RoutedEventArgs args) =>
                {
                    // Unchecking restores the row's normal colour, grey for odd rows and white for
                    // even rows, instead of the orange checked colour.
                    if (copy_count % 2 != 0)
                    {
                        CellStackPanel.Background = brush;
                    }
                    else
                    {
                        Color cl = Color.FromArgb(255, 255, 255, 255);
                        CellStackPanel.Background = new SolidColorBrush(cl);
                    }

                    this.removeSelectFomats(f);
                };

                // Stored on the model so the constructor and the ExtremeFormat handler can check
                // the box and colour the row from the model alone.
                f.checkBoxRef = ch;
                f.CellStackPanelRef = CellStackPanel;

                select_pan.Children.Add(ch);

               
                StackPanel mainPan = new StackPanel();
                mainPan.VerticalAlignment = VerticalAlignment.Center;
                if (count % 2 != 0)
                {
                    CellStackPanel.Background = brush;
                }

                StackPanel row_1 = new StackPanel();
                row_1.Orientation = Orientation.Horizontal;

                StackPanel row_2 = new StackPanel();
                row_2.Orientation = Orientation.Horizontal;


                Label ql = new Label();
                ql.Content = f.formatNote;
                row_2.Children.Add(ql);

                Label resolution = new Label();
                resolution.Content = "分辨率:";

                Label resolution_content = new Label();
                resolution_content.Content = f.formatResolution;
                resolution_content.FontWeight = FontWeights.Bold;

                Label formatExt_label = new Label();
                formatExt_label.Content = "格式:";

                Label formatExt = new Label();
                formatExt.Content = f.formatExt;
                formatExt.FontWeight = FontWeights.Bold;

                Label size_label = new Label();
                size_label.Content = "大小:";

                Label size = new Label();
                size.Content = f.size;

                row_1.Children.Add(resolution);
                row_1.Children.Add(resolution_content);
                row_1.Children.Add(formatExt_label);
                row_1.Children.Add(formatExt);
                row_1.Children.Add(size_label);
                row_1.Children.Add(size);

                mainPan.Children.Add(row_1);
                mainPan.Children.Add(row_2);

                CellStackPanel.Children.Add(select_pan);
                CellStackPanel.Children.Add(mainPan);

                this.MainStackPanel.Children.Add(CellStackPanel);

                count++;
            }
        }

        private String getSpecifiedStringInStringLine(String line, String regexStr)
        {
            return Regex.Match(line, regexStr).Value;
        }

        /// <summary>
        /// A line counts as a format row only if it starts with a 2 or 3 digit code followed by at
        /// least three spaces. Lines such as headers are skipped.
        /// </summary>
        private void GetFormats(List<String> formatLines)
        {
            foreach (String l in formatLines)
            {

                String tempFormatNum = this.getSpecifiedStringInStringLine(l, "^[0-9]{2,3}\\s{3,}");

                if (!String.IsNullOrEmpty(tempFormatNum))
                {
                    FormatModel fm = new FormatModel();
                    // Spaces are stripped from the match, e.g. "137   " becomes "137".
                    fm.formatCode = tempFormatNum.Replace(" ", "");

                    // The extension is the first run of three or more letters or digits between
                    // gaps of at least three spaces.
                    String formatExt = this.getSpecifiedStringInStringLine(l, "\\s{3,}[a-z,0-9]{3,}\\s{3,}");
                    fm.formatExt = formatExt.Replace(" ", "");

                    // Resolution must look like "1920x1080". Size must be a number ending in MiB
                    // or GiB, and stays empty for other units.
                    fm.formatResolution = this.getSpecifiedStringInStringLine(l, "[0-9]{3,}x[0-9]{3,}");
                    fm.size = this.getSpecifiedStringInStringLine(l, "[0-9]{1,}\\.?[0-9]{1,}[G,M]iB");
                    // True when the line contains "best" anywhere.
                    fm.isBest = Regex.IsMatch(l, "(best)");

                    if (!String.IsNullOrEmpty(fm.formatResolution))
                    {
                        // With a resolution, the note is the text after the resolution followed by
                        // two spaces. Without one, it is the text after the raw extension match,
                        // spaces included.
                        String[] arr = Regex.Split(l, fm.formatResolution + "  ");
                        fm.formatNote = arr[1];
                    }
                    else if (!String.IsNullOrEmpty(fm.formatExt))
                    {
                        String[] arr = Regex.Split(l, formatExt);
                        fm.formatNote = arr[1];
                    }

                    formats.Add(fm);
                }
            }
        }

        /// <summary>
        /// Turns "WxH" into a pixel count, e.g. 1920x1080 gives 2073600. Any other shape, including
        /// an empty resolution, gives 0, so audio-only rows sort lowest.
        /// </summary>
        private long quantizationResolution(String s)
        {
            String[] arr = s.Split('x');
            if (arr.Count() == 2)
            {
                String width = arr[0];
                String height = arr[1];

                return Convert.ToInt64(width) * Convert.ToInt64(height);
            }
            return 0;
        }

        /// <summary>
        /// Converts a size string to whole KiB, e.g. "12.5MiB" gives 12.5 × 1024 = 12800 and
        /// "1.5GiB" gives 1572864. Null or empty gives "0".
        /// </summary>
        private String preprocessSizeString(String s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return "0";
            }

            //数字按小数解析，再统一换算成KiB，大小才能比较
            StringBuilder stbuilder = new StringBuilder(s);
            // The number is parsed with the invariant culture, so the decimal point is read the
            // same under any system locale.
            double number = Convert.ToDouble(stbuilder.Replace("iB", "").Replace("K", "").Replace("M", "").Replace("G", "").ToString(), System.Globalization.CultureInfo.InvariantCulture);
            long unit = s.EndsWith("GiB") ? 1024 * 1024 : (s.EndsWith("MiB") ? 1024 : 1);
            return Convert.ToInt64(number * unit).ToString();
        }

        /// <summary>
        /// Picks the candidate with the most pixels from each list, using the larger size to break
        /// ties, since the last item after sorting is the biggest. Then it compares the two
        /// winners.
        /// </summary>
        private FormatModel getExtremeFormatModel(List<FormatModel> mp4s, List<FormatModel> webms)
        {
            FormatModel max_mp4 = mp4s.OrderBy(i => this.quantizationResolution(i.formatResolution))
            .ThenBy(i => Convert.ToInt64(this.preprocessSizeString(i.size)))
            .LastOrDefault();

            FormatModel max_webm = webms.OrderBy(i => this.quantizationResolution(i.formatResolution))
            .ThenBy(i => Convert.ToInt64(this.preprocessSizeString(i.size)))
            .LastOrDefault();

            if (max_mp4 != null && max_webm != null)
            {
                long mp4pixel = this.quantizationResolution(max_mp4.formatResolution);
                long webmpixel = this.quantizationResolution(max_webm.formatResolution);

                // More pixels wins outright, e.g. webm 3840x2160 (8294400) beats mp4 1920x1080
                // (2073600). On equal pixels the larger size wins, and mp4 also wins equal sizes.
                if (mp4pixel > webmpixel)
                {
                    return max_mp4;
                }
                else if (mp4pixel == webmpixel)
                {
                    long mp4size = Convert.ToInt64(this.preprocessSizeString(max_mp4.size));
                    long webmsize = Convert.ToInt64(this.preprocessSizeString(max_webm.size));

                    if (mp4size >= webmsize)
                    {
                        return max_mp4;
                    }
                    else
                    {
                        return max_webm;
                    }
                }
                else
                {
                    return max_webm;
                }
            }

            // When only one list had rows, its winner is returned. When neither had any, the
            // result is null.
            if (max_mp4 != null)
            {
                return max_mp4;
            }

            if (max_webm != null)
            {
                return max_webm;
            }

            return null;
        }

        /// <summary>
        /// Sorts the rows by extension suffix into mp4 and webm candidates. The m4a row kept is the
        /// last one in list order, not the largest.
        /// </summary>
        private void GetExtremeFormatModels()
        {
            FormatModel max_m4a = null;

            List<FormatModel> mp4s = new List<FormatModel>();
            List<FormatModel> webms = new List<FormatModel>();

            foreach (FormatModel fm in this.formats)
            {
                if (fm.formatExt.EndsWith("m4a"))
                {
                    max_m4a = fm;
                }
                if (fm.formatExt.EndsWith("mp4"))
                {
                    mp4s.Add(fm);
                }
                if (fm.formatExt.EndsWith("webm"))
                {
                    webms.Add(fm);
                }
            }

            FormatModel pre = this.getExtremeFormatModel(mp4s, webms);

            // The audio row is added before the video row, and either is skipped when it was not
            // found.
            if (max_m4a != null)
            {
                this.extremeFormats.Add(max_m4a);
            }
            if (pre != null)
            {
                this.extremeFormats.Add(pre);
            }
        }

        /// <summary>
        /// A row with a blank resolution counts as audio, any other as video. sortExt ends as the
        /// extension of the last mp4 or webm row in the selection.
        /// </summary>
        private void selectDone_Button_Click(object sender, RoutedEventArgs e)
        {
            int withVideoCount = 0;
            int onlyAudioCount = 0;

            String sortExt = null;
            foreach (FormatModel fm in selectFormats)
            {
                if (fm.formatExt.EndsWith("mp4"))
                {
                    sortExt = "mp4";
                }
                else if (fm.formatExt.EndsWith("webm"))
                {
                    sortExt = "webm";
                }
                
                if (String.IsNullOrWhiteSpace(fm.formatResolution))
                {
                    onlyAudioCount = onlyAudioCount + 1;
                }
                else
                {
                    withVideoCount = withVideoCount + 1;
                }
            }

            // The default-language option takes precedence over all languages: 1 for default, 2
            // for all, 0 for none.
            int subtitleOp = 0;
            if (this.defaultCheckBox.IsChecked ?? false)
            {
                subtitleOp = 1;
            }
            else if (this.AllLanguageCheckBox.IsChecked ?? false)
            {
                subtitleOp = 2;
            }

            // Checks run in order: more than one video or more than one audio is rejected first,
            // then an empty selection. With a subtitle option set, the empty case gets a separate
            // message.
            if (withVideoCount > 1 || onlyAudioCount > 1)
            {
                MessageBox.Show(this, "自定义组合，只能是1个视频(video only)+1个音频(audio only)组合。", "提示");
                return;
            }

            if (withVideoCount == 0 && onlyAudioCount == 0 && subtitleOp == 0)
            {
                MessageBox.Show(this, "没有选择任何格式！", "提示");
                return;
            }

            if (withVideoCount == 0 && onlyAudioCount == 0 && subtitleOp != 0)
            {
                MessageBox.Show(this, "字幕文件不能单独下载！", "提示");
                return;
            }
            // The window closes before the result is handed to the parent, which must be a
            // MainWindow.
            this.Close();

            if (this._parent != null)
            {
                var mainWindow = this._parent as MainWindow;

                String formatsStr = "";
                // After the checks above, two entries mean one video and one audio. The code is
                // built as video+audio whatever the pick order, e.g. audio 140 picked before video
                // 137 gives "137+140".
                if (selectFormats.Count == 2)
                {
                    FormatModel f1 = selectFormats[0];
                    FormatModel f2 = selectFormats[1];

                    String comb_1 = "";
                    if (String.IsNullOrWhiteSpace(f1.formatResolution))
                    {
                        comb_1 += f2.formatCode;
                        comb_1 += "+";
                        comb_1 += f1.formatCode;
                    }
                    else
                    {
                        comb_1 += f1.formatCode;
                        comb_1 += "+";
                        comb_1 += f2.formatCode;
                    }
                    formatsStr = comb_1;
                }
                else if (selectFormats.Count != 0)
                {
                    formatsStr = selectFormats[0].formatCode;
                }

                // When fixed codes are enabled, only the first format string chosen is stored;
                // later choices leave it unchanged.
                if (mainWindow.isFixFcodes == true && mainWindow.fixFcodes == null)
                {
                    mainWindow.fixFcodes = formatsStr;
                }

                mainWindow.subtitleOp = subtitleOp;
                mainWindow.explictAddOneDownloadTask(this._videoUrl, formatsStr, this._videoTitle, this._formatDigest, subtitleOp, sortExt);
            }
        }
    }
}
