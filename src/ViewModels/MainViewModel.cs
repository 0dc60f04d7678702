/*
 * Drives a serial-connected instrument. It lets the user pick a port and baud rate, connects, and
 * sends a handshake. A thread-pool timer then sends the current request packet, `_dataToSend`, on
 * each tick. OnDataReceived parses replies by their first byte and either swaps in the next packet
 * or brings the next tick forward. After the handshake a start-up sequence reads device info and
 * then walks the record lists (trend, alarm count, transient, inrush, photo) until LoadingOver is
 * set, then moves to the waveform page. `_dataToSend`, `t_interval` and the
 * `isGetInfo`/`isRefresh` flags are shared by the UI thread, the timer thread and the receive
 * handler. A one-second UI clock offers to import saved files when no handshake arrives in time,
 * and other commands import files, export trend reports and change the data folder.
 */
using Microsoft.Win32;
using OxyPlot.Axes;
using Power_Quality_Analyser.Properties;
using Power_Quality_Analyser.Views;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Dispose stops both timers, unhooks the navigation and serial events, disconnects the port
    /// and then calls Cleanup. Once that has run, the instance cannot be used again.
    /// </summary>
    public class MainViewModel : ViewModelBase, ICleanable
    {
        //用于更新时间的计时器
        private DispatcherTimer _clockTimer;
        private string _windowTitle = "电能质量分析仪 V1.4";
        private string _currentTime = "";
        private string _statusMessage = "";
        /// <summary>
        /// Starts true and becomes false only when the handshake reply arrives. changeSend ignores
        /// page changes while it is true, so no page packet is set before the device has answered.
        /// </summary>
        private bool _noHandshake = true;
        private bool _isConnected = false;
        private bool _loadingOver = false;
        /// <summary>
        /// Gates the single import prompt in UpdateTime. ShowPortDialog sets it to true on each
        /// connection attempt. It goes false once the prompt is shown or a handshake reply arrives.
        /// </summary>
        public bool ShowSelect = true;
        bool _isSelectImport = false;
        /// <summary>
        /// Indexed by a byte of each trend list entry. Index 0 gives an empty name, which the trend
        /// parser counts as a harmonic group of 0 orders.
        /// </summary>
        private string[] xieboParams = { "", "Uh", "Vh", "Ah", "VAh" };
        /// <summary>
        /// Filled at most once per connection from the first device-info reply. It is replaced by a
        /// new dictionary on reconnect and by the imported colours on file import.
        /// </summary>
        public Dictionary<string, Color> LineColors = new Dictionary<string, Color>();
        /// <summary>
        /// These three lists are filled by the list-entry replies. Reconnect and refreshRecord give
        /// them new instances rather than clearing the old ones.
        /// </summary>
        public List<TranRecord> TranObjects = new List<TranRecord>();
        public List<PhotoRecord> PhotoObjects = new List<PhotoRecord>();
        public List<TrendRecord> TrendObjects = new List<TrendRecord>();
        /// <summary>
        /// Created in the constructor and passed on to the navigation view model and to every page
        /// view model built here, so all pages share one port.
        /// </summary>
        public readonly ISerialPortService _serialPortService;
        public ICommand WindowLoadedCommand { get; }
        public ICommand SendDataCommand { get; }
        public ICommand AppCloseCommand { get; }
        public ICommand ImportDataFileCommand { get; }
        public ICommand ResetTimeCommand { get; }
        public ICommand MenuClickCommand { get; }
        public ICommand refreshRecordCommand { get; }
        public ICommand ExportReportBtCommand { get; }

        /// <summary>
        /// Each read of this property builds a new RelayCommand; the commands in the constructor
        /// are created only once.
        /// </summary>
        public ICommand ChangeFolderCommand
        {
            get
            {
                return new RelayCommand(() =>
                {
                    ChangeFolder();
                });
            }
        }

        //数据发送的定时器
        private System.Threading.Timer _timer;
        /// <summary>
        /// The packet T_SendData sends on each tick; null means nothing is sent. The UI thread, the
        /// receive handler and the timer thread all replace it, and T_SendData also edits its bytes
        /// in place to walk the list ids.
        /// </summary>
        private byte[] _dataToSend;
        /// <summary>
        /// Holds 111 bytes of the last device-info reply, starting after the type byte, so
        /// setByte[k] equals data[k+1]. An import replaces it with the saved byteData.
        /// </summary>
        public byte[] setByte = new byte[111];
        //发送时间间隔
        private int t_interval;
        /// <summary>
        /// True from the handshake reply until the start-up walk ends in T_SendData. isRefresh
        /// plays the same role for a walk started by refreshRecord.
        /// </summary>
        private bool isGetInfo = false;
        public bool isRefresh = false;
        //视图传输数据
        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value);
        }
        public string CurrentTime
        {
            get => _currentTime;
            set => SetProperty(ref _currentTime, value);
        }
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }
        public bool IsConnected
        {
            get => _isConnected;
            set => SetProperty(ref _isConnected, value);
        }
        public bool LoadingOver
        {
            get => _loadingOver;
            set => SetProperty(ref _loadingOver, value);
        }
        public bool NoHandshake
        {
            get => _noHandshake;
            // IsHandshake is computed from this field, so its change is raised here by hand.
            set { SetProperty(ref _noHandshake, value); OnPropertyChanged("IsHandshake"); }
        }
        public bool IsSelectImport
        {
            get => _isSelectImport;
            set => SetProperty(ref _isSelectImport, value);
        }
        public bool IsHandshake
        {
            get => !NoHandshake;
        }
        //左侧导航栏菜单项
        public ObservableCollection<TreeItem> TreeItems { get; set; }
        private TreeItem _selectedItem;
        public TreeItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                // SetProperty reports whether the value changed, so re-selecting the same item
                // does not reset the polling packet.
                if (SetProperty(ref _selectedItem, value))
                {
                    //自定义任务
                    changeSend(value);
                }
            }
        }
        //设置导航栏菜单项
        public NavigationViewModel navigationViewModel;
        /// <summary>
        /// Start of the wait before the import prompt. DateTime.MinValue marks that the prompt has
        /// already been shown for this wait.
        /// </summary>
        private DateTime beginTime;
        /// <summary>
        /// The wiring type is read from device-info byte 20. On import it comes from byteData[19];
        /// because setByte is shifted by one byte, both point at the same field.
        /// </summary>
        public int lintype;
        /// <summary>
        /// Null when no inrush list reply has come, or when the reply reports an AllT of 0.
        /// </summary>
        public InrushRecord InrushObjects = null;
        /// <summary>
        /// Taken from the count returned for list id 4. No entries are requested for that id.
        /// </summary>
        public int AlarmCount = 0;
        /// <summary>
        /// The send timer starts here, due at once with a 1000 ms period. T_SendData stays idle
        /// until IsConnected is true and a packet exists. The initial SelectedItem assignment runs
        /// changeSend before the handshake, so it sets no packet. PropertyChanged is hooked only
        /// after that first sync.
        /// </summary>
        public MainViewModel()
        {
            _serialPortService = new SerialPortService();
            AppCloseCommand = new RelayCommand(Close);
            ImportDataFileCommand = new RelayCommand(ImportDataFile);
            ResetTimeCommand = new RelayCommand(ResetTime);
            MenuClickCommand = new RelayCommand(MenuClick);
            refreshRecordCommand = new RelayCommand(refreshRecord);
            ExportReportBtCommand = new RelayCommand(ExportReportBt);
            _serialPortService.DataReceived += OnDataReceived;
            _timer = new System.Threading.Timer(T_SendData, null, 0, 1000);
            t_interval = 1000;
            navigationViewModel = new NavigationViewModel(_serialPortService, this);
            TreeItems = navigationViewModel.NavigationItems;
            SelectedItem = navigationViewModel.SelectedItem;
            navigationViewModel.PropertyChanged += NavigationViewModel_PropertyChanged;
        }
        /// <summary>
        /// A one-shot flag. Outside the start-up or refresh walk, the next send replaces the packet
        /// with the same 0x11/0x02 request that changeSend uses for TreeItems[0].Children[3].
        /// </summary>
        public bool w_oprate_flag = false;
        /// <summary>
        /// Read by T_SendData. The clock packet goes out in place of the current packet on one tick
        /// only, and only while connected with a packet set.
        /// </summary>
        public bool reset_time_flag = false;  //校准时间

        /// <summary>
        /// The DispatcherTimer runs on the UI thread, so UpdateTime and the prompt it may open
        /// never race with bindings.
        /// </summary>
        private void StartClockTimer()
        {
            // The port dialog can run again from the menu; the clock of the last run is stopped.
            _clockTimer?.Stop();
            _clockTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            _clockTimer.Tick += OnClockTimerTick;
            _clockTimer.Start();
        }

        private void OnClockTimerTick(object sender, EventArgs e)
        {
            UpdateTime();
        }

        /// <summary>
        /// Copies the navigation view model's selection into SelectedItem so that changeSend runs
        /// for navigations made elsewhere. The inequality check skips items that are already
        /// current.
        /// </summary>
        private void NavigationViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SelectedItem) && navigationViewModel.SelectedItem != _selectedItem)
            {
                SelectedItem = navigationViewModel.SelectedItem; //更新控件
            }
        }
        /// <summary>
        /// Picks the polling packet for the chosen page, once the handshake is done. Example:
        /// selecting TreeItems[0].Children[2] sets A5 04 11 01 00 00 00, sent at once and then
        /// every 1000 ms. Before the handshake the packet and timer are left alone.
        /// </summary>
        private void changeSend(TreeItem value)
        {
            if (value == TreeItems[0].Children[1] && NoHandshake == false)
            {
                _dataToSend = new byte[] { 0xA5, 0x04, 0x11, 0x00, 0x04, 0x00, 0x00 };
                _timer.Change(0, 1000); t_interval = 1000;
                return;
            }
            if (value == TreeItems[0].Children[2] && NoHandshake == false)
            {
                _dataToSend = new byte[] { 0xA5, 0x04, 0x11, 0x01, 0x00, 0x00, 0x00 };
                _timer.Change(0, 1000); t_interval = 1000;
                return;
            }
            if (value == TreeItems[0].Children[3] && NoHandshake == false)
            {
                _dataToSend = new byte[] { 0xA5, 0x04, 0x11, 0x02, 0x00, 0x00, 0x00 };
                _timer.Change(0, 1000); t_interval = 1000;
                return;
            }
            // The home item keeps whatever packet and timer are running. refreshRecord relies on
            // this when it navigates home during a list walk.
            if (value == TreeItems[0].Children[0]) { return; }
            // Any other page, such as the record pages in group 1, falls back to the device-info
            // request. It is first sent 100 ms later.
            if (NoHandshake == false)
            {
                _dataToSend = new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0x00 };
                _timer.Change(100, 1000); t_interval = 1000;
            }
        }
        /// <summary>
        /// dataToSend set to null keeps the current packet. maxResponseTime &gt; 0 reschedules the
        /// timer with a dueTime delay, &lt; 0 (the default) stops it, and 0 leaves the timer as it is.
        /// </summary>
        public void otherViewChangeSend(byte[] dataToSend = null, int maxResponseTime = -1, int dueTime = 10)
        {
            if (dataToSend != null)
            {
                _dataToSend = dataToSend;
            }
            // Example: otherViewChangeSend(pkt, 2000) sends pkt 10 ms later and then every 2000
            // ms, and records 2000 in t_interval.
            if (maxResponseTime > 0)
            {
                _timer.Change(dueTime, maxResponseTime); t_interval = maxResponseTime;
            }
            else if (maxResponseTime < 0)
            {
                // Both the due time and the period are infinite, so no tick runs until some caller
                // calls Change again.
                _timer.Change(Timeout.Infinite, Timeout.Infinite); t_interval = Timeout.Infinite;
            }
        }
        /// <summary>
        /// An empty CurrentTime marks the start of a wait. If no handshake has happened after
        /// promptDelaySeconds, the import prompt is shown once. Setting beginTime to MinValue stops
        /// it from being shown again until the next connection attempt.
        /// </summary>
        private void UpdateTime(int promptDelaySeconds = 4)
        {
            if (string.IsNullOrEmpty(CurrentTime))
            {
                beginTime = DateTime.Now;
            }
            CurrentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Elapsed time is floored to whole seconds. Example: a wait that began at 10:00:00.2
            // reaches 4 at the 10:00:04.3 tick, and the prompt opens. With promptDelaySeconds 0
            // the first call opens it at once. The MinValue check is needed because elapsed time
            // from MinValue is always huge.
            if (Math.Floor((DateTime.Now - beginTime).TotalSeconds) >= promptDelaySeconds && beginTime != DateTime.MinValue && ShowSelect == true)
            {
                // Both guards are cleared before the dialog is queued, so the next clock tick
                // cannot open a second prompt while the first is still open.
                beginTime = DateTime.MinValue; ShowSelect = false; SelectWindowAsync();
            }
        }
        /// <summary>
        /// UpdateTime returns at the await. The dialog is then shown on the UI thread through
        /// Dispatcher.Invoke, which keeps a pool thread blocked until the dialog closes.
        /// </summary>
        private async void SelectWindowAsync()
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var items = new[] {
                    new { Id = 1, Name = "导入保存的数据" },
                    new { Id = 2, Name = "继续等待设备连接" }};
                    string title = "是否导入保存的数据";
                    SelectionWindow dialog = new SelectionWindow(items, title);
                    if (dialog.ShowDialog() == true)
                    {
                        // Anonymous-type Equals compares member values. The first choice shows the
                        // device group items, stops the send timer and marks the import mode.
                        // Choosing to wait only clears IsSelectImport, and cancelling changes
                        // nothing. ShowSelect stays false either way, so the prompt returns only
                        // after the port dialog runs again.
                        if (Equals(dialog.SelectedItem, items[0]))
                        {
                            foreach (var childItem in TreeItems[2].Children)
                            {
                                childItem.Visible = Visibility.Visible;
                            }
                            StatusMessage = "打开已存测试数据";
                            _timer.Change(Timeout.Infinite, Timeout.Infinite); t_interval = Timeout.Infinite;
                            NoHandshake = true; IsSelectImport = true;
                        }
                        else { IsSelectImport = false; }
                    }
                });
            });
        }
        private void T_SendData(object state)
        {
            // Runs on a thread-pool thread every t_interval ms. Nothing is sent until a port is
            // connected and a packet is set. Any UI work is marshalled through the dispatcher.
            // The packet is read once: the port dialog may set the field to null meanwhile.
            byte[] dataToSend = _dataToSend;
            if (IsConnected && dataToSend != null)
            {
                // The start-up walk has finished. The packet is cleared and the timer stopped
                // before navigating to the waveform page. If that navigation changes SelectedItem,
                // changeSend sets the page packet and restarts the timer.
                if (LoadingOver && isGetInfo)
                {
                    isGetInfo = false; _dataToSend = null;
                    _timer.Change(Timeout.Infinite, Timeout.Infinite); t_interval = Timeout.Infinite;
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        navigationViewModel.NavigateTo(TreeItems[0].Children[1]);
                    }));
                    return;
                }
                else if (LoadingOver && isRefresh)
                {
                    isRefresh = false; _dataToSend = null;
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        navigationViewModel.NavigateTo(oldselectedItem);
                    }));
                    return;
                }
                if (reset_time_flag)
                {
                    // Bytes 3 to 8 are filled from the local clock. The year is taken modulo 100
                    // so that it fits in one byte. Bytes 9 and 10 stay 0.
                    byte[] senddata = new byte[] { 0xA5, 0x08, 0x26, 0, 0, 0, 0, 0, 0, 0, 0 };

                    DateTime time = DateTime.Now;
                    senddata[3] = (byte)(time.Year % 100);                      // 年
                    senddata[4] = (byte)(time.Month);                        // 月
                    senddata[5] = (byte)(time.Day);                        // 日
                    senddata[6] = (byte)(time.Hour);                        // 时
                    senddata[7] = (byte)(time.Minute);                        // 分
                    senddata[8] = (byte)(time.Second);                        // 秒

                    _serialPortService.SendData(senddata);

                    reset_time_flag = false;
                    // Delays the next tick by 500 ms and keeps the current period.
                    _timer.Change(500, t_interval);
                    // The list packet was not sent this tick, so the list walk does not move on.
                    return;
                }
                else
                {
                    _serialPortService.SendData(dataToSend);
                }


                // Advances the list walk. Because dataToSend is the same array as _dataToSend
                // unless a reply has replaced it, these in-place edits set the next packet. Trace:
                // 0x21 id 3 is sent and rewritten to id 4. If the reply counts entries for id 3, a
                // new 0x22 id 3 packet replaces it. Once sent, that packet is rewritten to 0x21 id
                // 4. The ids visited are 3, 4, 5, 6 and 8.
                if (isGetInfo || isRefresh)
                {
                    if (dataToSend[2] == 0x21 || dataToSend[2] == 0x22)     //不能波特率变更发送83包要等到过滤器波形数据之后，再进行发83
                    {
                        // Ids below 6 step by one. Id 6 steps by two, so 7 is never requested. Id
                        // 8 and above are left unchanged, so 0x22 id 8 is resent until its reply
                        // sets LoadingOver.
                        if (dataToSend[3] < 0x06)
                        {
                            dataToSend[2] = 0x21;
                            dataToSend[3] += 1;
                            return;
                        }
                        else if (dataToSend[3] == 0x06)
                        {
                            dataToSend[2] = 0x21;
                            dataToSend[3] += 2;
                            return;
                        }
                    }
                    else if (dataToSend[2] == 0x52)     //波特率变更发送82;
                    {
                        // The rewrite to 0x53 happens only at 921600 bps, the same rate at which
                        // the 0x21 handler chose 0x52. The 0x53 reply then ends the walk.
                        if (_serialPortService.GetPortRate() == 921600)
                        {
                            dataToSend[2] = 0x53;          //波特率变更发送82;
                        }
                    }
                    else if (dataToSend[2] == 0x24)      //获取设备信息刷新波特率
                    {
                        // The device-info request is sent once and is then followed by the
                        // list-count request for id 3.
                        _dataToSend = new byte[] { 0xA5, 0x03, 0x21, 0x03, 0x00, 0x00 };
                    }
                }
                else if (w_oprate_flag) { w_oprate_flag = false; _dataToSend = new byte[] { 0xA5, 0x04, 0x11, 0x02, 0x00, 0x00, 0x00 }; }
            }
        }
        public void OnWindowLoaded()
        {
            ShowPortDialog();
        }
        /// <summary>
        /// With no ports, the clock is started with a prompt delay of 0, so the import prompt opens
        /// at once. The defaults are the first port and 4000000 bps, or the live port and rate when
        /// already connected. The buffer length is shown divided by 1024, and the dialog value is
        /// compared with that same scaled number.
        /// </summary>
        private void ShowPortDialog()
        {
            string[] ports = _serialPortService.GetPorts();
            if (ports.Length == 0)
            {
                System.Windows.MessageBox.Show("未找到串口！");
                ShowSelect = true; CurrentTime = string.Empty;
                StartClockTimer();
                UpdateTime(0);
                return;
            }
            var portItems = new List<SelectItem>();
            for (int i = 0; i < ports.Length; i++)
            {
                portItems.Add(new SelectItem(ports[i], ports[i]));
            }
            var rateItems = new List<SelectItem> { new SelectItem("921600", 921600), new SelectItem("2000000", 2000000),
                                                   new SelectItem("3000000", 3000000), new SelectItem("4000000", 4000000),
                                                   new SelectItem("5000000", 5000000), new SelectItem("6000000", 6000000) };
            object port_value = portItems[0].Value, rate_value = rateItems[3].Value;
            if (_serialPortService.IsConnected)
            {
                port_value = _serialPortService.GetPortName(); rate_value = _serialPortService.GetPortRate();
            }
            int bufferlen = _serialPortService.GetBufferLength() / 1024;
            var result = DialogService.ShowDualComboBoxDialog("请选择串口配置",
                portItems, rateItems, "串  口:", "波特率:", port_value, rate_value, bufferlen,
                System.Windows.Application.Current.MainWindow);
            if (result.IsConfirmed)
            {
                // Each confirmed dialog restarts the import-prompt wait. When a link is already
                // up, the packet is cleared before disconnecting so the timer thread sends nothing
                // more. All per-connection state, records and device items are then reset, and the
                // view returns home.
                ShowSelect = true; CurrentTime = string.Empty; IsSelectImport = false;
                if (_serialPortService.IsConnected)
                {
                    _dataToSend = null; _serialPortService.Disconnect();
                    System.Threading.Thread.Sleep(1000);
                    IsConnected = false; LoadingOver = false; NoHandshake = true; isGetInfo = false;
                    LineColors = new Dictionary<string, Color>(); TranObjects = new List<TranRecord>(); PhotoObjects = new List<PhotoRecord>();
                    TrendObjects = new List<TrendRecord>(); InrushObjects = null; AlarmCount = 0;
                    foreach (var childItem in TreeItems[2].Children)
                    {
                        childItem.Visible = Visibility.Collapsed;
                    }
                    navigationViewModel.NavigateTo(TreeItems[0].Children[0]);
                }
                // MaxInput must be an integer in text form, or int.Parse throws. The buffer is
                // reset only if the value differs from the scaled current length.
                int newbufferlen = int.Parse(result.MaxInput.ToString());
                if (newbufferlen != bufferlen)
                {
                    _serialPortService.ResetBufferLength(newbufferlen);
                }
                StartClockTimer();
                UpdateTime();
                // Nothing is sent at this point because the packet stays null until StartHandshake
                // sets it. t_interval is left as it was.
                _timer.Change(500, 1000);
                ConnectAndSendData((string)result.FirstSelectedValue, (int)result.SecondSelectedValue);
            }
            else
            {
                // Cancelling while disconnected opens the import prompt at once. Cancelling while
                // connected leaves everything running.
                if (!_serialPortService.IsConnected) { ShowSelect = true; CurrentTime = string.Empty; StartClockTimer(); UpdateTime(0); }
            }
        }
        //连接仪器
        private void ConnectAndSendData(string name, int rate)
        {
            try
            {
                StatusMessage = "正在连接仪器...";
                if (_serialPortService.Connect(name, rate))
                {
                    IsConnected = true;
                    StartHandshake();
                }
                else { StatusMessage = "连接状态：连接失败"; }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"连接错误: {ex.Message}");
            }
        }
        //建立握手
        private void StartHandshake()
        {
            if (!IsConnected)
            {
                return;
            }
            try
            {
                //读出握手包
                _dataToSend = new byte[7] { 0xA5, 0x04, 0xF0, 0xEC, 0x55, 0, 0 };
                Console.WriteLine("发送握手");
            }
            catch (Exception ex)
            {
                Console.WriteLine("发送错误: " + ex.Message);
            }
        }
        //数据接收处理
        private void OnDataReceived(object sender, byte[] data)
        {
            switch (data[0])
            {
                case 0xF0:      //握手验证包
                    {
                        // Starts the device-info and list walk. ShowSelect is cleared so that the
                        // clock no longer offers an import once the device has answered.
                        getInfoAndRecord();
                        ShowSelect = false; NoHandshake = false;
                        break;
                    }
                case 0xF1:
                    Console.WriteLine("校验错误！");
                    break;
                case 0x24:     //设备信息包
                    {
                        StatusMessage = "连接状态：通讯成功";
                        // The reply holds the time in bytes 1 to 6, colour indexes in 10 to 17,
                        // battery in 18 and wiring in 20. Example: data[20] = 2 gives "三相3线", and
                        // any value above 3 gives "----".
                        string LocalTime = string.Format("{0}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}", Convert.ToInt32(data[1]), Convert.ToInt32(data[2]),
                                                         Convert.ToInt32(data[3]), Convert.ToInt32(data[4]), Convert.ToInt32(data[5]), Convert.ToInt32(data[6]));
                        string battery = string.Format("电池电量 {0} %", (Convert.ToInt32(data[18])));
                        lintype = Convert.ToInt32(data[20]);
                        string wiringName = (Convert.ToInt32(data[20]) == 0) ? "三相5线" : ((Convert.ToInt32(data[20]) == 1) ? "三相4线" : ((Convert.ToInt32(data[20]) == 2) ? "三相3线" : (Convert.ToInt32(data[20]) == 3) ? "单相" : "----"));
                        // Device group children 0, 1, 2, 4 and 5 are renamed; child 3 is not
                        // touched.
                        TreeItems[2].Children[0].Name = "已连接到仪器";
                        TreeItems[2].Children[1].Name = $@"USB {_serialPortService.GetPortRate()}bps";
                        TreeItems[2].Children[2].Name = wiringName;
                        TreeItems[2].Children[4].Name = LocalTime;
                        TreeItems[2].Children[5].Name = battery;
                        foreach (var childItem in TreeItems[2].Children)
                        {
                            childItem.Visible = Visibility.Visible;
                        }
                        // Dictionary.Add throws on a duplicate key, and page polling asks for
                        // device info again. The Count check therefore fills colours only once per
                        // connection. Any index above 14 falls back to colours[0].
                        if (LineColors.Count == 0)
                        {
                            LineColors.Add("V1", Utils.colors[Convert.ToInt32(data[10]) > 14 ? 0 : Convert.ToInt32(data[10])]);
                            LineColors.Add("V2", Utils.colors[Convert.ToInt32(data[11]) > 14 ? 0 : Convert.ToInt32(data[11])]);
                            LineColors.Add("V3", Utils.colors[Convert.ToInt32(data[12]) > 14 ? 0 : Convert.ToInt32(data[12])]);
                            LineColors.Add("VN", Utils.colors[Convert.ToInt32(data[13]) > 14 ? 0 : Convert.ToInt32(data[13])]);
                            LineColors.Add("A1", Utils.colors[Convert.ToInt32(data[14]) > 14 ? 0 : Convert.ToInt32(data[14])]);
                            LineColors.Add("A2", Utils.colors[Convert.ToInt32(data[15]) > 14 ? 0 : Convert.ToInt32(data[15])]);
                            LineColors.Add("A3", Utils.colors[Convert.ToInt32(data[16]) > 14 ? 0 : Convert.ToInt32(data[16])]);
                            LineColors.Add("AN", Utils.colors[Convert.ToInt32(data[17]) > 14 ? 0 : Convert.ToInt32(data[17])]);
                        }
                        // The reply must hold at least 112 bytes. setByte[19] then equals
                        // data[20], which is why imported files and UpdateDeviceInfo read the
                        // wiring type at offset 19.
                        Array.Copy(data, 1, setByte, 0, 111);
                        PrecisionCalculator.UpdatePrecision(setByte);
                        // During start-up, the next send is pulled forward to 10 ms after this
                        // reply instead of waiting a full period.
                        if (isGetInfo) { _timer.Change(10, t_interval); }
                        break;
                    }
                case 0x21:    //获取列表包
                    {
                        if (isGetInfo || isRefresh)
                        {
                            // The count is big-endian in bytes 2 and 3. Example: 0x01 and 0x2C
                            // give 300. For id 4 the count is kept as AlarmCount; for other ids
                            // the entries are requested with 0x22.
                            if ((data[2] << 8 | data[3]) > 0)
                            {
                                if (data[1] == 0x04) { AlarmCount = data[2] << 8 | data[3]; }
                                else { _dataToSend = new byte[] { 0xA5, 0x03, 0x22, data[1], 0x00, 0x00 }; }     //0x22 读取指定列表数据；
                            }
                            // An empty photo list (id 8) ends the walk. At 921600 bps the 0x52
                            // exchange runs first and its 0x53 reply sets LoadingOver; at other
                            // rates LoadingOver is set here.
                            if (data[1] == 0x08 && (data[2] << 8 | data[3]) == 0)
                            {
                                if (_serialPortService.GetPortRate() == 921600) //发83;
                                {
                                    _dataToSend = new byte[] { 0xA5, 0x04, 0x52, 0xEC, 0x55, 0x00, 0x00 };
                                }
                                else { LoadingOver = true; }
                            }
                            _timer.Change(10, t_interval);
                        }
                        break;
                    }
                case 0x53:
                    {
                        // Ends the walk only at 921600 bps and only during start-up or refresh.
                        if ((isGetInfo || isRefresh) && _serialPortService.GetPortRate() == 921600)
                        {
                            LoadingOver = true;
                            _timer.Change(10, t_interval);
                        }
                        break;
                    }
                case 0x22:
                    {
                        //列表数据包
                        if (data[1] == 0x03)
                        {
                            // Trend entries are 44 bytes from offset 2, and 4 bytes of the reply
                            // lie outside the entries. Example: a 92-byte reply gives (92 - 4) /
                            // 44 = 2 entries.
                            var listGroup = (data.Length - 4) / 44;
                            for (int i = 0; i < listGroup; i++)
                            {

                                string fileName = Encoding.ASCII.GetString(data, i * 44 + 2, 8).Trim('\0');
                                string startTime = string.Format("{0}/{1:00}/{2:00} {3:00}:{4:00}", Convert.ToInt32(data[i * 44 + 10])
                                    , Convert.ToInt32(data[i * 44 + 11]), Convert.ToInt32(data[i * 44 + 12])
                                    , Convert.ToInt32(data[i * 44 + 13]), Convert.ToInt32(data[i * 44 + 14]));
                                string endTime = string.Format("{0}/{1:00}/{2:00} {3:00}:{4:00}", Convert.ToInt32(data[i * 44 + 15])
                                    , Convert.ToInt32(data[i * 44 + 16]), Convert.ToInt32(data[i * 44 + 17])
                                    , Convert.ToInt32(data[i * 44 + 18]), Convert.ToInt32(data[i * 44 + 19]));
                                // An interval index above 7 falls back to timeInterval[0].
                                int recordInterval = Utils.timeInterval[Convert.ToInt32(data[i * 44 + 20]) > 7 ? 0 : Convert.ToInt32(data[i * 44 + 20])];
                                // Total points are big-endian in entry bytes 21 to 24.
                                long totalPoints = (data[i * 44 + 21] << 24 | data[i * 44 + 22] << 16 | data[i * 44 + 23] << 8 | data[i * 44 + 24]);
                                int tsinterval = Convert.ToInt32(data[i * 44 + 25]);
                                BitArray bitArray = Utils.CreateBigEndianBitArrayDirect(
                                    new byte[] { data[i * 44 + 26], data[i * 44 + 27], data[i * 44 + 28] });
                                List<string> names = new List<string>();
                                // Bit j of entry bytes 26 to 28 selects the j-th key of
                                // Utils.paramsName, in the dictionary's key order.
                                for (int j = 0; j < 21; j++)
                                {
                                    if (bitArray[j])
                                    {
                                        names.Add(Utils.paramsName.Keys.ToArray()[j]);
                                    }
                                }
                                // Entry bytes 29 to 32 and 33 to 36 each describe a harmonic
                                // group: a name index, first order, last order and an odd-only
                                // flag.
                                string xieboName0 = xieboParams[Convert.ToInt32(data[i * 44 + 29])];
                                int xieboStart0 = Convert.ToInt32(data[i * 44 + 30]);
                                int xieboEnd0 = Convert.ToInt32(data[i * 44 + 31]);
                                bool xieboSingle0 = Convert.ToInt32(data[i * 44 + 32]) == 1;
                                string xieboName1 = xieboParams[Convert.ToInt32(data[i * 44 + 33])];
                                int xieboStart1 = Convert.ToInt32(data[i * 44 + 34]);
                                int xieboEnd1 = Convert.ToInt32(data[i * 44 + 35]);
                                bool xieboSingle1 = Convert.ToInt32(data[i * 44 + 36]) == 1;
                                int lintyp = Convert.ToInt32(data[i * 44 + 37]);

                                byte[] apre = new byte[] { data[i * 44 + 38], data[i * 44 + 39], data[i * 44 + 40], data[i * 44 + 41] };
                                byte[] vpre = new byte[] { data[i * 44 + 42], data[i * 44 + 43], data[i * 44 + 44], data[i * 44 + 45] };

                                // An odd-only group counts its odd orders between start and end;
                                // otherwise every order in the range counts. Example: start 2, end
                                // 25, not odd-only gives 24 orders, which adds 72 to groupCount.
                                int xieboCount0 = string.IsNullOrEmpty(xieboName0) ? 0 : (xieboSingle0 ? Utils.CountOddNumbersMath(xieboStart0, xieboEnd0) : xieboEnd0 - xieboStart0 + 1);
                                int xieboCount1 = string.IsNullOrEmpty(xieboName1) ? 0 : (xieboSingle1 ? Utils.CountOddNumbersMath(xieboStart1, xieboEnd1) : xieboEnd1 - xieboStart1 + 1);
                                int groupCount = Utils.CalculateGroupCount(data[i * 44 + 26], data[i * 44 + 27], data[i * 44 + 28]) + xieboCount0 * 3 + xieboCount1 * 3;

                                DateTime start = DateTime.ParseExact(startTime, "yy/MM/dd HH:mm", CultureInfo.InvariantCulture);
                                DateTime end = DateTime.ParseExact(endTime, "yy/MM/dd HH:mm", CultureInfo.InvariantCulture);
                                // The whole seconds between start and end are divided by the
                                // interval. Example: one hour at a 60 s interval gives 3600 / 60 =
                                // 60 points per parameter.
                                var pointsPerParam = (int)(end - start).TotalSeconds / recordInterval;
                                // No is the index within this reply, so numbering restarts with
                                // each reply.
                                TrendObjects.Add(new TrendRecord
                                {
                                    No = i,
                                    FileName = fileName,
                                    StartTime = startTime,
                                    EndTime = endTime,
                                    Duration = recordInterval,
                                    AllDots = totalPoints,
                                    ParamList = names,
                                    AllGroup = groupCount,
                                    ParamsDots = pointsPerParam,
                                    Xiebo0 = new XieBoInfo { Name = xieboName0, startCount = xieboStart0, endCount = xieboEnd0, IsSingle = xieboSingle0, GroupNum = xieboCount0 },
                                    Xiebo1 = new XieBoInfo { Name = xieboName1, startCount = xieboStart1, endCount = xieboEnd1, IsSingle = xieboSingle1, GroupNum = xieboCount1 },
                                    LineType = lintyp,
                                    a_precision = apre,
                                    v_precision = vpre
                                });
                            }
                        }
                        //暂态列表包
                        if (data[1] == 0x05)
                        {
                            // Transient entries are 28 bytes. Example: a 60-byte reply gives (60 -
                            // 4) / 28 = 2 entries. Name, time with seconds, wiring, precision and
                            // filter come before a 4-byte float frequency at entry offset 26.
                            var listGroup = (data.Length - 4) / 28;
                            for (int i = 0; i < listGroup; i++)
                            {
                                string fileName = Encoding.ASCII.GetString(data, i * 28 + 2, 8).Trim('\0');
                                string tranTime = string.Format("{0}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}", Convert.ToInt32(data[i * 28 + 10])
                                    , Convert.ToInt32(data[i * 28 + 11]), Convert.ToInt32(data[i * 28 + 12])
                                    , Convert.ToInt32(data[i * 28 + 13]), Convert.ToInt32(data[i * 28 + 14])
                                    , Convert.ToInt32(data[i * 28 + 15]));
                                int lintyp = Convert.ToInt32(data[i * 28 + 16]);   // 0  1  2
                                byte[] apre = new byte[4] { data[i * 28 + 17], data[i * 28 + 18], data[i * 28 + 19], data[i * 28 + 20] };
                                byte[] vpre = new byte[4] { data[i * 28 + 21], data[i * 28 + 22], data[i * 28 + 23], data[i * 28 + 24] };
                                int filterData = Convert.ToInt32(data[i * 28 + 25]);
                                // BitConverter reads the float in the machine's byte order. This
                                // differs from the big-endian integers elsewhere in these replies.
                                float freq = BitConverter.ToSingle(data, i * 28 + 26);
                                TranObjects.Add(new TranRecord
                                {
                                    No = i,
                                    FileName = fileName,
                                    Time = tranTime,
                                    LineType = lintyp,
                                    a_precision = apre,
                                    v_precision = vpre,
                                    filter = filterData,
                                    freq = freq
                                });
                            }
                        }
                        // 浪涌记录数据包
                        if (data[1] == 0x06)
                        {
                            ushort Threshold = (ushort)((data[2] << 8) | data[3]);
                            string TS_Unit = string.Empty;
                            if (data[4] == 0x00) { TS_Unit = @"mA"; }
                            if (data[4] == 0x01) { TS_Unit = @"A"; }
                            string TriggerChannel = data[5] == 0x00 ? "3A" : (data[5] == 0x01 ? "A1" : (data[5] == 0x02) ? "A2" : (data[5] == 0x03) ? "A3" : string.Empty);
                            // Utils.huiCha is indexed by byte 6, and any value above 7 falls back
                            // to index 0.
                            string huicha = Utils.huiCha[Convert.ToInt32(data[6]) > 7 ? 0 : Convert.ToInt32(data[6])];
                            string BeginTime = string.Format("{0}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}", Convert.ToInt32(data[7]), Convert.ToInt32(data[8]),
                                                             Convert.ToInt32(data[9]), Convert.ToInt32(data[10]), Convert.ToInt32(data[11]), Convert.ToInt32(data[12]));
                            long DurationTime = BitConverter.ToUInt32(data, 13);
                            ushort AllT = (ushort)((data[17] << 8) | data[18]);
                            int lintyp = Convert.ToInt32(data[99]);
                            // 76 bytes from offset 23 make 19 floats. Indices 0 to 10 fill Rms_Max
                            // and indices 11 to 18 fill Peak_Max.
                            float[] floatArray = Utils.ConvertBytesToFloatsFast(data, 23, 76);
                            Dictionary<string, float> Rms_Max = new Dictionary<string, float>
                            {
                                { "V1", floatArray[0] },
                                { "V2", floatArray[1] },
                                { "V3", floatArray[2] },
                                { "VN", floatArray[3] },
                                { "A1", floatArray[4] },
                                { "A2", floatArray[5] },
                                { "A3", floatArray[6] },
                                { "AN", floatArray[7] },
                                { "MIN", floatArray[8] },
                                { "AVG", floatArray[9] },
                                { "MAX", floatArray[10] }
                            };
                            Dictionary<string, float> Peak_Max = new Dictionary<string, float>
                            {
                                { "V1", floatArray[11]},
                                { "V2", floatArray[12]},
                                { "V3", floatArray[13]},
                                { "VN", floatArray[14]},
                                { "A1", floatArray[15]},
                                { "A2", floatArray[16]},
                                { "A3", floatArray[17]},
                                { "AN", floatArray[18]}
                            };
                            byte[] apre = new byte[4] { data[100], data[101], data[102], data[103] };
                            byte[] vpre = new byte[4] { data[104], data[105], data[106], data[107] };
                            InrushObjects = new InrushRecord
                            {
                                Threshold = Threshold,
                                TS_Unit = TS_Unit,
                                TriggerChannel = TriggerChannel,
                                HuiCha = huicha,
                                BeginTime = BeginTime,
                                DurationTime = DurationTime,
                                AllT = AllT,
                                LineType = lintyp,
                                Rms_Max = Rms_Max,
                                Peak_Max = Peak_Max,
                                a_precision = apre,
                                v_precision = vpre
                            };
                            // An AllT of 0 discards the record just built, so InrushObjects stays
                            // null.
                            if (AllT == 0) { InrushObjects = null; }
                        }
                        //照片回放列表
                        if (data[1] == 0x08)
                        {
                            // Photo entries are 7 bytes: an id, a type index and five time bytes.
                            // Example: a 25-byte reply gives 3 entries. A type index above 10
                            // shows as "未知类型".
                            var listGroup = (data.Length - 4) / 7;
                            for (int i = 0; i < listGroup; i++)
                            {
                                //照片ID
                                int id = Convert.ToInt32(data[i * 7 + 2]);
                                string type = Convert.ToInt32(data[i * 7 + 3]) <= 10 ? Utils.photoTypes[Convert.ToInt32(data[i * 7 + 3])] : "未知类型";
                                string normalTime = string.Format("{0}/{1:00}/{2:00} {3:00}:{4:00}", Convert.ToInt32(data[i * 7 + 4])
                                    , Convert.ToInt32(data[i * 7 + 5]), Convert.ToInt32(data[i * 7 + 6])
                                    , Convert.ToInt32(data[i * 7 + 7]), Convert.ToInt32(data[i * 7 + 8]));
                                PhotoObjects.Add(new PhotoRecord {
                                    No = i,
                                    Id = id,
                                    PhotoType = type,
                                    Time = normalTime,
                                });
                            }
                            // Id 8 is the last id the walk visits, so its entries end the walk.
                            LoadingOver = true;
                        }
                    }
                    if (isGetInfo || isRefresh)
                    {
                        // After any list-entry reply, the next request goes out 10 ms later.
                        _timer.Change(10, t_interval);
                    }
                    break;
            }
        }
        //连接仪器成功后自动获取列表和设备信息包
        private void getInfoAndRecord()
        {
            _timer.Change(0, 500); t_interval = 500;
            _dataToSend = new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0x00 };
            isGetInfo = true;
        }
        //刷新录波记录后自动获取
        TreeItem oldselectedItem;
        /// <summary>
        /// Starts the walk straight at the list reads, with no device-info request. The page shown
        /// now is kept so that the walk's end in T_SendData can return to it.
        /// </summary>
        public void refreshRecord()
        {
            DataService.ClearFolderKeepStructure();
            oldselectedItem = SelectedItem;
            TranObjects = new List<TranRecord>(); PhotoObjects = new List<PhotoRecord>();
            TrendObjects = new List<TrendRecord>(); InrushObjects = null; AlarmCount = 0;
            LoadingOver = false;
            // Restarts the list read at id 3, and the timer too, since a page may have stopped it
            // and the home page does not start it. T_SendData moves on to the next ids.
            _dataToSend = new byte[] { 0xA5, 0x03,0x21, 0x03, 0x00, 0x00 };
            //0x21 读取指定列表操作 00000011 暂稳态录波 4 5 6 0x21 读取照片回放列表
            isRefresh = true;  //开启刷新     
            _timer.Change(0, 1000); t_interval = 1000;
            // Navigating home keeps the list packet in place, because changeSend returns early for
            // the home item.
            navigationViewModel.NavigateTo(TreeItems[0].Children[0]);
        }
        /// <summary>
        /// Returns the live array, which T_SendData may rewrite in place during a list walk.
        /// </summary>
        public byte[] GetSendBytes() { return _dataToSend; }

        /// <summary>
        /// Set only by wave, harm and w imports, for the page that is then opened.
        /// </summary>
        public LoadData actualLoadData;

        /// <summary>
        /// Page keys map to fixed children: group 0 holds the live pages and group 1 the record
        /// pages. "port" reopens the connection dialog, and unknown keys do nothing.
        /// </summary>
        private void MenuClick(object parameter)
        {
            switch (parameter)
            {
                case "wave":
                    navigationViewModel.NavigateTo(TreeItems[0].Children[1]);
                    break;
                case "harm":
                    navigationViewModel.NavigateTo(TreeItems[0].Children[2]);
                    break;
                case "w":
                    navigationViewModel.NavigateTo(TreeItems[0].Children[3]);
                    break;
                case "trend":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[0]);
                    break;
                case "alarm":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[1]);
                    break;
                case "tran":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[2]);
                    break;
                case "inrush":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[3]);
                    break;
                case "photo":
                    navigationViewModel.NavigateTo(TreeItems[1].Children[4]);
                    break;              
                case "about":
                    MessageBox.Show("电能质量分析仪数据上传软件(CN) V1.4\r\n更新时间：2026/11/03\r\n如需帮助请联系我们!", "感谢使用本产品", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    break;
                case "port":
                    ShowPortDialog();
                    break;
                default:
                    break;
            }
        }
        //校准仪器时间
        private void ResetTime()
        {
            reset_time_flag = true;
        }
        /// <summary>
        /// A null load result leaves everything unchanged. Otherwise the history is cleared,
        /// colours and precision come from the file, and a hidden TreeItem hosting a view for the
        /// file's type is opened. A type that is not recognised opens nothing.
        /// </summary>
        private void ImportDataFile()
        {
            var loadreport = DataService.LoadDataFromLocalPqaf<LoadData>();
            if (loadreport != null)
            {
                navigationViewModel.ClearHistoryPage();
                LineColors = loadreport.LineColors;
                setByte = loadreport.byteData;
                PrecisionCalculator.UpdatePrecision(setByte);
                var actualLoad = new TreeItem();
                switch (loadreport.type)
                {
                    case "trend":
                        TrendViewModel trendViewModel = new TrendViewModel(_serialPortService, this);
                        trendViewModel.recodeData = loadreport.recodeData;
                        trendViewModel.Xiebo0Num = loadreport.param0;
                        trendViewModel.Xiebo1Num = loadreport.param1;
                        trendViewModel.currentRecord = loadreport.GetCurrentRecord<TrendRecord>();
                        actualLoad = new TreeItem() { Name = "", Visible = Visibility.Collapsed, Content = new TrendTypeView(trendViewModel) };
                        navigationViewModel.NavigateTo(actualLoad);
                        break;
                    case "tran":
                        TransientViewModel transientViewModel = new TransientViewModel(_serialPortService, this);
                        transientViewModel.recodeData = loadreport.recodeData;
                        transientViewModel.currentRecord = loadreport.GetCurrentRecord<TranRecord>();
                        actualLoad = new TreeItem() { Name = "", Visible = Visibility.Collapsed, Content = new TranRecordView(transientViewModel) };
                        navigationViewModel.NavigateTo(actualLoad);
                        break;
                    case "alarm":
                        actualLoad = new TreeItem() { Name = "", Visible = Visibility.Collapsed, Content = new AlarmView(_serialPortService, this) };
                        navigationViewModel.NavigateWithParameter(actualLoad, loadreport);
                        break;
                    case "inrush":
                        // The recorded inrush data is written to the "inrush" folder as 0.pqaf
                        // before InrushView is created.
                        InrushObjects = loadreport.GetCurrentRecord<InrushRecord>();
                        DataService.SaveDataToPqaf(new LoadData()
                        {
                            type = "inrush",
                            recodeDataInrush = loadreport.recodeDataInrush,
                        }, "inrush", "0.pqaf");
                        actualLoad = new TreeItem() { Name = "", Visible = Visibility.Collapsed, Content = new InrushView(_serialPortService, this) };
                        navigationViewModel.NavigateTo(actualLoad);
                        break;
                    case "wave":
                        actualLoadData = loadreport;
                        // byteData uses the setByte layout, so offset 19 holds the wiring type.
                        lintype = Convert.ToInt32(actualLoadData.byteData[19]);
                        actualLoad = new TreeItem() { Name = "", Visible = Visibility.Collapsed, Content = new WaveformView(_serialPortService, this) };
                        navigationViewModel.NavigateTo(actualLoad);
                        break;
                    case "harm":
                        actualLoadData = loadreport;
                        lintype = Convert.ToInt32(actualLoadData.byteData[19]);
                        actualLoad = new TreeItem() { Name = "", Visible = Visibility.Collapsed, Content = new HarmonicView(_serialPortService, this) };
                        navigationViewModel.NavigateTo(actualLoad);
                        break;
                    case "w":
                        actualLoadData = loadreport;
                        lintype = Convert.ToInt32(actualLoadData.byteData[19]);
                        actualLoad = new TreeItem() { Name = "", Visible = Visibility.Collapsed, Content = new WTableView(_serialPortService, this) };
                        navigationViewModel.NavigateTo(actualLoad);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Goes to the home page before the file dialog opens.
        /// </summary>
        private void ExportReportBt()
        {
            navigationViewModel.NavigateTo(TreeItems[0].Children[0]);
            ExportReport();
        }
        /// <summary>
        /// Only files of type "trend" are passed on, keyed by path. ":00" is added to the times
        /// because list times stop at minutes. Heavy fields are set to null after each file is
        /// read, so only the time text is kept. When nothing qualifies, a message is shown instead.
        /// </summary>
        public void ExportReport()
        {
            string dataFolderPath = Path.Combine(Utils.defaultPath, "trend");
            var fileDialog = new OpenFileDialog
            {
                Title = "请选择一个或多个趋势图文件(测试间隔需相同，大文件建议单个上传)",
                InitialDirectory = dataFolderPath,//指定文档目录  
                Multiselect = true,   //支持多选项
                Filter = "数据文件 (*.pqaf)|*.pqaf",
                FilterIndex = 1
            };
            if (fileDialog.ShowDialog() == true)
            {
                Dictionary<string, string> fileTimeMap = new Dictionary<string, string>();
                foreach (var item in fileDialog.FileNames)
                {
                    var loadreport = DataService.LoadDataFromLocalPqaf<LoadData>(item);
                    if (loadreport != null)
                    {
                        if (loadreport.type == "trend")
                        {
                            var cur = loadreport.GetCurrentRecord<TrendRecord>();
                            fileTimeMap.Add(item, cur.StartTime + ":00 - " + cur.EndTime + ":00");
                        }
                        loadreport.recodeData = null; loadreport.recodeDataInrush = null; loadreport.byteData = null;
                        loadreport.alarmData = null; loadreport.param0 = null; loadreport.param1 = null;
                        loadreport.LineColorsSerialized = null; loadreport.RecordContainer = null;
                    }
                }
                if (fileTimeMap.Count > 0)
                {
                    ReportExportService.MultiExport(fileTimeMap);
                }
                else { MessageBox.Show("所有文件类型错误！", "提示", MessageBoxButton.OK, MessageBoxImage.Stop); }
            }
        }
        /// <summary>
        /// The dialog shows the parent of defaultPath. The fixed PowerQualityAnalyser folder is
        /// then added back to the entered path, so it is not doubled. The new path is stored in the
        /// application settings.
        /// </summary>
        private void ChangeFolder()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var oldPath = Path.GetDirectoryName(Utils.defaultPath);
                InputDialog inputDialog = new InputDialog("更改默认路径", @"路径：", oldPath)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                if (inputDialog.ShowDialog() == true)
                {
                    Utils.defaultPath = Path.Combine(inputDialog.InputText, "PowerQualityAnalyser");
                    Settings.Default.DefaultPath = Utils.defaultPath; Settings.Default.Save();
                }
            }));
        }
        /// <summary>
        /// The send timer is stopped and disposed before the handler is removed and the port
        /// closed. The stored folder is cleared first.
        /// </summary>
        public void Dispose()
        {
            DataService.ClearFolderKeepStructure();
            if (_clockTimer != null)
            {
                _clockTimer.Stop(); _clockTimer.Tick -= OnClockTimerTick; _clockTimer = null;
            }
            _timer?.Change(Timeout.Infinite, Timeout.Infinite); _timer?.Dispose(); _timer = null;
            navigationViewModel.PropertyChanged -= NavigationViewModel_PropertyChanged;
            _serialPortService.DataReceived -= OnDataReceived; _serialPortService.Disconnect();
            Cleanup();
        }
        /// <summary>
        /// Takes a payload without the type byte, such as setByte, so every offset is one less than
        /// in the 0x24 reply. Only the wiring, time and battery items are updated.
        /// </summary>
        public void UpdateDeviceInfo(byte[] data)
        {
            string LocalTime = string.Format("{0}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}", Convert.ToInt32(data[0]),
                                             Convert.ToInt32(data[1]), Convert.ToInt32(data[2]), Convert.ToInt32(data[3]),
                                             Convert.ToInt32(data[4]), Convert.ToInt32(data[5]));
            string battery = string.Format("电池电量 {0} %", (Convert.ToInt32(data[17])));
            lintype = Convert.ToInt32(data[19]);
            string wiringName = (Convert.ToInt32(data[19]) == 0) ? "三相5线" : ((Convert.ToInt32(data[19]) == 1) ? "三相4线" : ((Convert.ToInt32(data[19]) == 2) ? "三相3线" : (Convert.ToInt32(data[19]) == 3) ? "单相" : "----"));
            TreeItems[2].Children[2].Name = wiringName;
            TreeItems[2].Children[4].Name = LocalTime; TreeItems[2].Children[5].Name = battery;
        }
        public void Close()
        {
            System.Windows.Application.Current.Shutdown(0);
        }
        /// <summary>
        /// Clears the navigation view model and drops the collections and buffers held here.
        /// TreeItems becomes null afterwards.
        /// </summary>
        public void Cleanup()
        {
            navigationViewModel.Cleanup(); TreeItems = null;
            LineColors?.Clear(); LineColors = null;
            TranObjects?.Clear(); TranObjects = null;
            InrushObjects = null; PhotoObjects?.Clear(); PhotoObjects = null;
            TranObjects?.Clear(); TranObjects = null; actualLoadData = null; setByte = null;
            oldselectedItem = null;
        }
    }
}
