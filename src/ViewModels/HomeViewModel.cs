/*
 * Home screen view model that shows a loading indicator with a countdown when a serial packet
 * starting with 0xF0 arrives. The constructor subscribes to the serial service's DataReceived
 * event and sets RefreshVisible once from the main view model's isRefresh flag. Each start packet
 * replaces any running timer. The timer lowers Second by 0.5 on each tick and hides the indicator
 * when it ends. Dispose and Cleanup both unsubscribe and stop the timer; Cleanup also drops its
 * references.
 */
using System.Threading;
using System.Windows;

namespace Power_Quality_Analyser.ViewModels
{
    public class HomeViewModel:ViewModelBase,ICleanable
    {


        private ISerialPortService? _serialPortService; // 内部维护引用，创建时注入，不使用单例单次引用。
        public string Second { get => _second; set => SetProperty(ref _second, value); }

        private string _second = "5.0";
        public MainViewModel? mainViewModel;
        private Timer? _countdownTimer;
        public HomeViewModel(ISerialPortService serialPortService, MainViewModel mainViewModel)
        {
            _serialPortService = serialPortService;
            this.mainViewModel = mainViewModel;

            // 订阅“串口数据已接收”事件。
            _serialPortService.DataReceived += OnHomeDataReceived;
            // RefreshVisible is chosen only here, so a later change to isRefresh does not update
            // it.
            if (mainViewModel.isRefresh)
            {
                RefreshVisible = Visibility.Visible;
            }
            else
            {
                RefreshVisible = Visibility.Collapsed;
            }
        }
        public Visibility LoadingVisible { get => _loadingVisible; set => SetProperty(ref _loadingVisible, value); }
        public Visibility RefreshVisible { get => _refreshVisible; set => SetProperty(ref _refreshVisible, value); }

        private Visibility _loadingVisible = Visibility.Collapsed;
        private Visibility _refreshVisible = Visibility.Collapsed;
        private void OnHomeDataReceived(object? sender, byte[] data)
        {
            // Only a packet whose first byte is 0xF0 starts the countdown; other packets are
            // ignored.
            if(data[0] == 0xF0)
            {
                LoadingVisible = Visibility.Visible;
                // A new start packet stops the running countdown and starts again from "5.0".
                _countdownTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _countdownTimer?.Dispose();
                Second = "5.0";
                // The first tick comes after 1000 ms and later ticks every 500 ms. From "5.0", ten
                // ticks reach "0.0" at 5500 ms, and the eleventh tick, at 6000 ms, hides the
                // indicator.
                _countdownTimer = new Timer(s =>
                {
                    // Second holds a string formatted "0.0", so each tick parses it back to a
                    // number before subtracting.
                    if (float.Parse(Second) != 0)
                    {
                        Second = (float.Parse(Second) - 0.5).ToString("0.0");
                        // The countdown ends early, right after this tick's decrement, once
                        // ShowSelect is false and NoHandshake is true.
                        if (!mainViewModel.ShowSelect && mainViewModel.NoHandshake)
                        {
                            LoadingVisible = Visibility.Collapsed;
                            _countdownTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            _countdownTimer.Dispose();
                            _countdownTimer = null;
                            return;
                        } 
                    }
                    else
                    {
                        LoadingVisible = Visibility.Collapsed;
                        _countdownTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        _countdownTimer.Dispose();
                        _countdownTimer = null;
                    }
                }, null, 1000,500);

            }
        }

        /// <summary>
        /// Unlike Cleanup, this leaves the fields set and does not clear _countdownTimer.
        /// </summary>
        public void Dispose()
        {
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnHomeDataReceived;
            }

            // 停止并释放计时器
            _countdownTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _countdownTimer?.Dispose();
        }

        /// <summary>
        /// 清理所有资源，包括事件订阅，防止内存泄漏。
        /// </summary>
        public void Cleanup()
        {
            // 1. 移除主要的事件订阅
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnHomeDataReceived;
                _serialPortService = null;
            }

            // 释放对主视图模型的引用
            mainViewModel = null;

            _countdownTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _countdownTimer?.Dispose();
            _countdownTimer = null;
        }
    }
}
