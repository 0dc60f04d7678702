/*
 * Hosts the home screen and ties a HomeViewModel's lifetime to the control being shown. On Loaded
 * the view model is built from the serial port service and main view model and becomes the
 * DataContext. On Unloaded it is disposed and dropped, so each reload gets a fresh one.
 */
using System.Windows;
using System.Windows.Controls;
using Power_Quality_Analyser.ViewModels;

namespace Power_Quality_Analyser.Views
{
    public partial class HomeView : UserControl
    {
        public HomeViewModel ViewModel { get; set; }
        private ISerialPortService _serialPortService;
        private MainViewModel _mainViewModel;
        public HomeView(ISerialPortService serialPortService, MainViewModel viewModel)
        {
            InitializeComponent();
            _serialPortService = serialPortService;
            _mainViewModel = viewModel;
            // Bindings stay empty until Loaded creates the view model.
            ViewModel = null;
            this.DataContext = ViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null)
            {
                // 创建ViewModel
                ViewModel = new HomeViewModel(_serialPortService!, _mainViewModel);

                this.DataContext = ViewModel;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel?.Dispose();
            ViewModel = null;
            this.DataContext = null;
        }
    }
}
