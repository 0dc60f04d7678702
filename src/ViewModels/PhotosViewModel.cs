/*
 * Downloads screenshots from the instrument over the serial port in fixed-size packages, caches
 * each one as a .pqaf file, and then either shows it or exports it as an image. The constructor
 * subscribes OnPhotoDataReceived to the port and works out how many packages make up one image.
 * getRecordData fetches a single record for viewing, while SaveAll walks the records in order,
 * exporting cached ones and requesting the first uncached one. Each reply is copied into byteData,
 * and the handler itself requests the next package or record, so a download advances one reply at
 * a time. isSaveAll, isDataLoading, currentRecord, byteData and loadingDialog are shared by these
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using ClosedXML.Excel;
using System.Threading.Tasks;
using Power_Quality_Analyser.Views;

namespace Power_Quality_Analyser.ViewModels
{
    public class PhotosViewModel : ViewModelBase, ICleanable
    {
        // 指向MainViewmodel
        public MainViewModel mainViewModel { get; set; }
        // 串口服务
        private ISerialPortService _serialPortService;

        //表格
        public ObservableCollection<Item> PhotoData { get; set; }

        //记录保存的数据
        public Dictionary<string, float[]> recodeData { get; set; }

        //当前记录
        public PhotoRecord currentRecord { get; set; }

        // 标识是否正在接收数据
        private bool isDataLoading = true;
        /// <summary>
        /// Created on the UI thread for each download; the receive handler advances, retitles and
        /// closes it through the dispatcher.
        /// </summary>
        private LoadingDialog loadingDialog;

        public ICommand SaveAllCommand { get; }
        /// <summary>
        /// When true, a finished record is exported as an image and the next uncached record is
        /// requested, instead of opening the detail view.
        /// </summary>
        private bool isSaveAll = false;


        //每帧数据最大长度
        private int allPackageNum;
        /// <summary>
        /// Payload bytes per package, taken from the serial service's buffer length; allPackageNum
        /// is the number of packages for one 614400-byte image.
        /// </summary>
        private int maxPackageByte;
        //总数据长度为 640*480*2 = 614400
        public byte[] byteData = new byte[640 * 480 * 2];
        public PhotosViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            _serialPortService = serialPortService;
            _serialPortService.DataReceived += OnPhotoDataReceived;

            // 初始化数据和命令
            PhotoData = new ObservableCollection<Item>();

            //表格初始化30行,动态数据
            for (var i = 1; i <= 30; i++)
            {
                // Row i shows record i-1 in its left column and record i+29 in its right column,
                // so the 30 rows cover up to 60 records.
                PhotoData.Add(new Item { No = i.ToString(), Description = string.Empty, No2 = (i + 30).ToString(), Description2 = string.Empty });
            }

            mainViewModel = mainVM;
            recodeData = new Dictionary<string, float[]>();

            maxPackageByte = _serialPortService.GetBufferLength();
            // With a 1000-byte buffer, 614400 / 1000 = 614.4, which rounds up to 615 packages with
            // 400 bytes in the last; with 4096 the result is exactly 150 full packages.
            allPackageNum = (int)Math.Ceiling((double)(byteData.Length) / maxPackageByte);

            SaveAllCommand = new RelayCommand(async () => await SaveAll());

            // Reads mainViewModel.PhotoObjects, so mainViewModel must be assigned before this
            // call.
            getRecord();

        }

        /// <summary>
        /// 保存所有截图
        /// </summary>
        private async Task SaveAll()
        {
            //如果没有截图则直接返回
            if (mainViewModel.PhotoObjects.Count == 0) { return; }
            //标志位
            isSaveAll = true;
            isDataLoading = true;
            //记录数
            var recordNo = 0;
            // Runs on a worker thread; the dispatcher call below blocks it until the modal dialog
            // closes.
            await Task.Run(() =>
            {
                // Skips records already cached as .pqaf files and exports each as an image; when
                // the loop stops, currentRecord is the first uncached record, which the handler
                // later uses for the file name.
                while (RecordIsLoaded(recordNo))
                {
                    recordNo++;
                }
                if (recordNo < mainViewModel.PhotoObjects.Count)
                {
                    byte num_low = (byte)(recordNo & 0xFF);
                    byte num_high = (byte)((recordNo >> 8) & 0xFF);
                    // Request layout is header bytes, record number high then low, then package
                    // number 0 high and low; replies echo the package number.
                    byte[] fetchData = [0xA5, 0x07, 0x23, 0x08, num_high, num_low, 0x00, 0x00, 0x00, 0x00];
                    Application.Current.Dispatcher.Invoke(() =>
                    {                        
                        loadingDialog = new LoadingDialog("正在传输数据", allPackageNum, $"正在读取第{recordNo+1}张截图，已完成 ");
                        byteData = new byte[640 * 480 * 2];
                        // Requested only now, so the first reply finds the new dialog and buffer.
                        mainViewModel.otherViewChangeSend(fetchData, 600, 10);
                        // A false or missing dialog result ends batch mode and sends the same
                        // fixed command that the error path sends.
                        isDataLoading = loadingDialog.ShowDialog() ?? false;
                        if (!isDataLoading)
                        {
                            isSaveAll = false;
                            mainViewModel.otherViewChangeSend([0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0x00], 1000, 10);
                        }
                        
                    });
                }
            });
        }

        /// <summary>
        /// 获取截屏记录数据
        /// </summary>
        /// <returns></returns>
        private void getRecord()
        {
            if (mainViewModel.PhotoObjects.Count > 0)
            {

                // 填充数据
                for (var i = 0; i < mainViewModel.PhotoObjects.Count; i++)
                {
                    var datum = mainViewModel.PhotoObjects[i];
                    // Records 0-29 fill the left column; record 45, for example, goes to
                    // PhotoData[15].Description2.
                    if (i < 30)
                    {
                        var item = PhotoData[i];
                        item.Description = datum.PhotoType + "  " + datum.Time;
                    }
                    else
                    {
                        //前后30个都显示
                        var item = PhotoData[i - 30];
                        item.Description2 = datum.PhotoType + "  " + datum.Time;
                    }
                }
            }
        }

        // 处理截图数据
        private void OnPhotoDataReceived(object sender, byte[] data)
        {

            // An accepted reply has a 6-byte header and 2 further bytes around the payload, so
            // anything shorter than 8 bytes cannot be a package.
            if (data == null || data.Length < 8)
            {
                return;
            }
            // Replies are handled only while isDataLoading is set; a download sets it, and the
            // dialog result replaces it once the dialog closes.
            if (data[0] == 0x23 && data[1] == 0x08 && isDataLoading)
            {
                //获取打发送的数据，用于检验接收的数据是否为截图数据
                byte[] sentBytes = mainViewModel.GetSendBytes();
                // Bytes 6 and 7 of the last request hold the package number asked for; a reply
                // carrying any other package number is dropped.
                if (sentBytes[6] != data[4] || sentBytes[7] != data[5])
                {
                    return;
                }
                //截图记录Num
                int recordNo = data[2] << 8 | data[3];
                //当前帧数
                int currentPackageNum = (data[4] << 8 | data[5]) + 1;
                // The reply's package number is zero-based and currentPackageNum is one-based, so
                // zero-based package 614 of 615 becomes 615, the last.
                if (currentPackageNum < 1 || currentPackageNum > allPackageNum)
                {
                    return;
                }
                // 计算最后一帧的长度
                int lastFrameLength = byteData.Length % maxPackageByte;
                //bool判断是否为最后一帧
                bool isLastFrame = (currentPackageNum == allPackageNum);

                //正常情况最后一帧数据长度不会超过maxLength+8
                if (data.Length < maxPackageByte + 8)
                {
                    // A short reply is accepted only as the last package of an image whose size is
                    // not a multiple of the package size, and only if its payload equals that
                    // remainder; with 1000-byte packages the last reply must be 408 bytes long.
                    // Anything else aborts the download, closes the dialog and shows the payload
                    // length.
                    if (lastFrameLength == 0 || !isLastFrame || (isLastFrame && (data.Length != lastFrameLength + 8)))
                    {
                        mainViewModel.otherViewChangeSend(null, -1, 10);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                        loadingDialog.Close();
                            MessageBox.Show($"帧长度错误，当前帧长度：{data.Length - 8}");
                        });
                        mainViewModel.otherViewChangeSend([0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0x00], 1000, 10);
                        return;
                    }
                }

                //进度条加一
                Application.Current.Dispatcher.Invoke(() =>
                {
                    loadingDialog.ProgressAdd();
                });

                //将数据复制到byteData中
                if (isLastFrame && lastFrameLength != 0)
                {
                    // The payload starts after the 6-byte header and lands at its package offset;
                    // package 615 of 1000-byte packages writes 400 bytes at offset 614000.
                    Buffer.BlockCopy(data, 6, byteData, (currentPackageNum - 1) * maxPackageByte, lastFrameLength);
                }
                else
                {
                    // Longer replies are accepted, but only maxPackageByte payload bytes are
                    // copied.
                    Buffer.BlockCopy(data, 6, byteData, (currentPackageNum - 1) * maxPackageByte, maxPackageByte);
                }

                if (currentPackageNum < allPackageNum)
                {
                    byte num_low = (byte)(currentPackageNum & 0xFF);
                    byte num_high = (byte)((currentPackageNum >> 8) & 0xFF);
                    // The one-based number of the package just stored equals the zero-based number
                    // of the next package, so it is sent unchanged; the record number is echoed
                    // from the reply.
                    byte[] fetchData = [0xA5, 0x07, 0x23, 0x08, data[2], data[3], num_high, num_low, 0x00, 0x00];
                    mainViewModel.otherViewChangeSend(fetchData, 1000, 10);
                }
                else
                {
                    // The full image is cached under its record number, so getRecordData and
                    // RecordIsLoaded can later load it without a download.
                    mainViewModel.otherViewChangeSend(null, -1, 10);
                    //保存数据
                    DataService.SaveDataToPqaf(new LoadData { type = "photo", byteData = byteData }, "photo", $"{recordNo}.pqaf");
                    if (!isSaveAll) //如果不处于保存所有的状态则显示截图，否则继续迭代
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            //销毁弹出框
                            loadingDialog.Close();
                            // The detail view receives this view model, whose byteData now holds
                            // the complete image.
                            TreeItem treeItem = new TreeItem { Name = "", Visible = Visibility.Collapsed, Content = new PhotosDetailView(this) };
                            mainViewModel.navigationViewModel.NavigateTo(treeItem);
                            mainViewModel.SelectedItem = treeItem;
                        });
                    }
                    else
                    {
                        //处理完数据之后的处理
                        currentPackageNum = 0;
                        //保存图片时去除时间中的分隔符和空白
                        string fileName = currentRecord.No + 1 + "_" + currentRecord.PhotoType
                            + System.Text.RegularExpressions.Regex.Replace(currentRecord.Time, "[/:\\s]", "");
                        // currentRecord is the record being downloaded, as set by RecordIsLoaded;
                        // '/', ':' and whitespace are stripped from its time to build the file
                        // name.
                        DataService.SaveBitmapSource(Utils.CreateImageFrom16BitBytes(byteData, 640, 480), "photo", fileName, false, false);
                        recordNo++;
                        // Moves past the finished record and past any cached records after it,
                        // exporting those as it goes.
                        while (RecordIsLoaded(recordNo))
                        {
                            recordNo++;
                        }
                        if (recordNo < mainViewModel.PhotoObjects.Count)
                        {
                            //获取下一个数据
                            byte num_low = (byte)(recordNo & 0xFF);
                            byte num_high = (byte)((recordNo >> 8) & 0xFF);
                            byte[] fetchData = [0xA5, 0x07, 0x23, 0x08, num_high, num_low, 0x00, 0x00, 0x00, 0x00];
                            mainViewModel.otherViewChangeSend(fetchData, 600, 10);
                            byteData = new byte[640 * 480 * 2];
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Keeps the open dialog for the next record, giving it new text
                                // and the package count again.
                                loadingDialog.changeText($"正在读取第{recordNo + 1}张截图，已完成 ", allPackageNum);
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Closing the dialog returns control from ShowDialog in SaveAll,
                                // which then acts on the dialog result.
                                loadingDialog.Close();
                            });
                        }
                    }
                }
            }
        }

        // 获取内存中的截图数据
        public void getRecordData(int row)
        {
            // Single-record view: clearing batch mode makes a finished download open the detail
            // view.
            isSaveAll = false;
            //激活数据接收和接收回显
            isDataLoading = true;
            //将当前记录修改为选中的记录
            currentRecord = mainViewModel.PhotoObjects[row];
            //首先尝试从本地则文件读取数据
            var data = DataService.LoadDataFromPqaf<LoadData>("photo", $"{row}.pqaf");
            // A cached .pqaf file is used as it is, and no request is sent.
            if (data != null && data.type == "photo")
            {
                byteData = data.byteData;
                TreeItem treeItem = new TreeItem { Name = "", Visible = Visibility.Collapsed, Content = new PhotosDetailView(this) };
                mainViewModel.navigationViewModel.NavigateTo(treeItem);
            }
            else
            {
                //如果本地没有数据则发送请求数据的命令
                byte num_low = (byte)(row & 0xFF);
                byte num_high = (byte)((row >> 8) & 0xFF);
                // Same request layout as in SaveAll: record number, then package 0.
                byte[] fetchData = [0xA5, 0x07, 0x23, 0x08, num_high, num_low, 0x00, 0x00, 0x00, 0x00];
                mainViewModel.otherViewChangeSend(fetchData, 600, 10);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    loadingDialog = new LoadingDialog("正在传输数据", allPackageNum, "请等待数据传送，传送已完成");
                    byteData = new byte[640 * 480 * 2];
                    // Blocks until the handler closes the dialog or the user dismisses it; a false
                    // result sends the fixed command.
                    isDataLoading = loadingDialog.ShowDialog() ?? false;
                    if (!isDataLoading)
                    {
                        mainViewModel.otherViewChangeSend([0xA5, 0x04, 0x24, 0xEC, 0x55, 0x00, 0x00], 1000, 10);
                    }
                });
            }
        }

        /// <summary>
        /// 检测记录是被已经保存
        /// </summary>
        /// <param name="recordNo"></param>
        private bool RecordIsLoaded(int recordNo)
        {
            // Returns false past the last record, which ends the skip loops in SaveAll and the
            // handler.
            if (recordNo >= mainViewModel.PhotoObjects.Count) { return false; }
            // Set even when the record is not cached, because SaveAll and the handler rely on it
            // to name the exported image.
            currentRecord = mainViewModel.PhotoObjects[recordNo];
            var data = DataService.LoadDataFromPqaf<LoadData>("photo", $"{recordNo}.pqaf");
            if (data != null && data.type == "photo")
            {
                byteData = data.byteData;
                //保存图片时去除时间中的分隔符和空白
                string fileName = currentRecord.No + 1 + "_" + currentRecord.PhotoType
                    + System.Text.RegularExpressions.Regex.Replace(currentRecord.Time, "[/:\\s]", "");
                // Cached records are exported right away, so a batch run produces an image for
                // every record, whether cached or downloaded.
                DataService.SaveBitmapSource(Utils.CreateImageFrom16BitBytes(byteData, 640, 480), "photo", fileName, false, false);
                return true;
            }
            else { return false; }
        }

        /// <summary>
        /// 释放串口资源
        /// </summary>
        public void Dispose()
        {
            if (_serialPortService != null)
            {
                // Stops replies from reaching this view model; this method does not close the port
                // service itself.
                _serialPortService.DataReceived -= OnPhotoDataReceived;
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Cleanup()
        {
            // 清理串口服务事件
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnPhotoDataReceived;
                // Nulling the service makes a later Dispose skip the unsubscribe.
                _serialPortService = null;
            }

            // 清理大型数据容器
            mainViewModel = null;
            loadingDialog = null;
            PhotoData?.Clear();
            PhotoData = null;
            recodeData?.Clear();
            recodeData = null;
            // After this the instance has no collections, buffer or port, so it cannot be used
            // again.
            byteData = null;
        }
    }
}
