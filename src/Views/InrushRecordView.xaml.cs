/*
 * Code-behind for a recorded inrush view, which builds an InrushRecordViewModel from the parent
 * InrushViewModel on load and disposes it on unload, so each load starts fresh. Radio buttons and
 * the list box choose what data the view model generates. Holding a move button repeats large
 * moves from a timer. The two zoom buttons swap the option list between LineTypeOption and
 * peakTypeOption at set spans, and a capture button saves a screenshot of the whole window.
 */
using Power_Quality_Analyser.ViewModels;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Power_Quality_Analyser.Views
{
    public partial class InrushRecordView : UserControl
    {
        public InrushRecordViewModel ViewModel { get; set; }
        /// <summary>
        /// Kept from the constructor so that every load can build a new record view model from it.
        /// </summary>
        InrushViewModel inrushViewModel;
        /// <summary>
        /// Both move buttons share this one timer, and a mouse-up on either disposes and clears it.
        /// </summary>
        System.Threading.Timer moveTimer;
        bool IsLeftDown;
        bool IsRightDown;
        public InrushRecordView(InrushViewModel VM)
        {
            InitializeComponent();
            // The view model is created in UserControl_Loaded, so DataContext stays null until the
            // control loads.
            ViewModel = null;
            this.DataContext = ViewModel;
            inrushViewModel = VM;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                ViewModel = new InrushRecordViewModel(inrushViewModel);
                this.DataContext = ViewModel;
                // Selecting the first option raises listBox_SelectionChanged, which generates its
                // data; with no options nothing is generated here.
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

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                // The null check skips Checked events that arrive before Loaded has built the view
                // model. The button's Content text names the type.
                if (radioButton.IsChecked == true && ViewModel != null)
                {
                    ViewModel.checkTypeChange(radioButton.Content.ToString());
                    // Going back to the first item regenerates data for the new type through
                    // listBox_SelectionChanged when the selection changes.
                    listBox.SelectedIndex = 0;
                }
            }
        }
        private void listBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // AddedItems is empty when the selection is cleared, so nothing is generated then. The
            // item's ToString text is the key.
            if (e.AddedItems.Count > 0)
            {
                ViewModel.GenerateData(e.AddedItems[0].ToString());
            }
        }



        private void LeftMoveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsLeftDown = true;
            // The first tick comes after 500 ms, then one every 1000 ms on a thread-pool thread; a
            // 3 s hold ticks at 0.5, 1.5 and 2.5 s, making three moves of 20.
            moveTimer = new System.Threading.Timer(o =>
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
                    if (ViewModel?.LeftMoveCommand?.CanExecute(null) == true)
                    {
                        // Dispatcher.Invoke runs the move on the UI thread and blocks this tick
                        // until it finishes.
                        Dispatcher.Invoke(() => ViewModel?.LeftBigMoveCommand.Execute(20));
                    }
                }
            }, null, 500, 1000);
        }

        private void LeftMoveButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsLeftDown = false;
            moveTimer?.Dispose();
            moveTimer = null;
        }

        private void RightMoveButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            IsRightDown = true;
            // Same pattern as the left button, driving RightBigMoveCommand with a step of 20.
            moveTimer = new System.Threading.Timer(o =>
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

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only in PEAK mode with MaxValue − MinValue exactly 256 and no wave shown does
            // zoom-in swap to LineTypeOption[LType] and multiply MaxZoomFactor by 32, so 4 becomes
            // 128; otherwise it just zooms.
            if (this.ViewModel.checkType == "PEAK" && this.ViewModel.MaxValue - this.ViewModel.MinValue == 256 && !this.ViewModel.showWave)
            {
                this.ViewModel.OptionType = this.ViewModel.LineTypeOption[this.ViewModel.LType];
                this.ViewModel.MaxZoomFactor = this.ViewModel.MaxZoomFactor * 32;
                this.ViewModel.ZoomInCommand.Execute(null);
                // Selecting the first option generates data through listBox_SelectionChanged; with
                // no options, data for "L1" is generated directly.
                if (listBox.Items.Count > 0)
                {
                    listBox.SelectedIndex = 0;
                }
                else
                {
                    this.ViewModel.GenerateData("L1");
                }
            }
            else
            {
                this.ViewModel.ZoomInCommand.Execute(null);
            }
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors zoom-in: at span 32 with the wave shown it restores peakTypeOption[LType]
            // and divides MaxZoomFactor by 32, so 128 returns to 4.
            if (this.ViewModel.checkType == "PEAK" && this.ViewModel.MaxValue - this.ViewModel.MinValue == 32 && this.ViewModel.showWave)
            {
                this.ViewModel.OptionType = this.ViewModel.peakTypeOption[this.ViewModel.LType];
                this.ViewModel.MaxZoomFactor = this.ViewModel.MaxZoomFactor / 32;
                this.ViewModel.ZoomOutCommand.Execute(null);
                listBox.SelectedIndex = 0;
            }
            else
            {
                this.ViewModel.ZoomOutCommand.Execute(null);
            } 
        }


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
                string typeName = "inrush";
                // The name is the type plus local time to the second, so two captures within one
                // second get the same name.
                string fileName = typeName + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                DataService.SaveBitmapSource(bitmap, typeName, fileName, true);
            }
            catch (Exception ex)
            {
                // Unlike the other capture handlers, this one shows failures in a message box.
                MessageBox.Show($"截图失败: {ex.Message}");
            }
        }

    }
}
