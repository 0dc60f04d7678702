/*
 * Downloads one recorded inrush event from the device over the serial port, one page at a time,
 * and builds it into named float series for display. The constructor sizes the transfer from the
 * event's settings. getRecordData either reuses a saved copy or sends the first page request and
 * opens a modal progress dialog. Each reply reaches OnInrushDataReceived under a lock, is checked
 * against the last request and added to recodeData, then answered with the next page request;
 * after the last page the record is saved and the record view opens. StopAndShowError aborts on a
 * bad frame length, and Cleanup detaches the handler under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Power_Quality_Analyser.Views;

namespace Power_Quality_Analyser.ViewModels
{
    public class InrushViewModel : ViewModelBase , ICleanable
    {
        private ISerialPortService _serialPortService;
        private LoadingDialog loadingDialog;
        /// <summary>
        /// Total number of reply packets expected for the current event. It is also the maximum of
        /// the progress dialog, and the handler saves and finishes when the received count reaches
        /// it.
        /// </summary>
        private int allPackageNum = 0;
        /// <summary>
        /// Replies are processed only while this is true. getRecordData sets it to true and sets it
        /// to false when the progress dialog returns false.
        /// </summary>
        private bool isDataLoading = true;
        /// <summary>
        /// Payload size of a full frame, taken from the serial service. A waveform frame of any
        /// other size is accepted only as the last packet.
        /// </summary>
        private int maxPackageByte = 0;
        /// <summary>
        /// Collects payload bytes over several packets for each of the first 13 blocks until that
        /// block's exact byte size is reached.
        /// </summary>
        private List<byte> receivebytes = new List<byte>();
        private readonly object _lockObject = new object();
        public MainViewModel mainViewModel { get; set; }
        public ObservableCollection<Inrush> TranData { get; set; }
        /// <summary>
        /// Keys come from Utils.inrushRecordName in table order, so Count also tracks progress: 0
        /// means the threshold block is next, 1 to 12 means the information blocks, and 13 or more
        /// means the waveform stage.
        /// </summary>
        public Dictionary<string, List<float>> recodeData { get; set; }
        public ICommand getRecordCommand { get; }
        public Visibility IsShowRecord { get; set; }
        public Visibility IsShowNull { get; set; }
        public InrushViewModel(ISerialPortService serialPortService, MainViewModel mainVM)
        {
            _serialPortService = serialPortService;
            // Cleanup and Dispose remove this subscription. Without that, the view model stays
            // attached to the port.
            _serialPortService.DataReceived += OnInrushDataReceived;
            mainViewModel = mainVM;
            // Packet counts and the settings table are built only when a recorded inrush event
            // exists. Otherwise the empty-record view is shown and allPackageNum stays 0.
            if (mainViewModel.InrushObjects != null)
            {
                IsShowRecord = Visibility.Visible;
                IsShowNull = Visibility.Collapsed;
                TranData = new ObservableCollection<Inrush>
                {
                    new Inrush{Label="开始阈值",Value=mainViewModel.InrushObjects.Threshold.ToString("0000")
                                            +mainViewModel.InrushObjects.TS_Unit+"(RMS)"},
                    new Inrush{Label="触发通道",Value=mainViewModel.InrushObjects.TriggerChannel},
                    new Inrush{Label="告警回差",Value=mainViewModel.InrushObjects.HuiCha},
                    new Inrush{Label="开始时间",Value= mainViewModel.InrushObjects.BeginTime },
                    new Inrush{Label="持续时间",Value= (mainViewModel.InrushObjects.DurationTime/1000f).ToString("0.000")+"s"  },
                };
                recodeData = new Dictionary<string, List<float>>();
                maxPackageByte = _serialPortService.GetBufferLength();
                // The packet count must match what the device sends, because the load stops when
                // package reaches allPackageNum. The first term covers the threshold block of
                // ceil(AllT/10) floats at 8192 bytes per packet. The second covers 12 blocks of
                // AllT*2 floats each. The third covers the waveforms, at ceil(maxPackageByte/256)
                // samples of AllT per packet.
                int package1 = (int)Math.Ceiling(((Math.Ceiling(mainViewModel.InrushObjects.AllT/10d)*4d+0d)/8192d));
                int package2 = (int)Math.Ceiling(mainViewModel.InrushObjects.AllT*8/8192d)*12;
                int package3 = (int)Math.Ceiling(mainViewModel.InrushObjects.AllT/Math.Ceiling(maxPackageByte/8d/4d/64d));
                // Worked example with AllT = 1001 and maxPackageByte = 8192. package1 =
                // ceil(101*4/8192) = 1. package2 = ceil(8008/8192)*12 = 12. package3 =
                // ceil(1001/4) = 251, so 264 packets in total.
                allPackageNum = package1 + package2 + package3;
            }
            else
            {
                IsShowNull = Visibility.Visible;
                IsShowRecord = Visibility.Collapsed;
            }
            // Runs getRecordData when the view invokes the command.
            getRecordCommand = new RelayCommand(getRecordData);
        }

       
        /// <summary>
        /// Runs on the thread that raises DataReceived, so every dialog and navigation call inside
        /// it goes through Dispatcher.Invoke.
        /// </summary>
        private void OnInrushDataReceived(object sender, byte[] data)
        {
            lock (_lockObject)
            {
                // Only frames that start with 0x23 and have type 0x06 belong to the inrush
                // transfer. All other frames are ignored, and so is every frame after Cleanup.
                if (data[0] != 0x23 || mainViewModel == null)
                {
                    return;
                }
                if (data[1] == 0x06)
                {
                    if(isDataLoading)
                    {
                        byte[] sendData = mainViewModel.GetSendBytes();
                        // GetSendBytes returns the last request, which holds the requested packet
                        // index in bytes 6 and 7 (high, low; see the frame built below). A reply
                        // with another index is dropped without progress, so a stale or repeated
                        // frame cannot be stored twice.
                        if (sendData[6]!=data[4]||sendData[7]!=data[5])
                        {
                            return;
                        }
                        float[] recordData = new float[] { };
                        int count = mainViewModel.InrushObjects.AllT;
                        // The device echoes the zero-based packet index in bytes 4 and 5
                        // (big-endian). Adding one makes package a count of packets received,
                        // which can be compared directly with allPackageNum.
                        int package = ((data[4]<<8)|(data[5]))+1;
                        if (recodeData.Count == 0)
                        {
                            // The threshold block holds ceil(AllT/10) floats. For AllT = 1001 that
                            // is 101 floats, or 404 bytes.
                            int length = count % 10 == 0 ? count / 10 : count / 10 + 1;
                            // The payload is the frame minus its 6 leading bytes and 2 trailing
                            // bytes.
                            byte[] payload = new byte[data.Length - 8];
                            Array.Copy(data, 6, payload, 0, data.Length - 8);
                            
                            receivebytes.AddRange(payload);
                            // A block may span several packets, so it is converted only when
                            // exactly the block size has arrived. Too many bytes means the frames
                            // no longer line up with the blocks, and the transfer is aborted.
                            if (receivebytes.Count == length * 4)    //存储阈值
                            {
                                recordData = Utils.ConvertBytesToFloatsFast(receivebytes.ToArray(),0,length*4);
                                // Because the key index is recodeData.Count, blocks must arrive in
                                // table order.
                                recodeData.Add(Utils.inrushRecordName[recodeData.Count],recordData.ToList());
                                receivebytes.Clear();
                            }
                            else if(receivebytes.Count > length * 4)
                            {
                                StopAndShowError(data.Length - 8);
                                return;
                            }
                        }
                        else if (recodeData.Count>=1 && recodeData.Count < 13)         //12个信息
                        {
                            // Each of the 12 information blocks is AllT*2 floats. For AllT = 1001
                            // that is 2002 floats, or 8008 bytes.
                            int length = count*2;
                            byte[] payload = new byte[data.Length - 8];
                            Array.Copy(data, 6, payload, 0, data.Length - 8);

                            receivebytes.AddRange(payload);
                            if (receivebytes.Count == length*4)
                            {
                                recordData = Utils.ConvertBytesToFloatsFast(receivebytes.ToArray(), 0, length * 4);
                                recodeData.Add(Utils.inrushRecordName[recodeData.Count], recordData.ToList());
                                receivebytes.Clear();
                            }
                            else if (receivebytes.Count > length * 4)
                            {
                                StopAndShowError(data.Length - 8);
                                return;
                            }

                        }
                        else if (recodeData.Count >= 13)
                        {
                            // A regular waveform frame is converted in full. Only the last packet
                            // gets a computed length.
                            int length = data.Length - 8;
                            if (package == allPackageNum)
                            {
                                if (recodeData.TryGetValue(Utils.inrushRecordName[13],out List<float> values))
                                {
                                    // The last packet carries what remains: AllT*64 floats per
                                    // channel minus what channel 13 already holds, times 8
                                    // channels, in bytes. For AllT = 1001 after 250 full frames
                                    // (64000 floats each), the result is (256256-256000)*8 = 2048
                                    // bytes.
                                    length = (count * 64*4 - values.Count*4)*8;
                                }
                                else {
                                    // There is no earlier waveform packet, so the whole waveform
                                    // is expected in this frame.
                                    length = count * 64 * 4 * 8;
                                }
                            }

                            // A full-size frame passes at any index. A short frame passes only if
                            // it is the last packet and its payload equals the computed remainder.
                            if (data.Length != maxPackageByte+8)
                            {
                                if (package != allPackageNum || (package == allPackageNum && data.Length != length + 8))
                                {
                                    StopAndShowError(data.Length - 8);
                                    return;
                                }
                            }
                            recordData = Utils.ConvertBytesToFloatsFast(data, 6, length);
                            // The payload holds 8 consecutive channel slices of length/32 floats
                            // each (length/4 floats split over 8). An 8192-byte frame gives 256
                            // floats per channel. The first waveform packet creates the eight
                            // series under keys 13 to 20.
                            if (recodeData.Count == 13)    //存储波形
                            {
                                recodeData.Add(Utils.inrushRecordName[13], recordData.ToList().GetRange(0,length/32));
                                recodeData.Add(Utils.inrushRecordName[14], recordData.ToList().GetRange(length / 32, length / 32));
                                recodeData.Add(Utils.inrushRecordName[15], recordData.ToList().GetRange(length / 32*2, length/32));
                                recodeData.Add(Utils.inrushRecordName[16], recordData.ToList().GetRange(length / 32 * 3, length / 32));
                                recodeData.Add(Utils.inrushRecordName[17], recordData.ToList().GetRange(length / 32 * 4, length / 32));
                                recodeData.Add(Utils.inrushRecordName[18], recordData.ToList().GetRange(length / 32 * 5, length / 32));
                                recodeData.Add(Utils.inrushRecordName[19], recordData.ToList().GetRange(length / 32 * 6, length / 32));
                                recodeData.Add(Utils.inrushRecordName[20], recordData.ToList().GetRange(length / 32 * 7, length / 32));
                            }
                            else
                            {
                                // Later waveform packets append to the same eight series in
                                // channel order.
                                recodeData[Utils.inrushRecordName[13]].AddRange(recordData.ToList().GetRange(0, length / 32));
                                recodeData[Utils.inrushRecordName[14]].AddRange(recordData.ToList().GetRange(length / 32, length / 32));
                                recodeData[Utils.inrushRecordName[15]].AddRange(recordData.ToList().GetRange(length / 32 * 2, length / 32));
                                recodeData[Utils.inrushRecordName[16]].AddRange(recordData.ToList().GetRange(length / 32 * 3, length / 32));
                                recodeData[Utils.inrushRecordName[17]].AddRange(recordData.ToList().GetRange(length / 32 * 4, length / 32));
                                recodeData[Utils.inrushRecordName[18]].AddRange(recordData.ToList().GetRange(length / 32 * 5, length / 32));
                                recodeData[Utils.inrushRecordName[19]].AddRange(recordData.ToList().GetRange(length / 32 * 6, length / 32));
                                recodeData[Utils.inrushRecordName[20]].AddRange(recordData.ToList().GetRange(length / 32 * 7, length / 32));
                            }
                            
                        }


                        // The dialog advances once per accepted packet, including block packets
                        // that did not yet complete a block.
                        Application.Current.Dispatcher.Invoke(() => 
                        {
                            loadingDialog.ProgressAdd();
                        });

                        // package already counts the packets received, so it equals the zero-based
                        // index of the next packet to request. Reply bytes 2 and 3 are echoed back
                        // in the request.
                        if (package < allPackageNum)
                        {
                            byte packetLow = (byte)((package) & 0xFF); // 低字节
                            byte packetHigh = (byte)(((package) >> 8) & 0xFF); // 高字节
                            byte[] sendByte = new byte[] { 0xA5, 7, 0x23, 6, data[2], data[3], packetHigh, packetLow, 0,0 };
                            mainViewModel.otherViewChangeSend(sendByte, 1000, 10);
                        }
                        else
                        {
                            // Every packet has arrived, so the series are saved together with the
                            // event settings, line colors and setting bytes.
                            LoadData loadData = new LoadData()
                            {
                                type = "inrush",
                                recodeDataInrush = this.recodeData,
                                currentRecord = this.mainViewModel.InrushObjects,
                                LineColors = this.mainViewModel.LineColors,
                                byteData = this.mainViewModel.setByte,
                            };
                            // The file name is the decimal value of reply bytes 2 and 3.
                            // getRecordData reads only 0.pqaf.
                            DataService.SaveDataToPqaf(loadData, "inrush", $"{(data[2] << 8) | (data[3])}.pqaf");
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                loadingDialog.Close();
                                TreeItem navigationItem = new TreeItem
                                {
                                    Name = "",
                                    Visible = Visibility.Collapsed,
                                    Content = new InrushRecordView(this)
                                };
                                // Setting SelectedItem after navigating updates the selection to
                                // match the record view.
                                mainViewModel.navigationViewModel.NavigateTo(navigationItem);
                                mainViewModel.SelectedItem = navigationItem;
                            });
                        }


                    }
                }
            }
        }
        public void getRecordData()
        {
            // Re-enables processing after an earlier cancelled dialog.
            isDataLoading = true;
            var loadData = DataService.LoadDataFromPqaf<LoadData>("inrush", "0.pqaf");
            // The saved copy is used only if it is of type inrush and has at least one series.
            // Otherwise a fresh transfer starts.
            if (loadData != null && loadData.recodeDataInrush.Count > 0 && loadData.type == "inrush")
            {
                recodeData = loadData.recodeDataInrush;
                TreeItem navigationItem = new TreeItem
                {
                    Name = "",
                    Visible = Visibility.Collapsed,
                    Content = new InrushRecordView(this)
                };
                mainViewModel.navigationViewModel.NavigateTo(navigationItem);
            }
            else
            {
                // Requests packet 0. Bytes 6 and 7 are zero, which is the index the handler's echo
                // check expects in the first reply.
                byte[] requestBytes = new byte[] { 0xA5, 7, 0x23, 6, 0, 0, 0, 0, 0, 0 };

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The progress maximum equals allPackageNum, so the dialog fills exactly when
                    // the last packet arrives.
                    loadingDialog = new LoadingDialog("正在传输数据", allPackageNum, "请等待数据传送，传送已完成");
                    recodeData = new Dictionary<string, List<float>>();
                    // Bytes left by an aborted transfer would push the first block past its size.
                    receivebytes.Clear();
                    // Requested only now, so the first reply finds the new dialog and record.
                    mainViewModel.otherViewChangeSend(requestBytes, 600, 10);
                    // ShowDialog blocks inside this dispatcher call until the dialog closes, while
                    // the handler keeps running on its own thread and updating the dialog through
                    // the dispatcher.
                    isDataLoading = loadingDialog.ShowDialog().Value;
                    if(!isDataLoading)
                    {
                        // If the dialog returns false, later replies are ignored and this frame is
                        // sent to the device.
                        byte[] stopBytes = new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0, 0 };
                        mainViewModel.otherViewChangeSend(stopBytes, 1000, 10);
                    }
                });
            }
            
           
        }

        /// <summary>
        /// Only removes the event subscription. Cleanup also releases the data and references.
        /// </summary>
        public void Dispose()
        {
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnInrushDataReceived;
            }
        }

        /// <summary>
        /// len is used only in the error message. The dialog is closed first, then the same frame
        /// as a cancel is sent, and the handler returns without storing the frame.
        /// </summary>
        private void StopAndShowError(int len)
        {
            mainViewModel.otherViewChangeSend(null, -1, 10);
            Application.Current.Dispatcher.Invoke(() =>
            {
                loadingDialog.Close();
                MessageBox.Show($"帧长度错误，当前帧长度：{len}");
            });
            byte[] stopBytes = new byte[] { 0xA5, 0x04, 0x24, 0xEC, 0x55, 0, 0 };
            mainViewModel.otherViewChangeSend(stopBytes, 1000, 10);
        }

    /// <summary>
    /// This releases the event subscription and all references. It holds the handler's lock, so a
    /// frame being handled on the serial thread finishes first, and a later one is ignored.
    /// </summary>
    public void Cleanup()
        {
          lock (_lockObject)
          {
            // 清理所有事件订阅和引用
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnInrushDataReceived;
                // With mainViewModel set to null below, any frame that still reaches the handler
                // returns at its first check.
                _serialPortService = null;
            }
            
            // 清理UI引用
            mainViewModel = null;
            loadingDialog = null;
            
            // 清理数据集合
            TranData?.Clear();
            TranData = null;
            
            recodeData?.Clear();
            recodeData = null;
            
            receivebytes?.Clear();
            receivebytes = null;
          }
        }
    }
    /// <summary>
    /// One label/value row of the settings table built in the constructor. Both setters go through
    /// SetProperty.
    /// </summary>
    public class Inrush : ViewModelBase
    {
        private string _label;

        public string Label
        {
            get { return _label; }
            set { SetProperty(ref _label, value); }
        }

        private string _value;

        public string Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }
    }
}
