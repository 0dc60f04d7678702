using System;
using System.Threading;
using System.Windows.Controls;
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// WaveformView.xaml 的交互逻辑
    /// </summary>
    public partial class WaveformView : UserControl
    {

        private ISerialPortService _serialPortService;

        public WaveformView(ISerialPortService serialPortService,MainViewModel mainVM)
		{
			InitializeComponent();
            _serialPortService = serialPortService;
            // As in the harmonic view, the view model is created in Loaded and is null until then.
            ViewModel = null;
            this.DataContext = ViewModel;

            mainViewModel = mainVM;
        }

        public WaveformViewModel ViewModel { get; set; }

        private MainViewModel mainViewModel { get; set; }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

            // 只有在ViewModel为空时才创建新的实例
            if (ViewModel == null)
            {
                // Unloaded disposes and nulls the view model, so each reload creates a new one
                // here.
                ViewModel = new WaveformViewModel(_serialPortService, mainViewModel);
                this.DataContext = ViewModel;
            }


            if (ViewModel.OptionType.Count > 0)
            {
                // Restores the view model's drawnType as the selection, which raises
                // SelectionChanged and so GenerateData.
                listBox.SelectedValue = ViewModel.drawnType;
            }
            else
            {
                ViewModel.GenerateData("L1");
            }


            // Must follow creation of the view model (RadioButton_Checked is ignored while
            // ViewModel is null) and the choice of a channel group: offline, checkTypeChange
            // draws the current group at once, and RadioButton_Checked keeps the selection.
            RMSRadioButton.IsChecked = true;

           
        }


        private void listBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                ViewModel.GenerateData(e.AddedItems[0].ToString());
            }

        }

        private void RadioButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is RadioButton rb)
            {
                if (rb.IsChecked == true && ViewModel != null)
                {

                    // The index is read before the type change so the same list entry can be
                    // selected again afterwards.
                    int currentSelect = listBox.SelectedIndex;

                    string type = rb.Tag.ToString();

                    // 通知ViewModel图形类型已改变
                    ViewModel.checkTypeChange(type);

                    if (currentSelect == -1)
                    {
                        // With nothing selected (-1), it falls back to the seventh entry. This
                        // needs at least seven options in the list.
                        listBox.SelectedIndex = 6;
                    }
                    else
                    {
                        listBox.SelectedIndex = currentSelect;
                    }
                }
            }
        }


        private void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // 清理资源
            // A move button still held when the page goes would leave its timer ticking.
            moveTimer?.Dispose();
            moveTimer = null;
            ViewModel?.Dispose();
            ViewModel = null;
            DataContext = null;
        }

        /// <summary>
        /// 左移按钮按下事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LeftMoveButton_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            IsLeftDown = true;
            // A press whose release was never seen leaves its timer here; it is stopped first.
            moveTimer?.Dispose();
            // 使用线程计时器
            moveTimer = new Timer(o =>
            {
                if (moveTimer != null)
                {
                    if (!IsLeftDown)
                    {
                        // The field is taken and cleared in one step: mouse-up on the UI thread
                        // may null it between the check above and this line.
                        Interlocked.Exchange(ref moveTimer, null)?.Dispose();
                    }
                    else
                    {
                        if (ViewModel?.LeftMoveCommand?.CanExecute(null) == true)
                        {
                            // Each tick moves by a step of 20, twice the step used in the harmonic
                            // view.
                            // The move redraws the chart, so it runs on the UI thread, where Unloaded
                            // also nulls ViewModel.
                            this.Dispatcher.BeginInvoke(new Action(() => ViewModel?.LeftBigMoveCommand.Execute(20)));
                        }

                    }
                }
            }, null, 500, 1000);
        }

        /// <summary>
        /// 左移按钮松开事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LeftMoveButton_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The flag is cleared before disposing so a tick already running stops itself.
            IsLeftDown = false;
            moveTimer?.Dispose();
            // 手动销毁moveTimer
            moveTimer = null;
        }



        /// <summary>
        /// 右移按钮按下事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RightMoveButton_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            IsRightDown = true;
            // A press whose release was never seen leaves its timer here; it is stopped first.
            moveTimer?.Dispose();
            // 使用线程计时器
            moveTimer = new Timer(o =>
            {
                if (moveTimer != null)
                {
                    if (!IsRightDown)
                    {
                        // The field is taken and cleared in one step: mouse-up on the UI thread
                        // may null it between the check above and this line.
                        Interlocked.Exchange(ref moveTimer, null)?.Dispose();
                    }
                    else
                    {
                        if (ViewModel?.RightMoveCommand?.CanExecute(null) == true)
                        {
                            // Each tick moves right by a step of 20.
                            // The move redraws the chart, so it runs on the UI thread, where Unloaded
                            // also nulls ViewModel.
                            this.Dispatcher.BeginInvoke(new Action(() => ViewModel?.RightBigMoveCommand.Execute(20)));
                        }
                    }
                }
            }, null, 500, 1000);
        }

        /// <summary>
        /// 右移按钮松开事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RightMoveButton_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            IsRightDown = false;
            moveTimer?.Dispose();

            // 手动销毁moveTimer
            moveTimer = null;
        }




        private System.Threading.Timer moveTimer;

        private bool IsLeftDown;

        private bool IsRightDown;

        private void CaptureButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // 获取WaveformView的父窗口
                var parentWindow = System.Windows.Window.GetWindow(this);
                // Without a hosting window there is nothing to capture, so it returns without
                // saving.
                if (parentWindow == null)
                {
                    Console.WriteLine("无法找到父窗口");
                    return;
                }

                // 调用截取方法
                var screenshot = DataService.CaptureWindow(parentWindow);

                // 使用默认的文件名模式（基于时间戳）
                string fileName = "wave"+DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // 保存截图
                DataService.SaveBitmapSource(screenshot, "wave", fileName, true, false);

            }
            catch (Exception ex)
            {

                System.Windows.MessageBox.Show("截图失败: " + ex.Message, "提示");
            }


        }

    }
}
