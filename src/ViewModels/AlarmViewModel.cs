/*
 * Fetches alarm records from the instrument over the serial link, or reloads them from a cached
 * file, and shows them sixteen at a time in a view that can be paged and filtered by channel. The
 * constructor works out how many packages and pages the alarm count needs, then calls
 * getRecordData, which either uses the cached list or sends the first request and opens a modal
 * progress dialog. OnAlarmDataReceived checks each reply's length, turns its 32-byte records into
 * display strings, appends them to recodeData and asks for the next package; after the last one it
 * saves the list and closes the dialog. getPages must run before getRecord, because getRecord
 * reads the filtered list that getPages builds.
 */
using Power_Quality_Analyser.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// View model for the alarm log; it also exports the list to CSV and saves it to a timestamped
    /// file.
    /// </summary>
    public class AlarmViewModel : ViewModelBase,ICleanable
    {
        /// <summary>
        /// The constructor subscribes to this service's DataReceived; Dispose and Cleanup remove
        /// the subscription again.
        /// </summary>
        private ISerialPortService _serialPortService;
        public MainViewModel mainViewModel { get; set; }
        /// <summary>
        /// Holds exactly sixteen slots, one page of the grid. getRecord and getPages replace items
        /// in place and never swap the collection, and empty slots get a blank ALarmItem.
        /// </summary>
        public ObservableCollection<ALarmItem> AlarmData { get; set; }
        /// <summary>
        /// The full decoded alarm list. Each accepted package appends to it, and a cache hit in
        /// getRecordData replaces it with the stored list.
        /// </summary>
        public List<ALarmItem> recodeData { get; set; }
        /// <summary>
        /// Number of 16-row pages, rounded up; for example, 33 alarms give 2 full pages plus 1
        /// partial page, so 3.
        /// </summary>
        public int AllPage
        {
            get { return _allPage; }
            set { SetProperty(ref _allPage, value); }
        }
        public ObservableCollection<int> Pages
        {
            get { return _pages; }
            set { SetProperty(ref _pages, value); }
        }
        private ObservableCollection<string> _optionType;
        public ObservableCollection<string> OptionType
        {
            get { return _optionType; }
            set
            {
                _optionType = value;
                OnPropertyChanged(nameof(OptionType));
            }
        }

        private int _allPage;
        private ObservableCollection<int> _pages;
        /// <summary>
        /// Starts true. getRecordData sets it to the progress dialog's result, and once it is false
        /// OnAlarmDataReceived ignores further alarm replies.
        /// </summary>
        bool isDataLoading = true;
        /// <summary>
        /// Indexed by a record's channel byte; a record whose index is past the end of this array
        /// is dropped.
        /// </summary>
        private string[] channels = new string[] { "L1", "L2", "L3", "N", "∑", "AVG", "其他" };
        /// <summary>
        /// Indexed by a record's parameter byte; the first four entries also take a two-digit
        /// suffix from the next byte of the record.
        /// </summary>
        private string[] alarmParams = new string[] { "|VAh|", "Ah", "Uh", "Vh", "|tan|", "|PF|", "|cos|", "VA", "VAR", "|W|", "Athd", "Uthd", "Vthd", "KF", "Hz", "Aunb", "Vunb", "Acf", "Ucf", "Vcf", "PST", "Arms", "Urms", "Vrms" };

        public AlarmViewModel(ISerialPortService serialPortService,MainViewModel mainVM)
        {
            _serialPortService = serialPortService;
            _serialPortService.DataReceived += OnAlarmDataReceived;
            OptionType = new ObservableCollection<string>() { "All","L1","L2","L3","N","∑","AVG"};
            AlarmData = new ObservableCollection<ALarmItem>();
            // Pre-fills one page of blank rows so the grid always has sixteen rows to bind to.
            for (int i = 1;i<=16;i++) AlarmData.Add(new ALarmItem());
            mainViewModel = mainVM;
            recodeData = new List<ALarmItem>();
            Pages = new ObservableCollection<int>();
            // The buffer length decides how many records one reply package may carry, and the
            // length checks in OnAlarmDataReceived use it too.
            maxPackageByte = _serialPortService.GetBufferLength();
            if (mainViewModel.AlarmCount > 0)
            {
                // Default of 240 records per package; for example, 500 alarms give 500 / 240 = 2
                // with 20 left over, so 3 packages.
                allPackage = mainViewModel.AlarmCount % 240 == 0 ? mainViewModel.AlarmCount / 240 : (mainViewModel.AlarmCount / 240) + 1;
                // Larger buffers hold buffer / 32 records each; for example, a 16384-byte buffer
                // gives 512 records, so 600 alarms need 2 packages.
                if (maxPackageByte > 8192)
                {
                    var recordsPerPackage = maxPackageByte / 32; // 每条记录32字节
                    // For this buffer size the record count is fixed at 1500 and maxPackageByte is
                    // set to 1500 * 32 = 48000, so the frame-length checks expect 48000 data
                    // bytes.
                    if (maxPackageByte == 49152)
                    {
                        recordsPerPackage = 1500;
                        maxPackageByte = 48000;
                    }
                    allPackage = mainViewModel.AlarmCount % recordsPerPackage == 0 ? mainViewModel.AlarmCount / recordsPerPackage : (mainViewModel.AlarmCount / recordsPerPackage) + 1;
                }

                AllPage = mainViewModel.AlarmCount % 16 == 0 ? mainViewModel.AlarmCount / 16 : (mainViewModel.AlarmCount / 16) + 1;
                // Only runs when there are alarms, so a zero count sends no request and opens no
                // dialog.
                getRecordData();
            }
            else
            {
                allPackage = 0;
                AllPage = 0;
            }
            SaveDataCommand = new RelayCommand(SaveData);
            ExportExcelCommand = new RelayCommand(ExportExcel);
        }
        /// <summary>
        /// Writes the alarm list to CSV through ExcelExportService, using a file name with a
        /// timestamp down to the second.
        /// </summary>
        private void ExportExcel()
        {
            // 获取当前时间戳作为文件名
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            var fileName = $"alarm{timestamp}";

            var excelExportService = new ExcelExportService();

            LoadingDialog loadingDialog = null;
            // The first successful report creates the dialog and shows it modally; if the dialog
            // returns false, the export is cancelled. Later reports only change its text, and a
            // failed report closes it.
            var progress = new Progress<(string content, bool success)>(data =>
            {
                if (!data.success)
                {
                    loadingDialog?.Close();
                    return;
                }
                if (loadingDialog == null)
                {
                    loadingDialog = new LoadingDialog("正在保存请不要关闭", -1, data.content);
                    if (!loadingDialog.ShowDialog().Value)
                    {
                        excelExportService.CancelExport();
                        return;
                    }
                }
                else
                {
                    loadingDialog.changeText(data.content, -1);
                }
            });
            // The processor writes four setting lines, a blank line, a section title and a column
            // header, then one row per recodeData entry in list order.
            excelExportService.ExportDataTableToCSV(
                new WorksheetCSVProcessor((StreamWriter writer, CancellationToken token, IProgress<(string content, bool success)> progressEx) =>
                {
                    // 写入基本信息
                    String t1 = "仪器当前设置信息,,";
                    // Each date and time field of macset_para is padded to two digits.
                    String t2 = $"记录时间,{string.Format("{0:00}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}",
                                PrecisionCalculator.macset_para.year,
                                PrecisionCalculator.macset_para.month,
                                PrecisionCalculator.macset_para.date,
                                PrecisionCalculator.macset_para.hour,
                                PrecisionCalculator.macset_para.min,
                                PrecisionCalculator.macset_para.sec)},";
                    String t3 = $"无功值计算,{(PrecisionCalculator.macset_para.calmeth == 1 ? "带谐波校准" : "不带谐波校准")},";
                    String t4 = $"电气连接方式,{GetConnectionType(PrecisionCalculator.macset_para.elecon)},";

                    writer.WriteLine(t1);
                    writer.WriteLine(t2);
                    writer.WriteLine(t3);
                    writer.WriteLine(t4);

                    writer.WriteLine();
                    writer.WriteLine("告警日志,,");
                    writer.WriteLine("序号,告警时间,告警通道,告警参数,告警阀值,超限极值,持续时间");

                    // A cancelled token throws here or inside the loop, which stops writing
                    // part-way through.
                    token.ThrowIfCancellationRequested(); // 在循环前检查
                    DateTime UpdateTime = DateTime.Now;
                    for (int i = 0; i < recodeData.Count; i++)
                    {
                        token.ThrowIfCancellationRequested(); // 每次循环检查
                        // Limits progress reports to about one every 100 ms, so long lists don't
                        // flood the UI thread.
                        if ((DateTime.Now - UpdateTime).TotalMilliseconds >= 100)
                        {
                            progressEx?.Report(($"正在处理第{8 + i}行", true));
                            UpdateTime = DateTime.Now;
                        }

                        // 写入数据行
                        var rowContent = $"< {i + 1} >,{recodeData[i].AlarmTime},{recodeData[i].Channel},{recodeData[i].Param},{recodeData[i].Threshold},{recodeData[i].Extremum},{recodeData[i].Duration}";
                        writer.WriteLine(rowContent);
                    }
                }),
                "alarm",
                fileName,
                progress);
        }
        // 辅助方法
        private string GetConnectionType(int type)
        {
            // Unknown type codes fall back to the same text as code 0.
            switch (type)
            {
                case 0: return "3相5线";
                case 1: return "3相4线";
                case 2: return "3相3线";
                case 3: return "单相";
                default: return "3相5线";
            }
        }
        /// <summary>
        /// Handles every frame the serial service raises. UI work such as the dialog and message
        /// boxes goes through Dispatcher.Invoke.
        /// </summary>
        private void OnAlarmDataReceived(object sender, byte[] data)
        {
            // Bytes 4 and 5 carry the package number, so shorter frames can't be checked.
            if (data == null || data.Length < 6)
                return;
            // Only frames starting 0x23 0x04 are alarm replies; all other traffic on the shared
            // event is ignored here.
            if (data[0] == 0x23 && data[1] == 0x04)
            {
                if (!isDataLoading)
                    return;
                var bytes = mainViewModel.GetSendBytes();
                // The package number in the reply must match bytes 6 and 7 of the last request
                // sent, so late or stray replies are dropped.
                if (bytes[6] != data[4] || bytes[7] != data[5])
                    return;
                // Big-endian zero-based package index turned into a one-based count; for example,
                // bytes 0x00, 0x02 mean the third package, and that is the last one when
                // allPackage is 3.
                int currentPackage = (data[4] << 8 | data[5]) + 1;
                bool isLast = currentPackage == allPackage;
                // With an 8192 buffer every package but the last must carry exactly 7680 data
                // bytes plus 8; the last may be shorter, e.g. 250 alarms give 8000 % 7680 = 320
                // data bytes plus 8.
                if (maxPackageByte == 8192)
                {
                    long remainingBytes = (mainViewModel.AlarmCount * 32) % 7680;
                    if (data.Length != 7680 + 8 && (remainingBytes == 0 ||
                        !isLast || (isLast && data.Length != remainingBytes + 8)))
                    {
                        StopAndShowError(data.Length - 8);
                        return;
                    }
                }
                else
                {
                    // Full packages must be maxPackageByte + 8 bytes long. For example, a 16384
                    // buffer with 600 alarms gives 19200 % 16384 = 2816, so the last frame must be
                    // 2824 bytes. When the remainder is 0, only full-size frames pass.
                    long remainingBytes = (mainViewModel.AlarmCount * 32) % maxPackageByte;
                    if (data.Length != maxPackageByte + 8)
                    {
                        if (remainingBytes == 0 ||
                            !isLast || (isLast && data.Length != remainingBytes + 8))
                        {
                            StopAndShowError(data.Length - 8);
                            return;
                        }
                    }
                }
                // Moves the progress bar one step for each accepted package.
                Application.Current.Dispatcher.Invoke(() => {
                    loadingDialog.ProgressAdd();
                });
                // Each record takes 32 bytes after the 8 framing bytes; for example, a 7688-byte
                // frame holds 240 records.
                for (int i = 0; i < (data.Length - 8) / 32; i++)
                {
                    // Record offsets count from i * 32 plus the 6-byte frame head; the first two
                    // bytes are the big-endian record number.
                    int no = (data[i * 32 + 6] << 8 | data[i * 32 + 7]);
                    var year = Convert.ToInt32(data[i * 32 + 8]);
                    var month = Convert.ToInt32(data[i * 32 + 9]);
                    var day = Convert.ToInt32(data[i * 32 + 10]);
                    var hour = Convert.ToInt32(data[i * 32 + 11]);
                    var min = Convert.ToInt32(data[i * 32 + 12]);
                    // The year is printed as the raw byte value, so it has no century digits.
                    string alarmTime = $"{year}/{month:00}/{day:00} {hour:00}:{min:00}";
                    int channelIndex = Convert.ToInt32(data[i * 32 + 13]);
                    int paramIndex = Convert.ToInt32(data[i * 32 + 14]);
                    // Records with an out-of-range channel or parameter are skipped, but the
                    // package still counts as received.
                    if (channelIndex >= channels.Length || paramIndex >= alarmParams.Length)
                        continue;
                    var channel = channels[channelIndex];
                    var param = alarmParams[paramIndex];
                    var paramSuffix = "";
                    // For example, parameter "Uh" with 3 in the following byte becomes "Uh03".
                    if ((new string[] { "|VAh|", "Ah", "Uh", "Vh" }).Contains(param)) paramSuffix=Convert.ToInt32(data[i*32+15]).ToString("00");
                    
                    // Reads two floats from 8 bytes: element 0 is the threshold and element 1 is
                    // the extremum.
                    var thresholdAndExtremum = Utils.ConvertBytesToFloatsFast(data, i * 32 + 17, 2 * 4);
                    // A zero direction byte gives ">"; any other value gives "<". It is prefixed
                    // to the threshold text.
                    var threshold = data[i * 32 + 16] == 0 ? ">" : "<";

                    // Per-record precision bytes for current and voltage; they affect only the
                    // extremum text, since the threshold is formatted with zero bytes.
                    byte[] a_precision=new byte[] {data[i*32+29],data[i*32+30],data[i*32+31],data[i*32+32]};
                    byte[] v_precision=new byte[] {data[i*32+33],data[i*32+34],data[i*32+35],data[i*32+36]};
                    // The parameter class decides which formatter is used for both the threshold
                    // and the extremum.
                    byte ParaType = PrecisionCalculator.GetAlarmParaType(data[i * 32 + 14]);
                    string thresholdStr = "";
                    if (ParaType == PrecisionCalculator.PARA_TYPE_CURRENT)
                    {
                        thresholdStr = PrecisionCalculator.CurrentDataToStr(0, thresholdAndExtremum[0], 1, 1, new byte[] { 0, 0, 0, 0 } );
                        
                    }else if (ParaType == PrecisionCalculator.PARA_TYPE_VOLTAGE)
                    {
                        thresholdStr = PrecisionCalculator.VoltageDataToStr(0, thresholdAndExtremum[0], 1, 1, new byte[] { 0, 0, 0, 0 });
                        
                    }
                    else if(ParaType == PrecisionCalculator.PARA_TYPE_W || ParaType== PrecisionCalculator.PARA_TYPE_VAR ||  ParaType == PrecisionCalculator.PARA_TYPE_VA)
                    {
                        thresholdStr = PrecisionCalculator.PowerDataToStr(ParaType, 0, thresholdAndExtremum[0], 1);
                    }
                    else
                    {
                        thresholdStr=PrecisionCalculator.TestDataToString(ParaType, thresholdAndExtremum[0]);
                    }

                    // One precision per channel, used only for power-type extremums.
                    var extremum_precision = PrecisionCalculator.CalRecPowerDisPrecision(a_precision,v_precision);

                    var extremum = "";
                    if (ParaType == PrecisionCalculator.PARA_TYPE_CURRENT)
                    {
                        extremum = PrecisionCalculator.CurrentDataToStr(0, thresholdAndExtremum[1], 1, 1, a_precision);

                    }
                    else if (ParaType == PrecisionCalculator.PARA_TYPE_VOLTAGE)
                    {
                        extremum = PrecisionCalculator.VoltageDataToStr(0, thresholdAndExtremum[1], 1, 1, v_precision);
                    }
                    else if (ParaType == PrecisionCalculator.PARA_TYPE_W || ParaType == PrecisionCalculator.PARA_TYPE_VAR || ParaType == PrecisionCalculator.PARA_TYPE_VA)
                    {
                        // Channels 0 to 2 use their own precision entry; every other channel,
                        // including N and the sums, uses entry 3.
                        if (data[i*32+13]<3)
                        {
                            extremum = PrecisionCalculator.PowerDataToStr(ParaType, extremum_precision[data[i*32+13]], thresholdAndExtremum[1], 1);
                        }
                        else
                        {
                            extremum = PrecisionCalculator.PowerDataToStr(ParaType, extremum_precision[3], thresholdAndExtremum[1], 1);
                        }
                    }
                    else
                    {
                        extremum = PrecisionCalculator.TestDataToString(ParaType,thresholdAndExtremum[1]);
                    }

                    // Little-endian 32-bit count in hundredths of a second; for example, 7200
                    // gives 72.00 s, shown as "1min12.00s".
                    var hold = (data[i * 32 + 25] | data[i * 32 + 26] << 8 | data[i * 32 + 27] << 16 | data[i * 32 + 28] << 24) * 0.01;
                    var duration = "";
                    // Picks the two largest units: under a minute shows seconds, then min+s,
                    // h+min, d+h up to 490 days (42336000 s), and "timeout" beyond that. For
                    // example, 90061 s gives "1d1h".
                    if (hold < 60)
                    {
                        duration = hold.ToString("0.00") + "s";
                    }else if (hold < 3600)
                    {
                        duration = ((int)hold / 60).ToString()+"min"+(hold%60).ToString("0.00")+"s";
                    }else if (hold < 86400)
                    {
                        duration = ((int)hold / 3600).ToString()+"h"+((int)hold%3600/60).ToString()+"min";
                    }else if (hold < 42336000)
                    {
                        duration = ((int)hold / 86400).ToString()+"d"+((int)hold%86400/3600).ToString()+"h";
                    }
                    else
                    {
                        duration = "timeout";
                    }

                    // No comes from the record itself, not from its position in the list.
                    recodeData.Add(new ALarmItem()
                    {
                        No = no,
                        AlarmTime = alarmTime,
                        Channel = channel,
                        Param = param + paramSuffix,
                        Threshold = threshold + thresholdStr,
                        Extremum = extremum,
                        Duration = duration
                    });
                }
                // The one-based count of packages received equals the zero-based index of the next
                // package; for example, after index 2 it requests index 3. Bytes 2 and 3 of the
                // reply are echoed back.
                if (currentPackage < allPackage)
                {
                    byte p_low = (byte)((currentPackage & 0xFF));
                    byte p_high = (byte)((currentPackage >> 8) & 0xFF);
                    byte[] sendBytes = { 0xa5, 0x07, 0x23, 0x04, data[2], data[3], p_high, p_low, 0x00, 0x00 };
                    mainViewModel.otherViewChangeSend(sendBytes, 1000, 10);
                }
                else
                {
                    // The reply's bytes 2 and 3 form the file name; getRecordData reads back
                    // "0.pqaf", so only a zero value there is found as a cache later.
                    DataService.SaveDataToPqaf(new LoadData() { type = "alarm", alarmData = recodeData, byteData = mainViewModel.setByte }, "alarm", $"{data[2] << 8 | data[3]}.pqaf");
          
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        loadingDialog.Close();
                    });
                }
            }
        }
        /// <summary>
        /// A usable cache fills recodeData straight away. Otherwise it sends the request for
        /// package index 0 and shows the progress dialog modally on the UI thread, while
        /// OnAlarmDataReceived fills the list as replies arrive.
        /// </summary>
        public void getRecordData()
        {
            isDataLoading = true;
            var fileData = DataService.LoadDataFromPqaf<LoadData>("alarm", "0.pqaf");
            // The cache is used only if the file loads, holds at least one alarm and is marked
            // "alarm".
            if (fileData != null && fileData.alarmData.Count>0 && fileData.type == "alarm")
            {
                recodeData = fileData.alarmData;
                IsCount = true;
            }
            else
            {
                byte[] sendBytes = { 0xa5, 0x07, 0x23, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                mainViewModel.otherViewChangeSend(sendBytes, 500, 10);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    loadingDialog = new LoadingDialog("正在传输数据", allPackage, "请等待数据传送，传送已完成");
                    // If the dialog returns false, later replies are ignored and the same frame
                    // that StopAndShowError sends goes out.
                    isDataLoading = (bool)loadingDialog.ShowDialog();
                    if (!isDataLoading)
                    {
                        mainViewModel.otherViewChangeSend(new byte[] { 0xa5, 0x04, 0x24, 0xec, 0x55, 0x00, 0x00 }, 1000, 10);
                        IsCount = true;
                    }
                });
            }
        }
        /// <summary>
        /// Builds the filtered list and the page numbers 1..AllPage. For "All" the filtered list is
        /// the same list object as recodeData. An empty result blanks all sixteen rows and sets
        /// AllPage to 0 with no pages.
        /// </summary>
        public void getPages(string type)
        {
            currentTypeList = recodeData;
            if (type != "All")
            {
                // FindAll returns a new list, so filtering never changes recodeData.
                currentTypeList = recodeData.FindAll(i => i.Channel == type);
            }
            Pages = new ObservableCollection<int>();
            if (currentTypeList.Count > 0)
            {
                AllPage = currentTypeList.Count % 16 == 0 ? currentTypeList.Count / 16 : (currentTypeList.Count / 16) + 1;
                for (int i = 1; i <= AllPage; i++)
                {
                    Pages.Add(i);
                }
            }
            else
            {
                for (int i = 0; i < 16; i++)
                {
                    AlarmData[i] = new ALarmItem();
                }
                AllPage = 0;
            }
        }
        /// <summary>
        /// Pages are one-based: slot i shows entry (page - 1) * 16 + i, so page 3 slot 0 shows
        /// entry 32, and slots past the end get blank rows.
        /// </summary>
        public void getRecord(int page, string type)
        {
            for (int i = 0;i<16;i++)
            {

                if (currentTypeList.Count > ((page - 1) * 16) + i)
                {
                    AlarmData[i] = currentTypeList[((page - 1) * 16) + i];
                }
                else
                {
                    AlarmData[i] = new ALarmItem();
                }
            }
        }
        /// <summary>
        /// Sends with a null frame and -1 first, then closes the dialog and reports the bad payload
        /// length, and finally sends the same frame used when the dialog is cancelled.
        /// </summary>
        private void StopAndShowError(int len)
        {
            mainViewModel.otherViewChangeSend(null, -1, 10);
            Application.Current.Dispatcher.Invoke(() => {
                loadingDialog.Close();
                MessageBox.Show($"帧长度错误，当前帧长度：{len}");
            });
            mainViewModel.otherViewChangeSend(new byte[] { 0xa5, 0x04, 0x24, 0xec, 0x55, 0x00, 0x00 }, 1000, 10);
        }
        public ICommand SaveDataCommand { get; }
        public ICommand ExportExcelCommand { get; }

        /// <summary>
        /// Saves the whole alarm list together with mainViewModel.setByte into a file named after
        /// the current time.
        /// </summary>
        private void SaveData()
        {
            LoadData loadData = new LoadData();
            loadData.type = "alarm";
            loadData.alarmData = recodeData;
            loadData.byteData = mainViewModel.setByte;
            var fileName = "alarm"+DateTime.Now.ToString("yyyyMMdd_HHmmss");
            DataService.SaveDataToLocalPqaf(loadData, "alarm", fileName + ".pqaf", true);

        }
        private bool _isCount;
        private LoadingDialog loadingDialog;
        private int allPackage;
        private int maxPackageByte;

        /// <summary>
        /// Set to true when the list comes from the cache or the user closes the transfer dialog
        /// with a false result.
        /// </summary>
        public bool IsCount
        {
            get { return _isCount; }
            set { SetProperty(ref _isCount, value); }
        }
        public void Dispose()
        {
            // 取消订阅串口事件，避免内存泄漏
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnAlarmDataReceived;
            }
        }
        /// <summary>
        /// Removes the event handler, then clears each collection and drops the reference.
        /// currentTypeList may be the same list as recodeData, and clearing an already-cleared list
        /// has no effect.
        /// </summary>
        public void Cleanup()
        {
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnAlarmDataReceived;
                _serialPortService = null;
            }

            mainViewModel = null;

            // 安全清理集合
            AlarmData?.Clear();
            AlarmData = null;

            recodeData?.Clear();
            recodeData = null;

            OptionType?.Clear();
            OptionType = null;

            Pages?.Clear();
            Pages = null;
            loadingDialog = null;

            // 清理数据引用
            currentTypeList?.Clear();
            currentTypeList = null;
        }
        /// <summary>
        /// Filled by getPages and read by getRecord.
        /// </summary>
        public List<ALarmItem> currentTypeList = new List<ALarmItem>();
    }
    /// <summary>
    /// One alarm row with change notification; the JsonPropertyName attributes fix the camel-case
    /// names used by System.Text.Json.
    /// </summary>
    public class ALarmItem : ViewModelBase
    {
        private int _no;
        private string _alarmTime;
        private string _channel;
        private string _param;
        private string _threshold;
        private string _extremum;
        private string _duration;

        [System.Text.Json.Serialization.JsonPropertyName("no")]
        public int No
        {
            get => _no;
            set => SetProperty(ref _no, value);
        }

        [System.Text.Json.Serialization.JsonPropertyName("alarmTime")]
        public string AlarmTime
        {
            get => _alarmTime;
            set => SetProperty(ref _alarmTime, value);
        }

        [System.Text.Json.Serialization.JsonPropertyName("channel")]
        public string Channel
        {
            get => _channel;
            set => SetProperty(ref _channel, value);
        }

        [System.Text.Json.Serialization.JsonPropertyName("param")]
        public string Param
        {
            get => _param;
            set => SetProperty(ref _param, value);
        }

        [System.Text.Json.Serialization.JsonPropertyName("threshold")]
        public string Threshold
        {
            get => _threshold;
            set => SetProperty(ref _threshold, value);
        }

        [System.Text.Json.Serialization.JsonPropertyName("extremum")]
        public string Extremum
        {
            get => _extremum;
            set => SetProperty(ref _extremum, value);
        }

        [System.Text.Json.Serialization.JsonPropertyName("duration")]
        public string Duration
        {
            get => _duration;
            set => SetProperty(ref _duration, value);
        }
    }
}
