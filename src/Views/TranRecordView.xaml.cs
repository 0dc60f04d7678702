/*
 * Transient record detail screen. A TranRecordViewModel is built on Loaded from a
 * TransientViewModel and generates data for whichever list entry is selected. Two move buttons
 * repeat a large move while held, and a capture button saves a bitmap of the enclosing window.
 * Both move buttons share one thread-pool timer whose ticks run the move on the UI thread; the
 * mouse-down handlers start it, and the mouse-up handlers and Unloaded dispose it.
 */
using Power_Quality_Analyser.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Power_Quality_Analyser.Views
{
    public partial class TranRecordView : UserControl
    {
        public TransientViewModel transientViewModel;
        public TranRecordViewModel ViewModel { get; set; }
        /// <summary>
        /// Shared by both move buttons; its ticks run on a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Threading.Timer? moveTimer;
        /// <summary>
        /// Set on mouse-down and cleared on mouse-up; a tick that sees it false disposes the timer.
        /// </summary>
        bool IsLeftDown = false;
        bool IsRightDown = false;

        public TranRecordView(TransientViewModel transientVM)
        {
            InitializeComponent();
            ViewModel = null;
            this.DataContext = ViewModel;
            transientViewModel = transientVM;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                // 创建ViewModel
                ViewModel = new TranRecordViewModel(transientViewModel);
                this.DataContext = ViewModel;
                // Selecting index 0 raises SelectionChanged, so listBox_SelectionChanged generates
                // data for the first entry without a click.
                if (ViewModel.optionType.Count > 0)
                {
                    listBox.SelectedIndex = 0;
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            //清理资源
            moveTimer?.Dispose();
            moveTimer = null;
            ViewModel?.Dispose();
            ViewModel = null;
            this.DataContext = null;
            // A TransientViewModel built by an import has no TransientView to unhook it from the
            // serial port; after a TransientView it is already unhooked and this does nothing.
            transientViewModel?.Dispose();
        }

        private void listBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // The entry's text chooses what GenerateData builds.
                ViewModel.GenerateData(e.AddedItems[0].ToString()!);
            }
        }

        private void LeftMoveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsLeftDown = true;
            // The first tick comes 500 ms after the press, then one each second, so a press
            // shorter than 500 ms runs no timed move. Holding for 2.6 s gives ticks at 0.5, 1.5
            // and 2.5 s, which is three moves of 20.
            moveTimer = new System.Threading.Timer(s =>
            {
                // Read once: a mouse-up on the UI thread may null the field during this tick.
                var timer = moveTimer;
                if (timer != null)
                {
                    if (!IsLeftDown)
                    {
                        timer.Dispose();
                        moveTimer = null;
                        return;
                    }
                    // The enabled state is read from LeftMoveCommand, but the action run is
                    // LeftBigMoveCommand with 20. Invoke blocks the tick until the UI thread has
                    // run it.
                    if (ViewModel?.LeftMoveCommand?.CanExecute(null) == true)
                    {
                        Dispatcher.Invoke(() => ViewModel?.LeftBigMoveCommand.Execute(20));
                    }
                }
            }, null, 500, 1000);
        }

        private void LeftMoveButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsLeftDown = false;
            // Stops repeats at once; a tick already under way sees the cleared flag and stops.
            moveTimer?.Dispose();
            moveTimer = null;
        }

        private void RightMoveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsRightDown = true;
            moveTimer = new System.Threading.Timer(s =>
            {
                // Read once: a mouse-up on the UI thread may null the field during this tick.
                var timer = moveTimer;
                if (timer != null)
                {
                    if (!IsRightDown)
                    {
                        timer.Dispose();
                        moveTimer = null;
                        return;
                    }
                    if (ViewModel?.RightMoveCommand?.CanExecute(null) == true)
                    {
                        Dispatcher.Invoke(() => ViewModel?.RightBigMoveCommand.Execute(20));
                    }
                }
            }, null, 500, 1000);
        }

        private void RightMoveButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsRightDown = false;
            moveTimer?.Dispose();
            moveTimer = null;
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
                // The name is the prefix plus local time to the second; a failure in capture or
                // save is shown in a message box.
                string filename = "tran" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                DataService.SaveBitmapSource(bitmap, "tran", filename, true, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("截图失败: " + ex.Message);
            }
        }
    }
}
