/*
 * Hosts the live inrush screen. The serial port service and main view model passed to the
 * constructor are kept and used to build an InrushViewModel on each load. That view model is
 * disposed on unload, and a button saves a screenshot of the containing window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Views
{
    public partial class InrushView : UserControl
    {
        private ISerialPortService _serialPortService;
        public InrushViewModel ViewModel { get; set; }
        public MainViewModel mainViewModel;
        public InrushView(ISerialPortService serialPortService,MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            ViewModel = null;//这里默认为空是防止每次界面不会重新绘制
            this.DataContext = ViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                // A view model is built only when none exists, so a repeated Loaded with no
                // Unloaded between keeps the current one.
                ViewModel = new InrushViewModel(_serialPortService, mainViewModel);
                this.DataContext = ViewModel;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Disposing and clearing here means the next load attaches a fresh view model to the
            // same services.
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
                string typeName = "inrush";
                string fileName = typeName + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                DataService.SaveBitmapSource(bitmap, typeName, fileName, true);
            }
            catch (Exception ex)
            {
                // Failures reach only the console, and the user sees nothing.
                Console.WriteLine($"截图失败: {ex.Message}");
            }
        }
    }
}
