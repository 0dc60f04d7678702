/*
 * Shows a device's power readings and accumulated energy as a fixed table, fed either by frames
 * from a serial service or by a saved record. OnWaveDataReceived parses each matching frame into
 * per-phase power values and two sets of energy registers. It publishes them as a new WInfoData
 * dictionary and queues DrawTable on the UI thread, which formats them into the twelve TabelData
 * rows. Commands send start, stop and clear frames for accumulation through the main view model
 * and pause or resume live frames. Other commands save WInfoData with the device settings bytes to
 * a .pqaf file that loadImport can redisplay, or export the table to CSV. DrawTable needs the rows
 * from initTable and a dictionary holding every live and energy key, and CurrentRedioType picks
 * which energy set it shows.
 */
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Two flags gate the commands: IsGet tells whether live frames are requested, and IsNoBegin
    /// tells whether no accumulation is running.
    /// </summary>
    public class WTableViewModel : ViewModelBase, ICleanable
    {
        public MainViewModel mainViewModel { get; set; }
        /// <summary>
        /// True while live frames are requested; StartGet and StopGet flip it only on a real
        /// change, and AddBegin refuses to start accumulation while it is false.
        /// </summary>
        private bool IsGet = true;
        private ISerialPortService _serialPortService;
        /// <summary>
        /// The twelve rows are created once by initTable and afterwards only their cells are
        /// reassigned, so the view stays bound to the same row objects until Cleanup clears them.
        /// </summary>
        public ObservableCollection<WTableData> TabelData { get; set; }
        /// <summary>
        /// Each key maps to four floats: indices 0..2 for L1..L3 and 3 for the total, except
        /// "va_j", which holds three. Keys ending in 1 and 2 are the two energy register sets. Each
        /// frame replaces the whole dictionary with a new one.
        /// </summary>
        private Dictionary<string, float[]> WInfoData { get; set; }

        /// <summary>
        /// Suffix appended to the energy keys, e.g. "2" makes DrawTable read "wh2"; only "1" and
        /// "2" have keys, so any other value makes DrawTable throw KeyNotFoundException.
        /// </summary>
        private String CurrentRedioType = "2";

        public ICommand StartGetCommand { get; }
        public ICommand StopGetCommand { get; }
        public ICommand AddBeginCommand { get; }
        public ICommand AddStopCommand { get; }
        public ICommand AddClearCommand { get; }
        public ICommand SaveDataCommand { get; }
        public ICommand ExportExcelCommand { get; }

        /// <summary>
        /// Set false when a saved record is loaded; it is a plain auto-property, so changing it
        /// raises no property-change notification.
        /// </summary>
        public bool exportDataEnable { get; set; }

        /// <summary>
        /// The 111-byte settings block cut from each frame, fed to PrecisionCalculator and the main
        /// view and stored by SaveData; null until the first frame or a loaded record.
        /// </summary>
        private byte[] setBytes;

        /// <summary>
        /// True means no accumulation is running; AddBegin clears it, AddStop sets it, and while it
        /// is true incoming frames leave the stored energy arrays as they are.
        /// </summary>
        private bool _isNoBegin = true;
        public bool IsNoBegin
        {
            get => _isNoBegin;
            set => SetProperty(ref _isNoBegin, value);
        }

        /// <summary>
        /// Start and end of an accumulation as local time in "yyyy-MM-dd HH:mm:ss"; the matching
        /// Show properties keep them collapsed until set.
        /// </summary>
        private string _startTime;
        public string StartTime
        {
            get => _startTime;
            set => SetProperty(ref _startTime, value);
        }
        private string _endTime;
        public string EndTime
        {
            get => _endTime;
            set => SetProperty(ref _endTime, value);
        }

        private Visibility _startTimeShow = Visibility.Collapsed;
        public Visibility StartTimeShow
        {
            get => _startTimeShow;
            set => SetProperty(ref _startTimeShow, value);
        }
        private Visibility _endTimeShow = Visibility.Collapsed;
        public Visibility EndTimeShow
        {
            get => _endTimeShow;
            set => SetProperty(ref _endTimeShow, value);
        }
        
        /// <summary>
        /// Wires the serial handler, seeds the energy keys and table rows, creates the commands,
        /// and shows a loaded record at once when the main view runs without handshake.
        /// </summary>
        public WTableViewModel(ISerialPortService serialPortService, MainViewModel mainView)
        {
            exportDataEnable = true;
            _serialPortService = serialPortService;
            // From here on every DataReceived frame reaches OnWaveDataReceived until Dispose or
            // Cleanup removes the handler.
            _serialPortService.DataReceived += OnWaveDataReceived;
            mainViewModel = mainView;
            WInfoData = new Dictionary<string, float[]>();
            TabelData = new ObservableCollection<WTableData>();

            // One zero-filled four-element array is shared by all eight energy keys; frames swap
            // in new arrays instead of writing into it, so the table shows zeros for energy until
            // the first accumulating frame.
            var data = new float[4];
            WInfoData.Add("wh1", data);
            WInfoData.Add("varh_i1", data);
            WInfoData.Add("varh_c1", data);
            WInfoData.Add("vah1", data);
            WInfoData.Add("wh2", data);
            WInfoData.Add("varh_i2", data);
            WInfoData.Add("varh_c2", data);
            WInfoData.Add("vah2", data);

            StartGetCommand = new RelayCommand(StartGet);
            StopGetCommand = new RelayCommand(StopGet);
            AddBeginCommand = new RelayCommand(AddBegin);
            AddStopCommand = new RelayCommand(AddStop);
            AddClearCommand = new RelayCommand(AddClear);

            // initTable must run before loadImport, because DrawTable writes by fixed index into
            // the rows it creates.
            initTable();
            SaveDataCommand = new RelayCommand(SaveData);
            ExportExcelCommand = new RelayCommand(ExportExcel);
            
            if(mainViewModel.NoHandshake)
            {
                loadImport();
            }
        }

        /// <summary>
        /// Acts only while no accumulation is running. The clear command differs from start and
        /// stop only in its fourth byte (0x02 against 0x00 and 0x01). Because stopped frames keep
        /// the stored energy arrays, the zeros set here stay in the table until a new accumulation
        /// starts.
        /// </summary>
        private void AddClear()
        {
            if (IsNoBegin)
            {
                //清零累计
                byte[] sendData = { 0xA5, 0x03, 0x31, 0x02, 0x00, 0x00 };
                mainViewModel.otherViewChangeSend(sendData, 0, 10);
                StartTime = null;
                EndTime = null;
                StartTimeShow = Visibility.Collapsed;
                EndTimeShow = Visibility.Collapsed;

                mainViewModel.w_oprate_flag = true;

                //清零内部存储的数据
                var data = new float[4];
                WInfoData["wh1"] = data;
                WInfoData["varh_i1"] = data;
                WInfoData["varh_c1"] = data;
                WInfoData["vah1"] = data;
                WInfoData["wh2"] = data;
                WInfoData["varh_i2"] = data;
                WInfoData["varh_c2"] = data;
                WInfoData["vah2"] = data;
            }
        }
        /// <summary>
        /// Acts only while accumulation runs; after IsNoBegin returns to true, frames stop updating
        /// the energy arrays, so the table keeps showing the last totals received.
        /// </summary>
        private void AddStop()
        {
            if (!IsNoBegin)
            {
                //停止累计
                byte[] sendData = { 0xA5, 0x03, 0x31, 0x01, 0x00, 0x00 };
                mainViewModel.otherViewChangeSend(sendData, 0, 10);

                mainViewModel.w_oprate_flag = true;
                mainViewModel.LoadingOver = true;
                EndTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                EndTimeShow = Visibility.Visible;
                IsNoBegin = true;
            }
        }
        /// <summary>
        /// Live frames are required because energy values only reach the table through them.
        /// IsNoBegin is not checked, so a second call resends the start command and replaces
        /// StartTime, and an EndTime from an earlier stop stays visible.
        /// </summary>
        private void AddBegin()
        {
            if (IsGet)
            {
                IsNoBegin = false;
                //累计设备
                byte[] sendData = { 0xA5, 0x03, 0x31, 0x00, 0x00, 0x00 };
                mainViewModel.otherViewChangeSend(sendData, 0, 10);

                mainViewModel.w_oprate_flag = true;
                mainViewModel.LoadingOver = false;
                StartTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                StartTimeShow = Visibility.Visible;
            }
            else
            {
                MessageBox.Show("实时数据已暂停，无法开始累计电能，请先点击左上方的开始按钮", "提示");
            }
        }


        /// <summary>
        /// Packs the dictionary, both time strings, the settings bytes and the main view's line
        /// colours as a record of type "w", which loadImport recognises; the file name is "w" plus
        /// the local time to the second and ".pqaf".
        /// </summary>
        private void SaveData()
        {
            LoadData loadData = new LoadData();
            loadData.type = "w";
            loadData.recodeData = WInfoData;
            loadData.currentRecord = new AsyncRecord
            {
                StartTime = this.StartTime,
                EndTime = this.EndTime
            };
            loadData.byteData = this.setBytes;
            loadData.LineColors = this.mainViewModel.LineColors;
            string t_filename = "w" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            DataService.SaveDataToLocalPqaf(loadData, "w", t_filename + ".pqaf", true);

        }
        /// <summary>
        /// Does nothing unless the loaded record has type "w". The saved dictionary is taken as is,
        /// so it must hold every key DrawTable reads. Setting IsNoBegin false leaves AddClear
        /// inactive. UpdatePrecision runs before DrawTable so formatting follows the saved settings
        /// bytes.
        /// </summary>
        public void loadImport()
        {
            if (mainViewModel.actualLoadData.type == "w")
            {
                exportDataEnable = false;
                IsNoBegin = false;
                StartTimeShow = Visibility.Visible;
                EndTimeShow = Visibility.Visible;
                WInfoData = mainViewModel.actualLoadData.recodeData;
                var currentRecord = mainViewModel.actualLoadData.GetCurrentRecord<AsyncRecord>();
                setBytes = mainViewModel.actualLoadData.byteData;
                StartTime = currentRecord.StartTime;
                EndTime = currentRecord.EndTime;
                PrecisionCalculator.UpdatePrecision(setBytes);
                DrawTable();
            }
        }
        /// <summary>
        /// Other methods address the rows by index: 0 W, 1 Wh, 2 VAR, 3 inductive VARh, 4 its
        /// capacitive continuation, 5 VA, 6 VAh, 7 a blank spacer DrawTable never fills, 8 PF, 9
        /// cosɸ, 10 tanɸ, 11 ɸVA. Adding or reordering rows means changing DrawTable and
        /// ExportExcel as well.
        /// </summary>
        private void initTable()
        {
            TabelData.Add(new WTableData() { Label = "W" });
            TabelData.Add(new WTableData() { Label = "Wh" });
            TabelData.Add(new WTableData() { Label = "VAR" });
            TabelData.Add(new WTableData() { Label = "VARh" });
            TabelData.Add(new WTableData() { Label = "" });
            TabelData.Add(new WTableData() { Label = "VA" });
            TabelData.Add(new WTableData() { Label = "VAh" });
            TabelData.Add(new WTableData() { Label = "" });
            TabelData.Add(new WTableData() { Label = "PF" });
            TabelData.Add(new WTableData() { Label = "cosɸ" });
            TabelData.Add(new WTableData() { Label = "tanɸ" });
            TabelData.Add(new WTableData() { Label = "ɸVA" });
        }

        //停止接收数据
        private void StopGet()
        {
            // The guard keeps repeated clicks from resending; the request goes out with -1 where
            // StartGet passes 1000.
            if (IsGet)
            {
                mainViewModel.otherViewChangeSend(null, -1, 10);
                IsGet = false;
            }
        }
        //开始接收数据
        private void StartGet()
        {
            if (!IsGet)
            {
                mainViewModel.otherViewChangeSend(null, 1000, 10);
                IsGet = true;
            }
        }

        /// <summary>
        /// Only frames starting 0x11 0x02 0x00 are handled; every other frame is ignored here.
        /// </summary>
        private void OnWaveDataReceived(object sender, byte[] data)
        {
            if (data[0] == 0x11 && data[1] == 0x02 && data[2] == 0)
            {
                // The frame is built in a copy that replaces the dictionary only when complete, so
                // the UI thread never reads it half filled or while it changes.
                var WInfoData = new Dictionary<string, float[]>(this.WInfoData);
                // Dictionary.Add throws on an existing key, and the copy still carries the
                // previous frame's live entries, so they are removed before being added again.
                WInfoData.Remove("w");
                WInfoData.Remove("var");
                WInfoData.Remove("va");
                WInfoData.Remove("pf");
                WInfoData.Remove("cos");
                WInfoData.Remove("tan");
                WInfoData.Remove("va_j");

                List<float> W = new List<float>();
                List<float> Var = new List<float>();
                List<float> VA = new List<float>();
                List<float> PF = new List<float>();
                List<float> cos = new List<float>();
                List<float> tan = new List<float>();
                List<float> va_j = new List<float>();

                //累计电能
                List<float> wh1 = new List<float>(), varh_i1 = new List<float>(), varh_c1 = new List<float>(), vah1 = new List<float>();
                List<float> wh2 = new List<float>(), varh_i2 = new List<float>(), varh_c2 = new List<float>(), vah2 = new List<float>();

                // Seven floats per slot i (0..3) start at i*7, e.g. slot 2's tan at 2*7+5 = 19;
                // slot 3's angle at 27 is skipped, so va_j holds three values. Energy set 1 starts
                // at 29 and set 2 at 45, four per slot as wh, varh_i, varh_c, vah, e.g. slot 1's
                // vah2 at 45+3+4 = 52. The highest index read is 60, so the conversion must yield
                // at least 61 floats.
                var floatArray = Utils.ConvertBytesToFloatsFast(data, 3, 244);
                for (int i = 0; i < 4; i++)
                {
                    W.Add(floatArray[i * 7 + 0]);
                    Var.Add(floatArray[i * 7 + 1]);
                    VA.Add(floatArray[i * 7 + 2]);
                    PF.Add(floatArray[i * 7 + 3]);
                    cos.Add(floatArray[i * 7 + 4]);
                    tan.Add(floatArray[i * 7 + 5]);
                    if (i != 3) { va_j.Add(floatArray[i * 7 + 6]); }
                    //电能 
                    wh1.Add(floatArray[29 + 0 + 4 * i]);
                    varh_i1.Add(floatArray[29 + 1 + 4 * i]);
                    varh_c1.Add(floatArray[29 + 2 + 4 * i]);
                    vah1.Add(floatArray[29 + 3 + 4 * i]);

                    wh2.Add(floatArray[45 + 0 + 4 * i]);
                    varh_i2.Add(floatArray[45 + 1 + 4 * i]);
                    varh_c2.Add(floatArray[45 + 2 + 4 * i]);
                    vah2.Add(floatArray[45 + 3 + 4 * i]);
                }
                WInfoData.Add("w", W.ToArray());
                WInfoData.Add("var", Var.ToArray());
                WInfoData.Add("va", VA.ToArray());
                WInfoData.Add("pf", PF.ToArray());
                WInfoData.Add("cos", cos.ToArray());
                WInfoData.Add("tan", tan.ToArray());
                WInfoData.Add("va_j", va_j.ToArray());

                // Outside accumulation the copy keeps the previous energy arrays, so a stopped run
                // keeps its last totals and a cleared one keeps zeros.
                if(!IsNoBegin)
                {
                    WInfoData["wh1"] = wh1.ToArray();
                    WInfoData["varh_i1"] = varh_i1.ToArray();
                    WInfoData["varh_c1"] = varh_c1.ToArray();
                    WInfoData["vah1"] = vah1.ToArray();

                    WInfoData["wh2"] = wh2.ToArray();
                    WInfoData["varh_i2"] = varh_i2.ToArray();
                    WInfoData["varh_c2"] = varh_c2.ToArray();
                    WInfoData["vah2"] = vah2.ToArray();
                }
                // A single reference assignment publishes the finished dictionary.
                this.WInfoData = WInfoData;
                
                // Array.Copy throws ArgumentException when the frame is shorter than 360 bytes
                // (249 + 111); in that case the dictionary is already replaced but no redraw is
                // queued.
                setBytes = new byte[111];
                Array.Copy(data, 249, setBytes, 0, 111);
                PrecisionCalculator.UpdatePrecision(setBytes);
                mainViewModel.UpdateDeviceInfo(setBytes);


                // 将表格更新操作切换到 UI 线程
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // DrawTable reads this.WInfoData when it runs, not this frame's local copy, so
                    // if frames arrive faster than the UI drains them, a queued redraw can show a
                    // later frame.
                    DrawTable();
                }));

            }
        }

        /// <summary>
        /// The selection is always stored. The table is only redrawn right away here when
        /// mainViewModel.NoHandshake is set and a loaded record supplied the live values; otherwise
        /// the next frame redraws it with the new set.
        /// </summary>
        public void checkTypeChange(String selectedValue)
        {
            CurrentRedioType = selectedValue;
            if (mainViewModel.NoHandshake && WInfoData.ContainsKey("w"))
            {
                DrawTable();
            }
        }

        /// <summary>
        /// L1 is filled and L2, L3, Sum and Average are blanked first; then mainViewModel.lintype
        /// below 3 adds L3 and the totals, and below 2 adds L2. So lintype 0 or 1 fills every
        /// column, 2 leaves L2 blank, and 3 or more shows L1 only. Column n formats with
        /// pow_precision[n].
        /// </summary>
        private void DrawTable()
        {
            JudgeCapInc(WInfoData["w"][0], WInfoData["var"][0], out byte cap_flag, out byte consume_flag);
            //L1
            TabelData[0].L1 = PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[0], WInfoData["w"][0]); //"W"
            TabelData[0].L2 = "";
            TabelData[0].L3 = "";
            TabelData[0].Sum = "";
            TabelData[0].Average = "";
            // Energy rows read the set chosen by CurrentRedioType; with "1" this looks up "wh1".
            TabelData[1].L1 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"wh{CurrentRedioType}"][0]);
            TabelData[1].L2 = "";
            TabelData[1].L3 = "";
            TabelData[1].Sum = "";
            TabelData[1].Average = "";
            // Only this VAR row takes its inductive or capacitive prefix from JudgeCapInc; the
            // VARh rows use fixed prefixes because they come from separate inductive (varh_i) and
            // capacitive (varh_c) registers.
            TabelData[2].L1 = (cap_flag == 0 ? "感性" : "容性") + PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[0], WInfoData["var"][0]);
            TabelData[2].L2 = "";
            TabelData[2].L3 = "";
            TabelData[2].Sum = "";
            TabelData[2].Average = "";
            TabelData[3].L1 = "感性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_i{CurrentRedioType}"][0]);
            TabelData[3].L2 = "";
            TabelData[3].L3 = "";
            TabelData[3].Sum = "";
            TabelData[3].Average = "";
            TabelData[4].L1 = "容性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_c{CurrentRedioType}"][0]);
            TabelData[4].L2 = "";
            TabelData[4].L3 = "";
            TabelData[4].Sum = "";
            TabelData[4].Average = "";
            TabelData[5].L1 = PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[0], WInfoData["va"][0]);
            TabelData[5].L2 = "";
            TabelData[5].L3 = "";
            TabelData[5].Sum = "";
            TabelData[5].Average = "";
            TabelData[6].L1 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"vah{CurrentRedioType}"][0]);
            TabelData[6].L2 = "";
            TabelData[6].L3 = "";
            TabelData[6].Sum = "";
            TabelData[6].Average = "";
            TabelData[8].L1 = PrecisionCalculator.TestDataToString(5, WInfoData["pf"][0]);
            TabelData[8].L2 = "";
            TabelData[8].L3 = "";
            TabelData[8].Sum = "";
            TabelData[8].Average = "";
            TabelData[9].L1 = PrecisionCalculator.TestDataToString(5, WInfoData["cos"][0]);
            TabelData[9].L2 = "";
            TabelData[9].L3 = "";
            TabelData[9].Sum = "";
            TabelData[9].Average = "";
            TabelData[10].L1 = PrecisionCalculator.TestDataToString(5, WInfoData["tan"][0]);
            TabelData[10].L2 = "";
            TabelData[10].L3 = "";
            TabelData[10].Sum = "";
            TabelData[10].Average = "";
            TabelData[11].L1 = PrecisionCalculator.TestDataToString(4, WInfoData["va_j"][0]) + "°";
            TabelData[11].L2 = "";
            TabelData[11].L3 = "";
            TabelData[11].Sum = "";
            TabelData[11].Average = "";
            //L2 L3
            if (mainViewModel.lintype < 3)//3相
            {
                JudgeCapInc(WInfoData["w"][2], WInfoData["var"][2], out byte cap_flag_L3, out byte consume_flag_L3);
                JudgeCapInc(WInfoData["w"][3], WInfoData["var"][3], out byte cap_flag_sum, out byte consume_flag_sum);
                TabelData[0].L3 = PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[2], WInfoData["w"][2]); //"W"
                TabelData[0].Sum = PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[3], WInfoData["w"][3]);
                TabelData[1].L3 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"wh{CurrentRedioType}"][2]);
                TabelData[1].Sum = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"wh{CurrentRedioType}"][3]);
                TabelData[2].L3 = (cap_flag_L3 == 0 ? "感性" : "容性") + PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[2], WInfoData["var"][2]);
                TabelData[2].Sum = (cap_flag_sum == 0 ? "感性" : "容性") + PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[3], WInfoData["var"][3]);
                TabelData[3].L3 = "感性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_i{CurrentRedioType}"][2]);
                TabelData[3].Sum = "感性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_i{CurrentRedioType}"][3]);
                TabelData[4].L3 = "容性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_c{CurrentRedioType}"][2]);
                TabelData[4].Sum = "容性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_c{CurrentRedioType}"][3]);
                TabelData[5].L3 = PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[2], WInfoData["va"][2]);
                TabelData[5].Sum = PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[3], WInfoData["va"][3]);
                TabelData[6].L3 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"vah{CurrentRedioType}"][2]);
                TabelData[6].Sum = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"vah{CurrentRedioType}"][3]);

                TabelData[8].L3 = PrecisionCalculator.TestDataToString(5, WInfoData["pf"][2]);
                // For pf, cos and tan the slot-3 value goes to Average rather than Sum; ɸVA has no
                // slot 3, so its Sum and Average stay blank.
                TabelData[8].Average = PrecisionCalculator.TestDataToString(5, WInfoData["pf"][3]);
                TabelData[9].L3 = PrecisionCalculator.TestDataToString(5, WInfoData["cos"][2]);
                TabelData[9].Average = PrecisionCalculator.TestDataToString(5, WInfoData["cos"][3]);
                TabelData[10].L3 = PrecisionCalculator.TestDataToString(5, WInfoData["tan"][2]);
                TabelData[10].Average = PrecisionCalculator.TestDataToString(5, WInfoData["tan"][3]);
                TabelData[11].L3 = PrecisionCalculator.TestDataToString(4, WInfoData["va_j"][2]) + "°";


            }
            if (mainViewModel.lintype < 2)//2相
            {
                JudgeCapInc(WInfoData["w"][1], WInfoData["var"][1], out byte cap_flag_L2, out byte consume_flag_L2);
                TabelData[0].L2 = PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[1], WInfoData["w"][1]); //"W"
                TabelData[1].L2 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"wh{CurrentRedioType}"][1]);
                TabelData[2].L2 = (cap_flag_L2 == 0 ? "感性" : "容性") + PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[1], WInfoData["var"][1]);
                TabelData[3].L2 = "感性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_i{CurrentRedioType}"][1]);
                TabelData[4].L2 = "容性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_c{CurrentRedioType}"][1]);
                TabelData[5].L2 = PrecisionCalculator.PowerDataToStr(7, PrecisionCalculator.pow_precision[1], WInfoData["va"][1]);
                TabelData[6].L2 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"vah{CurrentRedioType}"][1]);
                TabelData[8].L2 = PrecisionCalculator.TestDataToString(5, WInfoData["pf"][1]);
                TabelData[9].L2 = PrecisionCalculator.TestDataToString(5, WInfoData["cos"][1]);
                TabelData[10].L2 = PrecisionCalculator.TestDataToString(5, WInfoData["tan"][1]);
                TabelData[11].L2 = PrecisionCalculator.TestDataToString(4, WInfoData["va_j"][1]) + "°";
            }
        }
        /// <summary>
        /// cap_flag is 0 when w and var have the same sign and 1 otherwise, with zero counted as
        /// positive: w=120, var=-30 gives 1 (capacitive label), while w=-120, var=-30 gives 0
        /// (inductive). consume_flag is 1 for w &gt;= 0 and 0 for negative w.
        /// </summary>
        private void JudgeCapInc(float w, float var, out byte cap_flag, out byte consume_flag)
        {
            if (w >= 0)
            {
                consume_flag = 1;
                if (var >= 0)
                {
                    cap_flag = 0;
                }
                else
                {
                    cap_flag = 1;
                }
            }
            else
            {
                consume_flag = 0;
                if (var >= 0)
                {
                    cap_flag = 1;
                }
                else
                {
                    cap_flag = 0;
                }
            }
        }

        private void ExportExcel()
        {
            // The whole CSV is built as a list of rows at fixed positions and written only at the
            // end, so a cancellation at any ThrowIfCancellationRequested stops this delegate
            // before it writes any line. Cells are joined with bare commas.
            WorksheetCSVProcessor writeoperation = (StreamWriter writer, CancellationToken token, IProgress<(string, bool)> progressEx) =>
            {
                // 1. 准备数据
                List<string> rows = new List<string>();

                rows.Add("仪器当前设置信息,,");
                // Each field is padded to at least two digits, so a month of 3 prints as "03".
                string formattedDateTime = string.Format("{0:00}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}",
                    PrecisionCalculator.macset_para.year, PrecisionCalculator.macset_para.month, PrecisionCalculator.macset_para.date,
                    PrecisionCalculator.macset_para.hour, PrecisionCalculator.macset_para.min, PrecisionCalculator.macset_para.sec);
                rows.Add("记录时间," + formattedDateTime + ",");

                // Any calmeth other than 1 gives the second label.
                string rp_method = PrecisionCalculator.macset_para.calmeth == 1 ? "带谐波校准" : "不带谐波校准";
                rows.Add("无功值计算," + rp_method + ",");

                string connectionType = GetConnectionType(PrecisionCalculator.macset_para.elecon);
                rows.Add("电气连接方式," + connectionType + ",");
                rows.Add("");
                rows.Add("");
                rows.Add(",L1,L2,L3,3相总和,平均");
                token.ThrowIfCancellationRequested();

                rows.Add(TabelData[0].Label + "," + TabelData[0].L1 + "," + TabelData[0].L2 + "," + TabelData[0].L3 + "," + TabelData[0].Sum + "," + TabelData[0].Average);
                rows.Add(TabelData[2].Label + "," + TabelData[2].L1 + "," + TabelData[2].L2 + "," + TabelData[2].L3 + "," + TabelData[2].Sum + "," + TabelData[2].Average);
                rows.Add(TabelData[5].Label + "," + TabelData[5].L1 + "," + TabelData[5].L2 + "," + TabelData[5].L3 + "," + TabelData[5].Sum + "," + TabelData[5].Average);
                rows.Add("");
                rows.Add("消耗电能");
                // Set 1 always lands in rows 12..15 under the heading at row 11, and set 2 in rows
                // 18..21 under the heading at row 17. With "1" selected, index1=13 puts the table
                // rows (set 1) at 12..15 and otherSet "2" at 18..21. With "2" selected the indices
                // swap, so the table rows (now set 2) go to 18..21 and set 1 to 12..15.
                int index1 = 13;
                int index2 = 19;
                String otherSet = "2";
                if (CurrentRedioType == "2")
                {
                    index1 = 19;
                    index2 = 13;
                    otherSet = "1";
                }
                // Padding to 22 rows makes indices 12..21 valid before the assignments below; row
                // 16 stays blank.
                while (rows.Count < 22)
                {
                    rows.Add("");
                }
                rows[index1 - 1] = TabelData[1].Label + "," + TabelData[1].L1 + "," + TabelData[1].L2 + "," + TabelData[1].L3 + "," + TabelData[1].Sum + "," + TabelData[1].Average;
                rows[index1] = TabelData[3].Label + "," + TabelData[3].L1 + "," + TabelData[3].L2 + "," + TabelData[3].L3 + "," + TabelData[3].Sum + "," + TabelData[3].Average;
                rows[index1 + 1] = TabelData[4].Label + "," + TabelData[4].L1 + "," + TabelData[4].L2 + "," + TabelData[4].L3 + "," + TabelData[4].Sum + "," + TabelData[4].Average;
                rows[index1 + 2] = TabelData[6].Label + "," + TabelData[6].L1 + "," + TabelData[6].L2 + "," + TabelData[6].L3 + "," + TabelData[6].Sum + "," + TabelData[6].Average;
                token.ThrowIfCancellationRequested();
                rows[17] = "产生电能";
                // TabelData holds only the selected set, so the other set is formatted here
                // straight from WInfoData, following the same lintype rules as DrawTable.
                string t_wh_l1 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"wh{otherSet}"][0]);
                string t_var_i_l1 = "感性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_i{otherSet}"][0]);
                string t_var_c_l1 = "容性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_c{otherSet}"][0]);
                string t_vah_l1 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"vah{otherSet}"][0]);

                string t_wh_l2 = "";
                string t_wh_l3 = "";
                string t_wh_sum = "";
                string t_var_i_l2 = "";
                string t_var_i_l3 = "";
                string t_var_i_sum = "";
                string t_var_c_l2 = "";
                string t_var_c_l3 = "";
                string t_var_c_sum = "";
                string t_vah_l2 = "";
                string t_vah_l3 = "";
                string t_vah_sum = "";
                if (mainViewModel.lintype < 2)//2相
                {
                    t_wh_l2 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"wh{otherSet}"][1]);
                    t_var_i_l2 = "感性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_i{otherSet}"][1]);
                    t_var_c_l2 = "容性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_c{otherSet}"][1]);
                    t_vah_l2 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"vah{otherSet}"][1]);
                }
                if (mainViewModel.lintype < 3)//3相
                {
                    t_wh_l3 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"wh{otherSet}"][2]);
                    t_wh_sum = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"wh{otherSet}"][3]);
                    t_var_i_l3 = "感性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_i{otherSet}"][2]);
                    t_var_i_sum = "感性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_i{otherSet}"][3]);
                    t_var_c_l3 = "容性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_c{otherSet}"][2]);
                    t_var_c_sum = "容性" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"varh_c{otherSet}"][3]);
                    t_vah_l3 = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"vah{otherSet}"][2]);
                    t_vah_sum = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_WH, WInfoData[$"vah{otherSet}"][3]);
                }
                rows[index2 - 1] = "Wh," + t_wh_l1 + "," + t_wh_l2 + "," + t_wh_l3 + "," + t_wh_sum + ",";
                rows[index2] = "VARh," + t_var_i_l1 + "," + t_var_i_l2 + "," + t_var_i_l3 + "," + t_var_i_sum + ",";
                rows[index2 + 1] = "," + t_var_c_l1 + "," + t_var_c_l2 + "," + t_var_c_l3 + "," + t_var_c_sum + ",";
                rows[index2 + 2] = "VAh," + t_vah_l1 + "," + t_vah_l2 + "," + t_vah_l3 + "," + t_vah_sum + ",";

                token.ThrowIfCancellationRequested();

                // Padding to 28 rows leaves rows 22 and 27 blank around the PF, cosɸ, tanɸ and ɸVA
                // rows at 23..26; the time lines are appended from row 28 on.
                while (rows.Count <= 27)
                {
                    rows.Add("");
                }
                rows[23] = TabelData[8].Label + "," + TabelData[8].L1 + "," + TabelData[8].L2 + "," + TabelData[8].L3 + "," + TabelData[8].Sum + "," + TabelData[8].Average;
                rows[24] = TabelData[9].Label + "," + TabelData[9].L1 + "," + TabelData[9].L2 + "," + TabelData[9].L3 + "," + TabelData[9].Sum + "," + TabelData[9].Average;
                rows[25] = TabelData[10].Label + "," + TabelData[10].L1 + "," + TabelData[10].L2 + "," + TabelData[10].L3 + "," + TabelData[10].Sum + "," + TabelData[10].Average;
                rows[26] = TabelData[11].Label + "," + TabelData[11].L1 + "," + TabelData[11].L2 + "," + TabelData[11].L3 + "," + TabelData[11].Sum + "," + TabelData[11].Average;
                rows.Add("");
                rows.Add("电能累计开始时间：");
                rows.Add("," + StartTime);
                rows.Add("电能累计停止时间：");
                rows.Add("," + EndTime);

                token.ThrowIfCancellationRequested();

                // 4. 写入数据
                foreach (var t_row in rows)
                {
                    writer.WriteLine(t_row);
                }
            };

            string t_filename = "w" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            ExcelExportService exportService = new ExcelExportService();
            Power_Quality_Analyser.Views.LoadingDialog loadView = null;
            // 创建进度报告器
            var progress = new Progress<(string Message, bool Show)>(data =>
            {
                if (data.Show)
                {
                    if (loadView == null)
                    {
                        loadView = new Views.LoadingDialog("正在保存请不要关闭", -1, data.Message);
                        if (loadView.ShowDialog() != true)
                        {
                            exportService.CancelExport();
                        }
                    }
                    else
                    {
                        loadView.changeText(data.Message);
                    }
                }
                else
                {
                    loadView?.Close();
                }
            });
            exportService.ExportDataTableToCSV(writeoperation, "w", t_filename, progress);
        }
        /// <summary>
        /// Values outside 0..3 fall back to the same label as 0.
        /// </summary>
        private string GetConnectionType(int type)
        {
            switch (type)
            {
                case 0:
                    return "3相5线";
                case 1:
                    return "3相4线";
                case 2:
                    return "3相3线";
                case 3:
                    return "单相";
                default:
                    return "3相5线";
            }
        }
        /// <summary>
        /// Only the DataReceived handler is removed here; Cleanup does the same and also drops
        /// every reference.
        /// </summary>
        public void Dispose()
        {
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnWaveDataReceived;
            }
        }
        /// <summary>
        /// Unsubscribing first stops new frames from reaching the handler while its fields are
        /// nulled; afterwards DrawTable, and any command that uses mainViewModel, would throw
        /// NullReferenceException.
        /// </summary>
        public void Cleanup()
        {
            // 取消事件订阅
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnWaveDataReceived;
                _serialPortService = null;
            }

            // 解除对 MainViewModel 的引用
            mainViewModel = null;

            // 清理集合
            TabelData?.Clear();
            TabelData = null;

            WInfoData?.Clear();
            WInfoData = null;

            // 释放字节数组
            setBytes = null;
        }
    }
    /// <summary>
    /// One table row: a label and five text cells, each raising change notification through
    /// SetProperty so the bound grid updates when DrawTable assigns it.
    /// </summary>
    public class WTableData : ViewModelBase
    {
        private string _label;
        public string Label
        {
            get => _label;
            set => SetProperty(ref _label, value);
        }
        private string _l1;
        public string L1
        {
            get => _l1;
            set => SetProperty(ref _l1, value);
        }
        private string _l2;
        public string L2
        {
            get => _l2;
            set => SetProperty(ref _l2, value);
        }
        private string _l3;
        public string L3
        {
            get => _l3;
            set => SetProperty(ref _l3, value);
        }
        private string _sum;
        public string Sum
        {
            get => _sum;
            set => SetProperty(ref _sum, value);
        }
        private string _average;
        public string Average
        {
            get => _average;
            set => SetProperty(ref _average, value);
        }
    }
}
