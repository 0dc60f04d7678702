using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// AlarmView.xaml 的交互逻辑
    /// </summary>
    public partial class AlarmView : UserControl,IParameterReceiver
    {
        /// <summary>
        /// Created on the first Loaded, not in the constructor, and disposed and cleared on
        /// Unloaded, so it is null before loading and after unloading.
        /// </summary>
        public AlarmViewModel ViewModel { get; set; }
        private ISerialPortService _serialPortService;
        LoadData navParamData;
        public MainViewModel mainViewModel;
        public AlarmView(ISerialPortService serialPortService,MainViewModel mainVM)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            mainViewModel = mainVM;
            ViewModel = null; // 先设置为 null
            this.DataContext = ViewModel; // 之后初始化

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 确保在 Loaded 事件中初始化 ViewModel
            if (ViewModel == null)
            {
                // Building the view model here means a view that is unloaded and loaded again gets
                // a fresh instance after the old one was disposed.
                ViewModel = new AlarmViewModel(_serialPortService,mainViewModel);
                this.DataContext = ViewModel; // 设置 DataContext
                // 检查是否需要加载数据
                if (navParamData!=null&&navParamData.alarmData.Count > 0)
                {
                    ViewModel.recodeData = navParamData.alarmData;
                    ViewModel.IsCount = true;
                    // Export is turned off while showing records that came in as a navigation
                    // parameter.
                    ExportButton.IsEnabled = false;
                }
                // Selecting "All" pages the records (imported ones too) and shows page 1.
                listBox.SelectedIndex = 0; // 设置初始选中项
                PagesNum.SelectedIndex = 0;
            }
        }

        private void listBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count>0)
            {
                string typeName= e.AddedItems[0].ToString();
                // Cleared first: a page number also in the new Pages stays selected without a
                // SelectionChanged, so selecting page 1 below would not refresh the table.
                PagesNum.SelectedIndex = -1;
                ViewModel.getPages(typeName);
                PagesNum.SelectedIndex = 0;
            }
        }

        private void PagesNum_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Page selections are ignored while the current type has no records.
            if (e.AddedItems.Count > 0 && ViewModel.currentTypeList.Count >0)
            {
                string typeName =(string) listBox.SelectedValue;
                // The cast assumes the combo box items are boxed ints; any other item type throws
                // here.
                int page = (int)(e.AddedItems[0]);
                
                ViewModel.getRecord(page,typeName);
            }
        }


        private void proButton_Click(object sender, RoutedEventArgs e)
        {
            // Clamped at zero so the previous-page button never selects index -1.
            PagesNum.SelectedIndex = (PagesNum.SelectedIndex - 1) < 0 ? 0 : PagesNum.SelectedIndex - 1;
            
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            // Stays on the last page (index Items.Count - 1) instead of moving past the end.
            PagesNum.SelectedIndex = PagesNum.SelectedIndex + 1 > PagesNum.Items.Count - 1 ? PagesNum.SelectedIndex: PagesNum.SelectedIndex + 1;
        }

        private void PagesNum_TextInput(object sender, TextCompositionEventArgs e)
        {
            int page;
            // TextInput delivers only the newly typed characters, so the whole page number is
            // read from the box's text.
            if (int.TryParse(PagesNum.Text, out page))
            {
                if (PagesNum.Items.Contains(page) && ViewModel.currentTypeList.Count > 0)
                {
                    string typeName = (string)listBox.SelectedValue;
                    ViewModel.getRecord(page, typeName);

                }
            }
        }
        // 屏幕截图并保存
        private void CaptureButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 获取包含此 UserControl 的父窗口
                Window parentWindow = Window.GetWindow(this);
                // The control may not be hosted in a window yet; capture is skipped rather than
                // failing.
                if (parentWindow == null)
                {
                    Console.WriteLine("无法找到父窗口");
                    return;
                }

                // 捕获整个窗口
                var bitmap = DataService.CaptureWindow(parentWindow);

                // 自动生成带日期的文件名
                string fileName = "alarm" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                DataService.SaveBitmapSource(bitmap, "alarm", fileName);

            }
            catch (Exception ex)
            {
                MessageBox.Show("截图失败: " + ex.Message);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clearing DataContext after disposing stops bindings from reaching the disposed view
            // model.
            ViewModel?.Dispose(); // 调用 ViewModel 的 Dispose 方法
            ViewModel = null; // 清理 ViewModel 引用
            this.DataContext = null; // 清理 DataContext
        }

        #region 视图传参
        public void ReceiveParameter(object parameter)
        {
            navParamData = (LoadData)parameter;
        }
        #endregion
    }
}
