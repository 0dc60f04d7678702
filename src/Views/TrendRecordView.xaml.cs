/*
 * Code-behind for a recorded trend view, which builds a TrendRecordViewModel from the
 * TrendTypeViewModel on load and disposes it on unload. The list box picks the series passed to
 * GenerateData, and holding a move button repeats small moves from a timer. The sum and max
 * buttons are toggles whose state lives in the button background, where null means off. Zooming
 * turns the sum off, and a capture button saves a screenshot of the window.
 */
using Microsoft.Win32;
using Power_Quality_Analyser.ViewModels;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Power_Quality_Analyser.Views
{
    public partial class TrendRecordView : UserControl
    {
        public TrendRecordViewModel ViewModel { get; set; }
        TrendTypeViewModel model;
        /// <summary>
        /// Shared by both move buttons; each press replaces it with a new timer.
        /// </summary>
        System.Threading.Timer moveTimer;
        bool IsLeftDown;
        bool IsRightDown;
        public TrendRecordView(TrendTypeViewModel VM)
        {
            InitializeComponent();
            ViewModel = null;
            this.DataContext = ViewModel;
            model = VM;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                ViewModel = new TrendRecordViewModel(model);
                this.DataContext = ViewModel;
                // Selecting the first option generates its data through listBox_SelectionChanged.
                if (ViewModel.OptionType.Count > 0)
                {
                    listBox.SelectedIndex = 0;
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel?.Dispose();
            ViewModel = null;
            this.DataContext = null;
        }
        /// <summary>
        /// Nothing is generated when the selection is cleared.
        /// </summary>
        private void listBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                ViewModel.GenerateData(e.AddedItems[0].ToString());
            }
        }


        private void LeftMoveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsLeftDown = true;
            System.Threading.Timer own = null;
            // A press waits 1000 ms, then ticks every 50 ms, so a 2 s hold gives one step at 1 s
            // and about twenty more in the following second.
            moveTimer = own = new System.Threading.Timer(o =>
            {
                // The callback can still run after MouseUp has disposed the timer; the null and
                // flag checks stop it from moving further. It disposes only its own timer, never
                // one that a later press of the other button put in moveTimer.
                if (moveTimer != null)
                {
                    if (!IsLeftDown)
                    {
                        own.Dispose();
                        Interlocked.CompareExchange(ref moveTimer, null, own);
                        return;
                    }
                    if (ViewModel?.LeftMoveCommand?.CanExecute(null) == true)
                    {
                        // The move runs directly on the timer's thread-pool thread, with no
                        // dispatcher.
                        ViewModel.LeftMoveCommand.Execute(null);
                    }
                }
            }, null, 1000, 50);
        }

        private void LeftMoveButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsLeftDown = false;
            // Disposing stops further ticks; a tick already running is stopped by the cleared flag
            // instead.
            moveTimer?.Dispose();
            moveTimer = null;
        }

        private void RightMoveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsRightDown = true;
            System.Threading.Timer own = null;
            // Same as the left button, using IsRightDown and RightMoveCommand.
            moveTimer = own = new System.Threading.Timer(o =>
            {
                if (moveTimer != null)
                {
                    if (!IsRightDown)
                    {
                        own.Dispose();
                        Interlocked.CompareExchange(ref moveTimer, null, own);
                        return;
                    }
                    if (ViewModel?.RightMoveCommand?.CanExecute(null) == true)
                    {
                        ViewModel.RightMoveCommand.Execute(null);
                    }
                }
            }, null, 1000, 50);
        }

        private void RightMoveButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsRightDown = false;
            moveTimer?.Dispose();
            moveTimer = null;
        }
        #region 求和功能
        private void SumButton_Click(object sender, RoutedEventArgs e)
        {
            // A non-null background means the sum is on, so this branch turns it off, hides it and
            // clears it.
            if (SumButton.Background != null)
            {
                SumButton.Background = null;
                ViewModel.IsClickSum = false;
                ViewModel.IsSumVisibel = Visibility.Collapsed;
                ViewModel.clearSum();
            }
            else
            {
                // The highlight brush marks the toggle as on, and the sum values are computed at
                // once.
                SumButton.Background = new SolidColorBrush(Color.FromArgb(255, 253, 246, 68));
                ViewModel.IsClickSum = true;
                ViewModel.IsSumVisibel = Visibility.Visible;
                ViewModel.getSumXYValue(); 
            }
        }
        #endregion 求和功能
        private void CaptureButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 获取主窗口
                Window parentWindow = Window.GetWindow(this);
                if (parentWindow == null)
                {
                    Console.WriteLine("无法找到父窗口");
                    return;
                }

                // 捕获整个窗口
                BitmapSource bitmap = DataService.CaptureWindow(parentWindow);

                // 保存文件
                string typeName = "trend";
                string fileName = typeName + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                DataService.SaveBitmapSource(bitmap, typeName, fileName, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"截图失败: {ex.Message}");
            }
        }

        private void ZoomButton_Click(object sender, RoutedEventArgs e)
        {
            // Zooming always turns the sum toggle off, but the sum is cleared only when the view
            // model reports one.
            SumButton.Background = null;
            ViewModel.IsClickSum = false;
            ViewModel.IsSumVisibel = Visibility.Collapsed;
            if (ViewModel.HaveSum)
            {
                ViewModel.clearSum();
            }
        }

        private void MaxButton_Click(object sender, RoutedEventArgs e)
        {
            // The same background-as-state toggle as the sum button, here driving IsClickMax.
            if (MaxButton.Background != null)
            {
                MaxButton.Background = null;
                ViewModel.IsClickMax = false;
            }
            else
            {
                MaxButton.Background = new SolidColorBrush(Color.FromArgb(255, 253, 246, 68));
                ViewModel.IsClickMax = true;
            }
            // Data is regenerated at once so the max setting takes effect. The selected list item
            // names the series, or "L1" when there are no options.
            if(ViewModel.OptionType.Count > 0)
            {
                ViewModel.GenerateData(listBox.SelectedValue.ToString());
            } else
            {
                ViewModel.GenerateData("L1");
            }
        }
    }
}
