/*
 * Main window shell that restores the saved data folder into Utils.defaultPath and creates
 * MainViewModel as its DataContext. It forwards Loaded and tree selection changes to that view
 * model and disposes the view model when the window closes.
 */
using OxyPlot;
using OxyPlot.Series;
using Power_Quality_Analyser.ViewModels;
using System.ComponentModel;
using System.Dynamic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Timer = System.Timers.Timer;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 主视图模型，用于控制主窗口的数据和业务逻辑。
        /// </summary>
        public MainViewModel ViewModel { get; }

        /// <summary>
        /// 构造函数，初始化主窗口和视图模型。
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // 恢复用户设置的文件夹路径
            string savedPath = Properties.Settings.Default.DefaultPath;
            // Only the parent folder of the saved path has to exist: a saved C:\Data\Out is
            // accepted when C:\Data exists. Otherwise the built-in default stays in place.
            if (!string.IsNullOrEmpty(savedPath) && Directory.Exists(Path.GetDirectoryName(savedPath)))
            {
                Utils.defaultPath = savedPath;
            }

            // The view model is created after the path is restored, so Utils.defaultPath is
            // already set when MainViewModel is constructed.
            ViewModel = new MainViewModel();
            this.DataContext = ViewModel;
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Dispose runs on every closing request, before base.OnClosing raises the Closing
            // event.
            ViewModel.Dispose();
            base.OnClosing(e);
        }
        /// <summary>
        /// 导航树选中项变化事件，根据选中的树节点内容进行导航。
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">事件参数</param>
        private void NavigationTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue != null)
            {
                // Selected items are expected to be TreeItem; any other object gives null here,
                // and the Content access below then throws.
                var item = e.NewValue as TreeItem;
                //根据选中的TreeItem 动态的显示 拥有子类型的参数
                if (item.Content != null && e.NewValue != e.OldValue)
                {
                    // Nodes whose Content is null are not navigated to, and neither is a
                    // reselection of the same item.
                    ViewModel.navigationViewModel.NavigateTo(item);
                }
            }
        }
        /// <summary>
        /// 窗口加载完成事件，初始化相关运行参数。
        /// </summary>
        /// <param name="sender">事件源</param>
        /// <param name="e">事件参数</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.OnWindowLoaded();
        }
    }
}
