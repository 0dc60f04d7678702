/*
 * Downloads trend records from the instrument over the serial link packet by packet, caches each
 * as a pqaf file, and then either opens it in the trend view or exports it. getRecordData or
 * SaveAll picks a record and computes packetCount. They then build Layout and empty arrays through
 * getCurrentDataDictionary, send the first request and show a modal progress dialog.
 * OnTrendDataReceived checks each reply, hands its floats to Feed, and asks for the next packet
 * until the last one arrives. currentRecord, packetCount, recodeData and the Layout cursor are
 * shared by these paths, so all must be set before a request goes out.
 */
using Power_Quality_Analyser.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// The handler reaches the UI only through Application.Current.Dispatcher, and it touches
    /// loadingDialog, so a dialog must exist before any reply arrives.
    /// </summary>
    public class TrendViewModel : ViewModelBase, ICleanable
    {
        private ISerialPortService _serialPortService;
        public MainViewModel mainViewModel { get; set; }
        public ObservableCollection<Item> TrendData { get; set; }
        /// <summary>
        /// Maps each series key to one flat float array. It is replaced per download, swapped for
        /// cached data on a cache hit, and nulled by ExportReport.
        /// </summary>
        public Dictionary<string, float[]> recodeData { get; set; }
        public TrendRecord currentRecord { get; set; }

        public ICommand SaveAllCommand { get; }
        public ICommand ExportReportCommand { get; }
        private LoadingDialog loadingDialog = null;
        /// <summary>
        /// Gates the handler. Once a dialog returns false, later frames are ignored until a new
        /// download sets it true again.
        /// </summary>
        private bool isDataLoading = true;
        /// <summary>
        /// Harmonic orders chosen for the two groups, saved with the data as param0 and param1.
        /// </summary>
        public List<int> Xiebo0Num, Xiebo1Num;

        // 解析所需字段
        private (string key, int count)[] Layout = Array.Empty<(string, int)>();
        /// <summary>
        /// Together with _filledInType this is Feed's cursor: the Layout entry being filled and how
        /// many floats it already holds. getCurrentDataDictionary resets both, so a series can span
        /// packet boundaries.
        /// </summary>
        private int _typeIndex = 0;
        private int _filledInType = 0;
        /// <summary>
        /// Decides what happens after a record's last packet: open the trend view, or save an
        /// export copy and chain to the next record.
        /// </summary>
        private bool isSaveAll = false;
        private long packetCount = 0; // 当前记录总包数
        /// <summary>
        /// Payload bytes in a full packet. A full frame is this plus 8 bytes of framing.
        /// </summary>
        private int maxPackageByte = 0;

        public TrendViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            _serialPortService = serialPortService;
            _serialPortService.DataReceived += OnTrendDataReceived;

            TrendData = new ObservableCollection<Item>();
            // Fifty rows, each carrying two record slots numbered 1–50 and 51–100, which getRecord
            // labels.
            for (int i = 1; i <= 50; i++)
            {
                TrendData.Add(new Item()
                {
                    No = i.ToString(),
                    Description = string.Empty,
                    No2 = (i + 50).ToString(),
                    Description2 = string.Empty
                });
            }
            mainViewModel = mainVM;
            recodeData = new Dictionary<string, float[]>();
            maxPackageByte = _serialPortService.GetBufferLength();
            Xiebo0Num = new List<int>();
            Xiebo1Num = new List<int>();
            SaveAllCommand = new RelayCommand(async () => await SaveAll());
            ExportReportCommand = new RelayCommand(mainViewModel.ExportReport);
            getRecord();
        }


        /// <summary>
        /// Downloads every record that is not cached and not empty, exporting each one, and then
        /// offers to generate a report.
        /// </summary>
        private async Task SaveAll()
        {
            if (mainViewModel.TrendObjects.Count == 0) return;
            isSaveAll = true;
            isDataLoading = true;
            int row = 0;
            // Cache checks and re-exports run off the UI thread. The Dispatcher.Invoke below
            // blocks this worker until the modal dialog closes.
            await Task.Run(() =>
            {
                // RecordIsLoaded sets currentRecord and packetCount for the first row that still needs
                // downloading, and the request and dialog below depend on that.
                while (RecordIsLoaded(row))
                    row++;
                if (row < mainViewModel.TrendObjects.Count)
                {
                    // Requests packet 0 of the record; bytes 5..7 hold the packet number. Command
                    // bytes 35 (0x23) and 3 come back as the first two bytes of each reply, which
                    // is how the handler recognises them.
                    byte[] sendBytes = new byte[] { 0XA5, 7, 35, 3, Convert.ToByte(row), 0x00, 0x00, 0x00, 0x00, 0x00 };
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        loadingDialog = new LoadingDialog("正在传输数据", packetCount,
                            $"正在读取第{row + 1}条记录，已完成 ");
                        recodeData = new Dictionary<string, float[]>();
                        getCurrentDataDictionary();
                        // The request goes out only now, so the first reply finds the dialog,
                        // the fresh dictionary and the Layout in place.
                        mainViewModel.otherViewChangeSend(sendBytes, maxResponseTime: 600);
                        // ShowDialog blocks while the handler chains the remaining records. A
                        // false result ends the batch, sends the fixed command also used on the
                        // error path, and shows the export prompt.
                        isDataLoading = loadingDialog.ShowDialog().Value;
                        if (!isDataLoading)
                        {
                            isSaveAll = false;
                            mainViewModel.otherViewChangeSend(new byte[] { 0XA5, 4, 36, 0XEC, 85, 0, 0 }, maxResponseTime: 1000);
                            ExportReport();
                        }
                    });
                }
                else
                    Application.Current.Dispatcher.Invoke(ExportReport);
            });
        }

        /// <summary>
        /// Drops the downloaded state before asking, so the next download must build a fresh
        /// recodeData.
        /// </summary>
        private void ExportReport()
        {
            recodeData = null;
            currentRecord = null;
            Xiebo0Num.Clear();
            Xiebo1Num.Clear();
            if (MessageBox.Show("导出完成，是否生成报告？", "导出成功", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                mainViewModel.ExportReport();
            }
        }
        private void getRecord()
        {
            if (mainViewModel.TrendObjects.Count > 0)
            {
                for (int i = 0; i < mainViewModel.TrendObjects.Count; i++)
                {
                    TrendRecord record = mainViewModel.TrendObjects[i];
                    // Records 0–49 fill the left column and 50–99 the right column of the same 50
                    // rows.
                    if (i < 50)
                    {
                        TrendData[i].Description = record.FileName + "  " + record.StartTime + ">" + record.EndTime;
                    }
                    else
                    {
                        TrendData[i - 50].Description2 = record.FileName + "  " + record.StartTime + ">" + record.EndTime;
                    }
                }
            }
        }

        /// <summary>
        /// Handles one reply frame: a header of 0x23, 0x03, the row, and a three-byte packet
        /// number, then float payload, then 2 trailing bytes.
        /// </summary>
        private void OnTrendDataReceived(object sender, byte[] data)
        {
            if (data[0] == 0x23 && data[1] == 0x03 && isDataLoading)
            {
                byte[] sendByte = mainViewModel.GetSendBytes();
                // Bytes 5..7 of the last request hold the packet number asked for. A reply
                // carrying any other number is dropped, so stale or repeated frames never reach
                // Feed.
                if (sendByte[5] != data[3] || sendByte[6] != data[4] || sendByte[7] != data[5])
                {
                    return;
                }
                int row = Convert.ToInt32(data[2]);
                // Packet numbers on the wire are zero-based and big-endian in bytes 3..5; adding
                // one makes pkgNum one-based, so it equals packetCount on the last packet. Example:
                // bytes 00 01 2C give 300, so pkgNum is 301.
                long pkgNum = ((data[3] << 16) | (data[4] << 8) | data[5]) + 1;
                // Bytes left over for a short final packet. Example: AllGroup 2, AllDots 1000 and
                // maxPackageByte 1024 give 8000 bytes, and 8000 % 1024 = 832.
                long remainder = (currentRecord.AllGroup * currentRecord.AllDots * 4) % maxPackageByte;
                bool isFinalChunk = pkgNum == packetCount;
                if (data.Length < maxPackageByte + 8)
                {
                    // A short frame is accepted only as the final packet of a record whose size is
                    // not a whole number of packets, and only at exactly remainder + 8 bytes. In
                    // the example above that is 840. Anything else closes the dialog, reports the
                    // payload length, and sends the stop command.
                    if (remainder == 0 || (isFinalChunk == false) || (isFinalChunk == true && data.Length != remainder + 8))
                    {
                        mainViewModel.otherViewChangeSend();
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            loadingDialog.Close();
                            MessageBox.Show($"帧长度错误，当前帧长度：{data.Length - 8}");
                        });
                        mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 4, 36, 0xEC, 85, 0, 0 }, maxResponseTime: 1000);
                        return;
                    }
                }
                // The payload starts after the 6 header bytes and excludes the 8 framing bytes in
                // total.
                ReadOnlySpan<float> resultArray = Utils.ConvertBytesToFloatsFast(data, 6, data.Length - 8);
                Feed(resultArray);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    loadingDialog.ProgressAdd();
                });
                if (pkgNum < packetCount) // 不是最后一帧
                {
                    // pkgNum is already one more than the received zero-based number, so it is the
                    // next packet to ask for. Example: receiving packet 0 gives pkgNum 1, so bytes
                    // 00 00 01 are sent.
                    byte low = (byte)(pkgNum & 0xFF);
                    byte mid = (byte)((pkgNum >> 8) & 0xFF);
                    byte hi = (byte)((pkgNum >> 16) & 0xFF);
                    byte[] sendDataGroup = new byte[] { 0xA5, 7, 0x23, 3,
                        data[2], hi, mid, low, 0x00, 0x00 };
                    mainViewModel.otherViewChangeSend(sendDataGroup, maxResponseTime: 1000);
                }
                else
                {
                    mainViewModel.otherViewChangeSend();
                    // Stores the record under its row index, where getRecordData and
                    // RecordIsLoaded look for it next time.
                    LoadData saveData = new LoadData()
                    {
                        type = "trend",
                        recodeData = recodeData,
                        param0 = Xiebo0Num,
                        param1 = Xiebo1Num,
                        currentRecord = currentRecord,
                        LineColors = mainViewModel.LineColors,
                        byteData = mainViewModel.setByte
                    };
                    DataService.SaveDataToPqaf(saveData, "trend", $"{Convert.ToInt32(data[2])}.pqaf");
                    if (!isSaveAll)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            loadingDialog.Close();
                            var node = new TreeItem()
                            {
                                Name = "",
                                Visible = Visibility.Collapsed,
                                Content = new TrendTypeView(this)
                            };
                            mainViewModel.navigationViewModel.NavigateTo(node);
                            mainViewModel.SelectedItem = node;
                        });
                    }
                    else
                    {
                        // Example: row 2 with StartTime "12:30:45" gives "3_03" + FileName +
                        // "_123045" + "00". Slashes, colons and whitespace are stripped from the
                        // time.
                        string exportFileName = (row + 1) + "_"
                            + (row + 1).ToString("00")
                            + currentRecord.FileName + "_"
                            + Regex.Replace(currentRecord.StartTime, @"[/:\s]", "")
                            + "00";
                        DataService.SaveDataToLocalPqaf(saveData, "trend", exportFileName + ".pqaf", false);
                        // Looks for the next record to fetch. RecordIsLoaded re-exports cached
                        // rows on the way and leaves currentRecord and packetCount set for the row
                        // it stops at.
                        pkgNum = 0;
                        row++;
                        while (RecordIsLoaded(row))
                            row++;
                        if (row < mainViewModel.TrendObjects.Count)
                        {
                            byte[] sendBytes = new byte[] { 0XA5, 7, 35, 3, Convert.ToByte(row), 0x00, 0x00, 0x00, 0x00, 0x00 };
                            mainViewModel.otherViewChangeSend(sendBytes, maxResponseTime: 600);
                            recodeData = new Dictionary<string, float[]>();
                            getCurrentDataDictionary();
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Updates the same dialog's text and total, so one dialog spans
                                // the whole batch.
                                loadingDialog.changeText($"正在读取第{row + 1}条记录，已完成 ", packetCount);
                            });
                        }
                        else
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                loadingDialog.Close();
                            });
                    }
                }
            }
        }
        /// <summary>
        /// Copies a chunk into the series arrays in Layout order, picking up where the previous
        /// chunk stopped. Example: with Layout [(A,5),(B,3)], a 4-float chunk fills A[0..3]. The
        /// next 4 floats put 1 into A and 3 into B. Floats arriving after the last entry is full
        /// are dropped.
        /// </summary>
        public void Feed(ReadOnlySpan<float> chunk)
        {
            int idx = 0;
            while (idx < chunk.Length && _typeIndex < Layout.Length)
            {
                var (key, cnt) = Layout[_typeIndex];
                float[] arr = recodeData[key];
                int copyCnt = Math.Min(cnt - _filledInType, chunk.Length - idx);
                chunk.Slice(idx, copyCnt).CopyTo(arr.AsSpan(_filledInType));
                idx += copyCnt;
                _filledInType += copyCnt;
                if (_filledInType == cnt)
                {
                    _typeIndex++;
                    _filledInType = 0;
                }
            }
        }

        /// <summary>
        /// Opens one record. An empty record shows a message, a cached one opens directly, and any
        /// other is downloaded under a modal progress dialog.
        /// </summary>
        public void getRecordData(int row)
        {
            isDataLoading = true;
            currentRecord = mainViewModel.TrendObjects[row];
            if (currentRecord.AllDots == 0)
            {
                MessageBox.Show("当前记录为空！");
                return;
            }
            // Ceiling of total floats over floats per packet. Example: 2 × 1000 = 2000 floats at
            // 256 per packet is 7 remainder 208, so 8 packets.
            packetCount = currentRecord.AllGroup * currentRecord.AllDots % (maxPackageByte / 4) == 0 ?
                        currentRecord.AllGroup * currentRecord.AllDots / (maxPackageByte / 4) :
                        currentRecord.AllGroup * currentRecord.AllDots / (maxPackageByte / 4) + 1;
            // A cache counts only if it is typed "trend" and holds at least one series. Otherwise
            // the record is fetched again.
            LoadData saveData = DataService.LoadDataFromPqaf<LoadData>("trend", $"{row}.pqaf");
            if (saveData != null && saveData.recodeData.Count > 0 && saveData.type == "trend")
            {
                recodeData = saveData.recodeData;
                Xiebo0Num = saveData.param0;
                Xiebo1Num = saveData.param1;
                var node = new TreeItem()
                {
                    Name = "",
                    Visible = Visibility.Collapsed,
                    Content = new TrendTypeView(this)
                };
                mainViewModel.navigationViewModel.NavigateTo(node);
                mainViewModel.SelectedItem = node;
                return;
            }
            byte[] sendBytes = new byte[] { 0XA5, 7, 35, 3, Convert.ToByte(row), 0x00, 0x00, 0x00, 0x00, 0x00 };
            Application.Current.Dispatcher.Invoke(() =>
            {
                loadingDialog = new LoadingDialog("正在传输数据", packetCount, "请等待数据传送，传送已完成");
                recodeData = new Dictionary<string, float[]>();
                getCurrentDataDictionary();
                // The request goes out only once the dialog, dictionary and Layout are ready for
                // its first reply.
                mainViewModel.otherViewChangeSend(sendBytes, maxResponseTime: 600);
                // The dialog blocks until the handler closes it after the last packet, or until it
                // is cancelled. A false result stops the handler and sends the stop command.
                isDataLoading = loadingDialog.ShowDialog().Value;
                if (!isDataLoading)
                {
                    mainViewModel.otherViewChangeSend(new byte[] { 0XA5, 4, 36, 0XEC, 85, 0, 0 }, maxResponseTime: 1000);
                }
            });
        }

        /// <summary>
        /// Returns true for a row that needs no download: either it is empty (AllDots 0) or its
        /// cache exists, in which case it is also re-exported. Side effect: currentRecord and
        /// packetCount are left set for that row, and SaveAll and the handler rely on that for the next
        /// download.
        /// </summary>
        private bool RecordIsLoaded(int row)
        {
            if (row >= mainViewModel.TrendObjects.Count)
                return false;
            currentRecord = mainViewModel.TrendObjects[row];
            if (currentRecord.AllDots == 0)
            {
                return true;
            }
            packetCount = currentRecord.AllGroup * currentRecord.AllDots % (maxPackageByte / 4) == 0 ?
                        currentRecord.AllGroup * currentRecord.AllDots / (maxPackageByte / 4) :
                        currentRecord.AllGroup * currentRecord.AllDots / (maxPackageByte / 4) + 1;
            LoadData saveData = DataService.LoadDataFromPqaf<LoadData>("trend", $"{row}.pqaf");
            if (saveData != null && saveData.recodeData.Count > 0 && saveData.type == "trend")
            {
                recodeData = saveData.recodeData;
                Xiebo0Num = saveData.param0;
                Xiebo1Num = saveData.param1;
                string exportFileName = (currentRecord.No + 1) + "_"
                    + (currentRecord.No + 1).ToString("00")
                    + currentRecord.FileName + "_"
                    + Regex.Replace(currentRecord.StartTime, @"[/:\s]", "")
                    + "00";
                DataService.SaveDataToLocalPqaf(saveData, "trend", exportFileName + ".pqaf", false);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds the order in which the instrument streams series: first every entry in ParamList,
        /// then group 0 harmonics, then group 1. It allocates a zero-filled array for each and
        /// resets Feed's cursor and the harmonic order lists.
        /// </summary>
        private void getCurrentDataDictionary()
        {
            string[] selected = currentRecord.ParamList.ToArray();
            // Layout is sized from GroupNum, so each harmonic loop below must add exactly GroupNum
            // entries for Feed to fill the table in step with the stream.
            int totalLength = selected.Length + currentRecord.Xiebo0.GroupNum + currentRecord.Xiebo1.GroupNum;
            Layout = new (string, int)[totalLength];
            _typeIndex = 0;
            _filledInType = 0;
            Xiebo0Num = new List<int>();
            Xiebo1Num = new List<int>();
            for (int i = 0; i < selected.Length; i++)
            {
                // Values per point for that parameter, taken from Utils.paramsName, times the
                // number of points.
                int cnt = Utils.paramsName[selected[i]] * (int)currentRecord.AllDots;
                Layout[i] = (selected[i], cnt);
                recodeData[selected[i]] = new float[cnt];
            }
            int index = selected.Length;
            if (currentRecord.Xiebo0.GroupNum > 0)
            {
                if (currentRecord.Xiebo0.IsSingle)
                {
                    // Single mode keeps only odd orders. Example: startCount 2 and endCount 9 bump
                    // 2 to 3, giving keys with suffixes 03, 05, 07 and 09.
                    for (int i = currentRecord.Xiebo0.startCount; i <= currentRecord.Xiebo0.endCount; i += 2)
                    {
                        if (i % 2 == 0) i += 1;
                        string key = currentRecord.Xiebo0.Name + i.ToString("00");
                        // Each harmonic holds three values per point. Keys are the group Name plus
                        // the two-digit order.
                        int cnt = (int)currentRecord.AllDots * 3;
                        Layout[index] = (key, cnt);
                        recodeData[key] = new float[cnt];
                        index++;
                        Xiebo0Num.Add(i);
                    }
                }
                else
                {
                    for (int i = currentRecord.Xiebo0.startCount; i <= currentRecord.Xiebo0.endCount; i++)
                    {
                        string key = currentRecord.Xiebo0.Name + i.ToString("00");
                        int cnt = (int)currentRecord.AllDots * 3;
                        Layout[index] = (key, cnt);
                        recodeData[key] = new float[cnt];
                        index++;
                        Xiebo0Num.Add(i);
                    }
                }
            }
            // Same scheme as group 0, appended after it in Layout and recorded in Xiebo1Num.
            if (currentRecord.Xiebo1.GroupNum > 0)
            {
                if (currentRecord.Xiebo1.IsSingle)
                {
                    for (int i = currentRecord.Xiebo1.startCount; i <= currentRecord.Xiebo1.endCount; i += 2)
                    {
                        if (i % 2 == 0) i += 1;
                        string key = currentRecord.Xiebo1.Name + i.ToString("00");
                        int cnt = (int)currentRecord.AllDots * 3;
                        Layout[index] = (key, cnt);
                        recodeData[key] = new float[cnt];
                        index++;
                        Xiebo1Num.Add(i);
                    }
                }
                else
                {
                    for (int i = currentRecord.Xiebo1.startCount; i <= currentRecord.Xiebo1.endCount; i++)
                    {
                        string key = currentRecord.Xiebo1.Name + i.ToString("00");
                        int cnt = (int)currentRecord.AllDots * 3;
                        Layout[index] = (key, cnt);
                        recodeData[key] = new float[cnt];
                        index++;
                        Xiebo1Num.Add(i);
                    }
                }
            }
        }
        /// <summary>
        /// Only detaches the serial handler. All state stays in place.
        /// </summary>
        public void Dispose()
        {
            // 清理串口服务
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnTrendDataReceived;
            }
        }
        /// <summary>
        /// Detaches the handler and drops every reference. The instance cannot run a download or a
        /// command afterwards.
        /// </summary>
        public void Cleanup()
        {
            // 取消事件订阅
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnTrendDataReceived;
                _serialPortService = null;
            }
            mainViewModel = null;
            // 清空大型集合
            loadingDialog = null;
            TrendData?.Clear();
            TrendData = null;

            recodeData?.Clear();
            recodeData = null;

            currentRecord = null;
            Xiebo0Num?.Clear();
            Xiebo0Num = null;

            Xiebo1Num?.Clear();
            Xiebo1Num = null;
        }
    }
}
