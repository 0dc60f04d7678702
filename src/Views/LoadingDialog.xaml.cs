/*
 * Modal progress dialog owned by the main window. A caller sets a step count and calls ProgressAdd
 * once per finished step to advance the bar and the percentage text, and may reset both with
 * changeText for a new phase. A negative step count hides the bar and shows only the message.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// LoadingDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LoadingDialog : Window
    {
        private long ProgressMax;
        private string content;
        public LoadingDialog(string title, long max = 4, string content = "请等待数据传送，传送已完成")
        {
            InitializeComponent();
            this.Title = title;
            this.content = content;
            Owner = Application.Current.MainWindow;
            ProgressText.Text = content + "0%";
            ProgressMax = max;
            ProgressBar.Maximum = max;
            if (max < 0)
            {
                ProgressText.Text = content;
                ProgressBar.Visibility = Visibility.Hidden;
            }
        }

        public void ProgressAdd()
        {
            // Marshals to the UI thread so worker threads can report progress. With max 4, the
            // third call moves the value to 3 and shows the content plus floor(3/4*100) = 75%.
            Application.Current.Dispatcher.Invoke(() =>
            {
                double currentValue = ProgressBar.Value;
                ProgressBar.Value = currentValue + 1;
                ProgressText.Text = $"{content}{Math.Floor((currentValue + 1) / ProgressMax * 100)}%";
            });
        }

        /// <summary>
        /// Touches controls directly, so call it on the UI thread; it restarts the bar at zero.
        /// </summary>
        public void changeText(string content, long max = 4)
        {
            ProgressMax = max;
            ProgressBar.Maximum = max;
            ProgressBar.Value = 0;
            this.content = content;
            ProgressText.Text = content + "0%";
            if (max < 0)
            {
                ProgressText.Text = content;
                ProgressBar.Visibility = Visibility.Hidden;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
