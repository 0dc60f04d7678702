/*
 * Lists the transient records held in the main view model and downloads a record's waveform over
 * the serial service. A download starts with a request frame from getRecordData or SaveAll. Each
 * reply passes through OnTranDataReceived, which copies it into byteData and asks for the next
 * package until allPackageNum packages have arrived. The buffer is then split into eight channel
 * arrays and cached by record number, so later opens read the cache instead of the device.
 * isSaveAll and isDataLoading are shared by these paths and decide whether a finished record opens
 * the viewer or moves the download on to the next record.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Power_Quality_Analyser.Views;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// 暂态记录页面的ViewModel
    /// </summary>
    public class TransientViewModel : ViewModelBase, ICleanable
    {
        /// <summary>
        /// 串口对象
        /// </summary>
        private ISerialPortService _serialPortService;
        /// <summary>
        /// Holds 75 rows with two records per row. Record index i goes in row i for i below 75,
        /// otherwise in the second column of row i - 75.
        /// </summary>
        public ObservableCollection<Item> TranData { get; set; } // 暂态记录对象

        /// <summary>
        /// The source of the record list, colours, send buffer and navigation. It is also the only
        /// channel used for sending frames.
        /// </summary>
        public MainViewModel mainViewModel { get; set; }

        /// <summary>
        /// Channel name to samples for the record being shown or saved. Loading a cached record
        /// replaces it; a download rebuilds it from byteData.
        /// </summary>
        public Dictionary<string, float[]> recodeData { get; set; }

        /// <summary>
        /// The record being opened or saved. It supplies the export file name and is stored in
        /// every cached package.
        /// </summary>
        public TranRecord currentRecord { get; set; }
        /// <summary>
        /// 用于表示数据是否正在加载的布尔变量
        /// </summary>
        private bool isDataLoading = true;
        /// <summary>
        /// Created on the UI thread by getRecordData or SaveAll. The receive handler updates and
        /// closes it, so a reply must not arrive before it exists.
        /// </summary>
        private LoadingDialog loadingDialog;
        // 一键保存的变量
        private bool isSaveAll=false;
        //接收数据缓冲区
        public byte[] byteData = new byte[32768];
        //总的数据包数量
        private int allPackageNum;
        //单次通讯的最大字节数
        private int maxPackageByte;
        /// <summary>
        /// 构造函数，初始化各项组件和数据源
        /// </summary>
        /// <param name="mainVM">主视图模型实例</param>
        public TransientViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            // The handler is attached before any request is sent, so the first reply is not
            // missed.
            _serialPortService = serialPortService;
            _serialPortService.DataReceived += OnTranDataReceived;
            TranData = new ObservableCollection<Item>();
            // Numbers the rows 1 to 75 and 76 to 150. The displayed number is the record index
            // plus one.
            for (int i = 1; i <= 75; i++)
            {
                TranData.Add(new Item { No = i.ToString(), Description = string.Empty, No2 = (i + 75).ToString(), Description2 = string.Empty });
            }
            mainViewModel = mainVM;
            recodeData = new Dictionary<string, float[]>();
            // The largest payload one frame can carry. It sets both the package count and the
            // offset of each package in byteData.
            maxPackageByte = _serialPortService.GetBufferLength();
            // Rounds up so a partial last package is counted. With 1000 bytes per frame, 32768 /
            // 1000 gives 33 packages, and the last holds 768 bytes.
            allPackageNum = (int)(Math.Ceiling((double)byteData.Length / maxPackageByte));
            SaveAllCommand = new RelayCommand(async () => await SaveAll(), null);
            getRecord();
        }
        /// <summary>
        /// 全部保存的命令属性
        /// </summary>
        public ICommand SaveAllCommand { get; }
        /// <summary>
        /// 全部记录
        /// </summary>
        /// <returns></returns>
        private async Task SaveAll()
        {
            // With no records there is nothing to request, and the flags stay as they were.
            if (mainViewModel.TranObjects.Count == 0)
            {
                return;
            }
            isSaveAll = true;
            isDataLoading = true;
            int recordNo = 0;
            byte[] bytes;
            await Task.Run(() =>
            {
                // Skips records already cached. RecordIsLoaded also exports each one it finds, and
                // leaves currentRecord on the first record that still needs downloading.
                while (RecordIsLoaded(recordNo))
                {
                    recordNo++;
                }
                // If every record was cached, no request is sent and no dialog is shown.
                if (recordNo < mainViewModel.TranObjects.Count)
                {
                    byte lowByte = (byte)(recordNo & 0xFF);        // 取低8位
                    byte highByte = (byte)((recordNo >> 8) & 0xFF);
                    // Request frame for package 0 of a record, with the record number sent high
                    // byte first. Record 300 is sent as 0x01, 0x2C.
                    bytes = new byte[] { 0xA5, 0x07, 0x23, 0x05, highByte, lowByte, 0, 0, 0, 0 };
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        loadingDialog = new LoadingDialog("正在传输数据", allPackageNum, $"正在读取第{recordNo + 1}条记录，已完成 ");
                        recodeData = new Dictionary<string, float[]>();
                        // Requested only now, so the first reply finds the new dialog and record.
                        mainViewModel.otherViewChangeSend(bytes, 500, 10);
                        // Blocks until the dialog closes. A false result is treated as a user
                        // cancel, so the device is told to stop sending.
                        isDataLoading = (bool)loadingDialog.ShowDialog();
                        if (!isDataLoading)
                        {
                            isSaveAll = false;
                            // B0停止传送B1停止传送
                            mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0 }, 1000, 10);
                        }
                    });
                }
            });
        }
        /// <summary>
        /// 获取暂态触发列表信息
        /// </summary>
        /// <returns></returns>
        private void getRecord()
        {
            if (mainViewModel.TranObjects.Count > 0)
            {
                // Descriptions combine file name and time. The loop indexes TranData directly, so
                // the record count has to fit the 150 slots.
                for (int i = 0; i < mainViewModel.TranObjects.Count; i++)
                {
                    TranRecord tran = mainViewModel.TranObjects[i];
                    if (i < 75)
                    {
                        TranData[i].Description = tran.FileName + " " + tran.Time;
                    }
                    else
                    {
                        TranData[i - 75].Description2 = tran.FileName + " " + tran.Time;
                    }
                }
            }
        }
        /// <summary>
        /// 暂态数据接收事件处理
        /// </summary>
        private void OnTranDataReceived(object sender, byte[] data)
        {
            // Only transient data replies are handled, and only while a load is active. A
            // cancelled dialog sets isDataLoading to false, which makes late replies drop here.
            if (data[0] == 0x23 && data[1] == 5 && isDataLoading)
            {
                byte[] bytes = mainViewModel.GetSendBytes();
                // Bytes 6 and 7 of the last request hold the package index that was asked for. A
                // reply for any other index is ignored, so stale or repeated frames are not
                // copied.
                if (bytes[6] != data[4] || bytes[7] != data[5])
                {
                    return;
                }
                int recordNo = (data[2] << 8 | data[3]);
                // The reply carries a zero-based index, and the +1 makes it one-based. The package
                // that fills the buffer then equals allPackageNum.
                int packageNum = (data[4] << 8 | data[5]) + 1;
                int lastPackageByte = byteData.Length % maxPackageByte;
                bool isLastPackage = packageNum == allPackageNum;
                // Frames are 6 header bytes, then the payload, then 2 trailing bytes. A short
                // frame is accepted only if it is the last package and its payload exactly fills
                // the rest of the buffer. With 1000-byte packages the last frame must be 776
                // bytes. With 1024-byte packages nothing is left over, so every short frame is
                // rejected.
                if (data.Length < maxPackageByte + 8)
                {
                    if (lastPackageByte == 0 || !isLastPackage || (isLastPackage && data.Length != lastPackageByte + 8))
                    {
                        // On a length error the dialog is closed, the error is reported, and the
                        // device is told to stop sending.
                        mainViewModel.otherViewChangeSend(null, -1, 10);
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            loadingDialog.Close();
                            MessageBox.Show($"帧长度错误，当前帧长度：{data.Length - 8}");
                        }));
                        // B0停止传送B1停止传送
                        mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0 }, 1000, 10);
                        return;
                    }
                }
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    loadingDialog.ProgressAdd();
                }));
                // 将接收到的数据复制到数据缓冲区中
                Buffer.BlockCopy(data, 6, byteData, (packageNum - 1) * maxPackageByte, data.Length - 8);
                if (packageNum < allPackageNum)
                {
                    byte lowByte = (byte)(packageNum & 0xFF);        // 取低8位
                    byte highByte = (byte)((packageNum >> 8) & 0xFF);
                    // Asks for the next package of the same record. The record bytes are echoed
                    // from the reply, and packageNum, now one-based, is the zero-based index of
                    // the next package.
                    bytes = new byte[] { 0xA5, 0x07, 0x23, 0x05, data[2], data[3], highByte, lowByte, 0, 0 };
                    mainViewModel.otherViewChangeSend(bytes, 1000, 10);
                }
                else
                {
                    mainViewModel.otherViewChangeSend(null, -1, 10);
                    // Splits the 32768-byte buffer into eight consecutive 4096-byte blocks:
                    // voltages V1, V2, V3 and VN first, then currents A1, A2, A3 and AN.
                    recodeData.Add("V1", Utils.ConvertBytesToFloatsFast(byteData, 0, 4096 * 1));
                    recodeData.Add("V2", Utils.ConvertBytesToFloatsFast(byteData, 4096 * 1, 4096 * 1));
                    recodeData.Add("V3", Utils.ConvertBytesToFloatsFast(byteData, 4096 * 2, 4096 * 1));
                    recodeData.Add("VN", Utils.ConvertBytesToFloatsFast(byteData, 4096 * 3, 4096 * 1));
                    recodeData.Add("A1", Utils.ConvertBytesToFloatsFast(byteData, 4096 * 4, 4096 * 1));
                    recodeData.Add("A2", Utils.ConvertBytesToFloatsFast(byteData, 4096 * 5, 4096 * 1));
                    recodeData.Add("A3", Utils.ConvertBytesToFloatsFast(byteData, 4096 * 6, 4096 * 1));
                    recodeData.Add("AN", Utils.ConvertBytesToFloatsFast(byteData, 4096 * 7, 4096 * 1));
                    var package = new LoadData
                    {
                        type = "tran",
                        recodeData = recodeData,
                        currentRecord = currentRecord,
                        LineColors = mainViewModel.LineColors,
                        byteData = mainViewModel.setByte
                    };
                    // The cache name is the record number from the reply, such as "12.pqaf".
                    // getRecordData and RecordIsLoaded read the same name.
                    DataService.SaveDataToPqaf(package, "tran", $"{data[2] << 8 | data[3]}.pqaf");
                    // A single open closes the dialog and shows the record in TranRecordView.
                    // Saving all exports the record instead and continues with the next one.
                    if (!isSaveAll)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            loadingDialog.Close();
                            TreeItem treeItem = new TreeItem
                            {
                                Name = "",
                                Visible = Visibility.Collapsed,
                                Content = new TranRecordView(this),
                            };
                            mainViewModel.navigationViewModel.NavigateTo(treeItem);
                        }));
                    }
                    else
                    {
                        // Export name built from the number, the zero-padded number, the file
                        // name, and the time with slashes, colons and spaces removed. No 4, file
                        // "ABC" and time "12:05:09" give "5_05ABC_120509".
                        string fileName = (currentRecord.No + 1).ToString() + "_" + (currentRecord.No + 1).ToString("00") + currentRecord.FileName + "_" + Regex.Replace(currentRecord.Time, @"[/:\s]", "");
                        DataService.SaveDataToLocalPqaf(package, "tran", fileName + ".pqaf", false);
                        packageNum = 0;
                        // Continues after the record just received. Cached records are skipped and
                        // exported along the way.
                        recordNo += 1;
                        while (RecordIsLoaded(recordNo))
                        {
                            recordNo++;
                        }
                        if (recordNo < mainViewModel.TranObjects.Count)
                        {
                            byte lowByte = (byte)(recordNo & 0xFF);        // 取低8位
                            byte highByte = (byte)((recordNo >> 8) & 0xFF);
                            bytes = new byte[] { 0xA5, 0x07, 0x23, 0x05, highByte, lowByte, 0, 0, 0, 0 };
                            // The dialog stays open and is reset for the next record rather than
                            // reopened.
                            mainViewModel.otherViewChangeSend(bytes, 500, 10);
                            recodeData = new Dictionary<string, float[]>();
                            // A fresh buffer is used for the new record, because the previous
                            // byteData array is already stored in recodeData through the converted
                            // package.
                            byteData = new byte[32768];
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                loadingDialog.changeText($"正在读取第{recordNo + 1}条记录，已完成 ", allPackageNum);
                            });
                        }
                        else
                        {
                            // When no records are left, closing the dialog ends the ShowDialog
                            // call that SaveAll is waiting on.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                loadingDialog.Close();
                            }));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 获取数据并显示
        /// </summary>
        /// <param name="row">行数</param>
        public void getRecordData(int row)
        {
            // Clearing isSaveAll makes the final packet open the viewer instead of moving on to
            // the next record.
            isSaveAll = false;
            isDataLoading = true;
            // Set before the cache lookup, so both the viewer and a later download see this
            // record.
            currentRecord = mainViewModel.TranObjects[row];
            // A cached record is shown at once, with no serial traffic.
            var package = DataService.LoadDataFromPqaf<LoadData>("tran", $"{row}.pqaf");
            if (package != null && package.recodeData.Count > 0 && package.type == "tran")
            {
                recodeData = package.recodeData;
                TreeItem treeItem = new TreeItem
                {
                    Name = "",
                    Visible = Visibility.Collapsed,
                    Content = new TranRecordView(this),
                };
                mainViewModel.navigationViewModel.NavigateTo(treeItem);
            }
            else
            {
                byte lowByte = (byte)(row & 0xFF);        // 取低8位
                byte highByte = (byte)((row >> 8) & 0xFF);
                byte[] bytes = new byte[] { 0xA5, 0x07, 0x23, 0x05, highByte, lowByte, 0, 0, 0, 0 };
                // The request is sent before the dialog and buffers are created on the UI thread,
                // so the dialog and buffers must be ready before the first reply is handled.
                mainViewModel.otherViewChangeSend(bytes, 500, 10);
                // 必须调用ShowDialog()，否则无法阻塞当前代码的运行
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    loadingDialog = new LoadingDialog("正在传输数据", allPackageNum, "请等待数据传送，传送已完成");
                    // Clears what a previous download left in the buffer before the new packages
                    // arrive.
                    byteData = new byte[32768];
                    recodeData = new Dictionary<string, float[]>();
                    isDataLoading = (bool)loadingDialog.ShowDialog();
                    if (!isDataLoading)
                    {
                        // B0停止传送B1停止传送
                        mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0 }, 1000, 10);
                    }
                }));
            }
        }
        /// <summary>
        /// 判断是不是已经加载了数据
        /// </summary>
        private bool RecordIsLoaded(int recordNo)
        {
            // An index past the end returns false. This ends the skip loops in SaveAll and the
            // receive handler.
            if (recordNo < mainViewModel.TranObjects.Count)
            {
                // Set even when the record is not cached. The download that follows relies on this
                // to name the record and package it.
                currentRecord = mainViewModel.TranObjects[recordNo];
                var package = DataService.LoadDataFromPqaf<LoadData>("tran", $"{recordNo}.pqaf");
                if (package != null && package.recodeData.Count > 0 && package.type == "tran")
                {
                    // A cached record is exported again under its readable name, so saving all
                    // also produces files for records downloaded earlier.
                    recodeData = package.recodeData;
                    string fileName = (currentRecord.No + 1).ToString() + "_" + (currentRecord.No + 1).ToString("00") + currentRecord.FileName + "_" + Regex.Replace(currentRecord.Time, @"[/:\s]", "");
                    DataService.SaveDataToLocalPqaf(package, "tran", fileName + ".pqaf", false);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 实现Dispose方法
        /// </summary>
        public void Dispose()
        {
            // 解除数据接收事件监听
            if (_serialPortService != null)
            {
                // Only detaches the handler. Cleanup does the same and also drops the references.
                _serialPortService.DataReceived -= OnTranDataReceived;
            }
        }

        /// <summary>
        /// 实现Cleanup方法
        /// 用于清理资源并解除监听器注册
        /// </summary>
        public void Cleanup()
        {
            // 清理引用类型属性
            mainViewModel = null;
            // 解除数据接收事件监听（如果尚未解除）
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnTranDataReceived;
                // Nulling the service after detaching means a second Cleanup skips this step.
                _serialPortService = null;
            }
            loadingDialog = null;
            TranData?.Clear();
            TranData = null;
            recodeData?.Clear();
            recodeData = null;
            currentRecord = null;
            // After Cleanup the instance cannot load records again, because the buffer, lists and
            // main view model are gone.
            byteData = null;
        }
    }
    /// <summary>
    /// 列表项类，用于显示暂态记录列表
    /// </summary>
    public class Item : ViewModelBase
    {
        // 序号
        private string _no;
        /// <summary>
        /// Display number for the first column. The constructor sets it to the row index plus one.
        /// </summary>
        public string No
        {
            get { return _no; }
            set { SetProperty(ref _no, value); }
        }
        // 序号2
        private string _no2;
        /// <summary>
        /// Display number for the second column, always 75 above No.
        /// </summary>
        public string No2
        {
            get { return _no2; }
            set { SetProperty(ref _no2, value); }
        }
        // 描述内容
        private string _description;
        /// <summary>
        /// File name and time of the record in the first column. getRecord fills it in, and rows
        /// with no record stay empty.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { SetProperty(ref _description, value); }
        }
        // 描述内容2
        private string _description2;
        /// <summary>
        /// File name and time of the record in the second column, for record indexes 75 and above.
        /// </summary>
        public string Description2
        {
            get { return _description2; }
            set { SetProperty(ref _description2, value); }
        }
    }
    /// <summary>
    /// 基类，实现 INotifyPropertyChanged 接口
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Raises nothing when no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// propertyName defaults to the calling property, so the setters in Item pass no name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Setting an equal value raises no notification and returns false.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
