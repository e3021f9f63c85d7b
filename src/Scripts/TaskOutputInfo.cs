/*
 * Holds the changing display state of one download task for data binding. Each property setter
 * stores its value and then raises PropertyChanged with that property's name, so bound controls
 * re-read it. The public fields raise no notification.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;


namespace YT4KDownloader
{
    /// <summary>
    /// 一条下载任务的输出信息
    /// MainWindow的标签和进度条按属性名绑定，DownloadTask按youtube-dl的输出更新
    /// </summary>
    public class TaskOutputInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Handlers get the changed property's name. The event stays null while nothing is
        /// subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private String _percent;
        /// <summary>
        /// Numeric twin of the Percent text. Neither setter updates the other, so callers must set
        /// both.
        /// </summary>
        private double _percentValue;
        private String _speed;
        private String _remainTime;
        private String _hintStr;

        /// <summary>
        /// Plain fields, so assigning them never raises PropertyChanged and bound controls would
        /// not refresh.
        /// </summary>
        public String videoTitle;
        public Button pauseButton;
        /// <summary>
        /// Typed as Object, so users must cast it back to the task type.
        /// </summary>
        public Object downloadTaskRef;

        public String Percent
        {
            get { return _percent; }
            // The value is stored before notifying, so handlers that read the getter see the new
            // value.
            set { _percent = value; notifyPropertyChanged("Percent"); }
        }

        public double PercentValue
        {
            get { return _percentValue; }
            set { _percentValue = value; notifyPropertyChanged("PercentValue"); }
        }

        public String Speed
        {
            get { return _speed; }
            set { _speed = value; notifyPropertyChanged("Speed"); }
        }

        public String RemainTime
        {
            get { return _remainTime; }
            set { _remainTime = value; notifyPropertyChanged("RemainTime"); }
        }

        public String HintStr
        {
            get { return _hintStr; }
            set { _hintStr = value; notifyPropertyChanged("HintStr"); }
        }

        private void notifyPropertyChanged(String propertyName)
        {
            // The null-conditional call skips notification when there are no subscribers. The name
            // passed must match the property exactly, or bindings miss the update.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
