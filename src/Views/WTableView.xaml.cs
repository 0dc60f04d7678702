using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Views
{
    public partial class WTableView : UserControl
    {
        /// <summary>
        /// Kept so the view model can be built on Loaded; the constructor never creates one.
        /// </summary>
        private ISerialPortService _serialPortService;
        public WTableViewModel ViewModel { get; set; }
        private MainViewModel mainViewModel { get; set; }
        /// <summary>
        /// The view model starts null and is created on Loaded, so each load after an unload gets a
        /// fresh one.
        /// </summary>
        public WTableView(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            ViewModel = null;
            this.DataContext = ViewModel;
            mainViewModel = mainVM;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once while the control stays alive; the null check keeps
            // one view model per load cycle.
            if (ViewModel == null)
            {
                ViewModel = new WTableViewModel(_serialPortService, mainViewModel);
                this.DataContext = ViewModel;
            }
            // Checking this radio (energy set "2") after the view model exists raises
            // RadioButton_Checked, which pushes its set to it. If it is still checked from an
            // earlier load, no event comes, and the view model's default "2" already matches.
            SumRadioButton.IsChecked = true;
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                // Checked also fires while InitializeComponent runs, before a view model exists;
                // that call is skipped.
                if (radioButton.IsChecked == true && ViewModel != null)
                {
                    // The XAML Tag (energy set "1" or "2") is passed on, not the displayed Content.
                    ViewModel.checkTypeChange(radioButton.Tag.ToString());
                }
            }
        }

        /// <summary>
        /// Disposing here and nulling the reference makes the next Loaded build a new view model.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel?.Dispose();
            ViewModel = null;
            this.DataContext = null;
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
                string typeName = "w";
                // File names carry only a seconds timestamp, so two captures in the same second
                // share a name.
                string fileName = typeName + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                DataService.SaveBitmapSource(bitmap, typeName, fileName, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"截图失败: {ex.Message}");
            }
        }
        
    }
}
