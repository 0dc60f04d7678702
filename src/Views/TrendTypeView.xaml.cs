/*
 * Trend detail screen. A TrendTypeViewModel is built on Loaded from the parent TrendViewModel and
 * handles the commands. Each of the two group buttons appends the two-digit number typed in its
 * paired text box to the button's caption and passes the result to ButtonClickCommand. A capture
 * button saves a bitmap of the enclosing window.
 */
using Power_Quality_Analyser.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// TrendTypeView.xaml 的交互逻辑
    /// </summary>
    public partial class TrendTypeView : UserControl
    {
        public TrendViewModel TrendVM { get; set; }
        public TrendTypeViewModel ViewModel { get; set; }
        public TrendTypeView(TrendViewModel VM)
        {
            InitializeComponent();
            TrendVM = VM;
            ViewModel = null;
            this.DataContext = ViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Lazy creation means a reload after Unloaded builds a fresh view model, since
            // Unloaded disposes and drops the old one.
            if (ViewModel == null)
            {
                // 创建ViewModel
                ViewModel = new TrendTypeViewModel(TrendVM);

                this.DataContext = ViewModel;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel?.Dispose();
            ViewModel = null;
            this.DataContext = null;
        }

        //组合按钮
        private void Button0_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                string groupName = button.Content.ToString()!;
                // Text that is not an integer sends nothing. A caption of "A" with text 7 sends
                // "A07", while 123 keeps all three digits as "A123".
                if (int.TryParse(Xiebo0Num.Text, out int value))
                {
                    ViewModel.ButtonClickCommand.Execute(groupName + value.ToString("00")); // 实际处理逻辑
                }
            }
        }
        //组合按钮
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                string groupName = button.Content.ToString()!;
                // Same as Button0_Click, but reads its number from Xiebo1Num.
                if (int.TryParse(Xiebo1Num.Text, out int value))
                {
                    ViewModel.ButtonClickCommand.Execute(groupName + value.ToString("00")); // 实际处理逻辑
                }
            }
        }

        private void CaptureButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window parentWindow = Window.GetWindow(this);
                if (parentWindow == null)
                {
                    Console.WriteLine("无法找到父窗口");
                    return;
                }
                var bitmap = DataService.CaptureWindow(parentWindow);
                string filename = "trend" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                DataService.SaveBitmapSource(bitmap, "trend", filename, true, false);
            }
            catch (Exception ex)
            {
                // Unlike the transient record view, a failed capture is only written to the
                // console.
                Console.WriteLine("截图失败: " + ex.Message);
            }
        }
    }
}
