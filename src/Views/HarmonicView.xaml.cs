using System;
using System.Threading;
using System.Windows.Controls;
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// HarmonicView.xaml 的交互逻辑
    /// </summary>
    public partial class HarmonicView : UserControl
    {
        private ISerialPortService _serialPortService;

        public HarmonicView(ISerialPortService serialPortService,MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            // The view model is built in Loaded, not here, so each load after an Unloaded gets a
            // fresh instance.
            ViewModel = null;
            this.DataContext = ViewModel;

            mainViewModel = mainVM;
        }


        public HarmViewModel ViewModel { get; set; }

        private MainViewModel mainViewModel { get; set; }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

            // 只有在ViewModel为空时才创建新的实例
            if (ViewModel == null)
            {
                // Unloaded disposes and nulls the view model, so this branch runs again on every
                // reload, not just the first.
                ViewModel = new HarmViewModel(_serialPortService, mainViewModel);
                this.DataContext = ViewModel;
            }

            // When options exist, selecting "L1" raises SelectionChanged, which calls
            // GenerateData. With no options there is nothing to select, so data for "L1" is
            // generated directly.
            if (ViewModel.OptionType.Count > 0)
            {
                listBox.SelectedValue = "L1";
            }
            else
            {
                ViewModel.GenerateData("L1");
            }

            // This must come after the view model exists (checking the button raises
            // RadioButton_Checked, which does nothing while ViewModel is null) and after a
            // channel group is chosen: offline, checkTypeChange draws that group at once.
            VRadioButton.IsChecked = true;


        }


        private void listBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // Only added items are used. A selection that is only cleared leaves the current
                // data in place.
                ViewModel.GenerateData(e.AddedItems[0].ToString());
            }

        }

        private void RadioButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is RadioButton rb)
            {
                if (rb.IsChecked == true && ViewModel != null)
                {
                    string type = rb.Tag.ToString();
                    // 滚动到相应位置
                    switch (type)
                    {
                        case "0": // 线电压数据
                                  // 确保在UI线程中执行滚动操作
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                new Action(() =>
                                {
                                    // The guard needs strictly more rows than the target index.
                                    // For example, with 102 rows or fewer, index 102 does not
                                    // exist and no scroll happens.
                                    if (dataGrid.Items.Count > 102)
                                    {
                                        dataGrid.ScrollIntoView(dataGrid.Items[102]);
                                    }
                                }));
                            break;

                        case "1": // 相电压数据
                                  // 确保在UI线程中执行滚动操作
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                new Action(() =>
                                {
                                    if (dataGrid.Items.Count > 0)
                                    {
                                        dataGrid.ScrollIntoView(dataGrid.Items[0]);
                                    }
                                }));
                            break;

                        case "2": // 电流数据
                                    // 确保在UI线程中执行滚动操作
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                new Action(() =>
                                {
                                    // Scrolls to row 51 only when the grid holds at least 52 rows.
                                    if (dataGrid.Items.Count > 51)
                                    {
                                        dataGrid.ScrollIntoView(dataGrid.Items[51]);
                                    }
                                }));
                            break;

                        case "3": // 功率数据
                                    // 确保在UI线程中执行滚动操作
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                                new Action(() =>
                                {
                                    // Scrolls to row 153 only when the grid holds at least 154
                                    // rows.
                                    if (dataGrid.Items.Count > 153)
                                    {
                                        dataGrid.ScrollIntoView(dataGrid.Items[153]);
                                    }
                                }));
                            break;

                    }


                    // 通知ViewModel图形类型已改变
                    ViewModel.checkTypeChange(type);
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
                // The callback runs on a thread-pool thread, not the UI thread. It rechecks the
                // flag because mouse-up can happen between ticks.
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
                            // Each tick moves by a step of 10.
                            // The move redraws the chart, so it runs on the UI thread, where Unloaded
                            // also nulls ViewModel.
                            this.Dispatcher.BeginInvoke(new Action(() => ViewModel?.LeftBigMoveCommand.Execute(10)));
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
            IsLeftDown = false;
            // Stops further ticks. The flag was cleared first, so a tick already in progress also
            // sees the release.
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
                            // Each tick moves right by a step of 10.
                            // The move redraws the chart, so it runs on the UI thread, where Unloaded
                            // also nulls ViewModel.
                            this.Dispatcher.BeginInvoke(new Action(() => ViewModel?.RightBigMoveCommand.Execute(10)));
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
            // Clears the flag before disposing, so a tick already running takes the stop branch.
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
                // 获取HarmonicView的父窗口
                var parentWindow = System.Windows.Window.GetWindow(this);
                // A control not hosted in a window has no window to capture, so it stops here
                // without saving.
                if (parentWindow == null)
                {
                    Console.WriteLine("无法找到父窗口");
                    return;
                }

                // 调用截取方法
                var screenshot = DataService.CaptureWindow(parentWindow);

                // 使用默认的文件名模式（基于时间戳）
                string fileName = "harm" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // 保存截图
                DataService.SaveBitmapSource(screenshot, "harm", fileName, true, false);

            }
            catch (Exception ex)
            {

                System.Windows.MessageBox.Show("截图失败: " + ex.Message, "提示");
            }
        }


    }
}
