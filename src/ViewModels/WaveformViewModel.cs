/*
 * Requests one channel group at a time from the instrument, turns each reply into a parameter
 * block plus per-channel samples, and shows them as one of three views picked by the radio value:
 * a time chart read with a cursor, an eight-row table or a polar vector diagram. GenerateData
 * records the requested type and its code. OnWaveDataReceived keeps only a reply carrying that
 * code, swaps in its samples and queues initChart, which hands off to DrawLineChart, DrawTable or
 * DrawPolarChart. All views read the shared currentParmData by fixed index. With NoHandshake,
 * loadImport supplies saved data and changes redraw at once, while SaveData and ExportExcel write
 * the state out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Power_Quality_Analyser.Views;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Serial replies, commands and view calls all act on the same fields. The drawing methods
    /// assume that currentParmData already holds a reply or an imported file, and the line chart
    /// and cursor also need that for waveData. Called earlier, they throw on the null array or on a
    /// missing key.
    /// </summary>
    public class WaveformViewModel : ViewModelBase, ICleanable
    {
        /// <summary>
        /// Attached to OnWaveDataReceived in the constructor. Cleanup detaches the handler and
        /// clears this field, while Dispose only detaches it.
        /// </summary>
        private ISerialPortService _serialPortService;
        /// <summary>
        /// Gives access to lintype, NoHandshake, LineColors, the imported file and
        /// otherViewChangeSend, through which every request is sent. Cleanup sets it to null, so
        /// nothing may request or draw after that.
        /// </summary>
        public MainViewModel mainViewModel { get; set; }
        /// <summary>
        /// Legend chips beside the time chart. The constructor fills four voltage placeholders.
        /// Each DrawLineChart clears them and adds one chip per drawn channel, whose text comes
        /// from GetCircleValue for the selected radio value.
        /// </summary>
        public ObservableCollection<ItemModel> Items { get; set; }
        private ObservableCollection<string> _currentChartData;
        private PlotModel _plotModel;
        private LinearAxis xAxis;
        private LinearAxis yAxis;
        private LinearAxis yAxis2;
        private LineAnnotation xCurrent;

        /// <summary>
        /// getCurrentXYValue assigns a new collection on every cursor update instead of editing the
        /// old one. The view therefore depends on this setter's notification rather than on
        /// collection events.
        /// </summary>
        public ObservableCollection<string> CurrentChartData
        {
            get => _currentChartData; set
            {
                _currentChartData = value;
                OnPropertyChanged(nameof(CurrentChartData));
            }
        }

        /// <summary>
        /// The time chart. Its first two annotations, the cursor and the zero line, come from the
        /// constructor and survive redraws. Each DrawLineChart rebuilds the series, the dashed
        /// current lines and the axis formatters.
        /// </summary>
        public PlotModel PlotModel
        {
            get => _plotModel;
            set
            {
                _plotModel = value;
                OnPropertyChanged(nameof(PlotModel));
            }
        }

        /// <summary>
        /// Radial axis of the polar chart with a fixed range of 0 to 102. CalculateRelativeToMax
        /// scales voltages to 100 and currents to 90, so every vector ends inside the plot, and the
        /// single major gridline at step 100 marks full voltage length.
        /// </summary>
        private MagnitudeAxis magnitudeAxis;

        private PlotModel _plotModel1;
        /// <summary>
        /// The polar vector chart. DrawPolarChart clears and refills its series and text labels on
        /// each call, while its two axes stay as the constructor built them.
        /// </summary>
        public PlotModel PlotModel1
        {
            get => _plotModel1;
            set
            {
                _plotModel1 = value;
                OnPropertyChanged(nameof(PlotModel1));
            }
        }
        private double _lineThickness = 1.0;
        /// <summary>
        /// Setting this restyles the series already on the chart through UpdateSeriesAppearance.
        /// Series created later by DrawLineChart read the same value, so the chosen thickness
        /// survives redraws.
        /// </summary>
        public double LineThickness
        {
            get => _lineThickness; set
            {
                _lineThickness = value;
                UpdateSeriesAppearance();
                OnPropertyChanged(nameof(LineThickness));
            }

        }
        private Visibility _waveChartShow = Visibility.Visible;
        /// <summary>
        /// checkTypeChange sets this flag and the next two together, so exactly one panel is
        /// visible afterwards. The three panels are the line chart, the polar panel (WaveDataShow,
        /// radio value 5) and the table (TableDataShow, radio values 3 and 4).
        /// </summary>
        public Visibility WaveChartShow
        {
            get => _waveChartShow;
            set => SetProperty(ref _waveChartShow, value);
        }
        private Visibility _waveDataShow = Visibility.Collapsed;
        public Visibility WaveDataShow
        {
            get => _waveDataShow;
            set => SetProperty(ref _waveDataShow, value);
        }
        private Visibility _tableDataShow = Visibility.Collapsed;
        public Visibility TableDataShow
        {
            get => _tableDataShow;
            set => SetProperty(ref _tableDataShow, value);
        }
        private Visibility _resetMaxShow = Visibility.Collapsed;
        /// <summary>
        /// Shown only while radio value 3, the MAX/MIN table, is selected, and hidden again
        /// whenever the view runs on imported data.
        /// </summary>
        public Visibility ResetMaxShow
        {
            get => _resetMaxShow;
            set => SetProperty(ref _resetMaxShow, value);
        }
        private bool _resetMaxEnable = true;
        /// <summary>
        /// ResetMax turns this off and the 0x30 reply in OnWaveDataReceived turns it back on, so a
        /// second reset can't be sent before the first is answered.
        /// </summary>
        public bool ResetMaxEnable
        {
            get => _resetMaxEnable;
            set => SetProperty(ref _resetMaxEnable, value);
        }
        /// <summary>
        /// Set to false when loadImport applies a wave file. It raises no change notification, so a
        /// binding only sees the value that was present when it read it.
        /// </summary>
        public bool listBoxEnable { get; set; }
        /// <summary>
        /// The constructor removes every default input binding, so the charts have no mouse or
        /// keyboard pan, zoom or tracker. The cursor moves only through the move commands.
        /// </summary>
        public PlotController CustomPlotController { get; set; }
        /// <summary>
        /// Eight rows: row 0 is the column header and DrawTable rewrites rows 1 to 7.
        /// checkTypeChange also sets the header texts in row 0, so they match the type before the
        /// first table draw.
        /// </summary>
        public ObservableCollection<WaveData> TabelData { get; set; }
        /// <summary>
        /// Readouts beside the polar chart. getMagnitudes writes rows 0 to 2 and row 8, and
        /// getAngle writes rows 4 to 6.
        /// </summary>
        public ObservableCollection<WaveData> PolarData { get; set; }
        /// <summary>
        /// Offered types per connection, indexed by mainViewModel.lintype. Entry 0 carries the N
        /// channel (4V, 4A, N), and entry 1 is the same without it. Entry 1 is also the narrowed
        /// list that checkTypeChange shows for lintype 0 outside radio value 0. Entry 2 has only
        /// phases 1 and 3, and entry 3 is empty.
        /// </summary>
        public readonly List<ObservableCollection<string>> LineTypeOption = new List<ObservableCollection<string>>()
        {
            new ObservableCollection<string>{"3U","4V", "4A", "L1", "L2", "L3", "N"},
            new ObservableCollection<string>{"3U","3V", "3A", "L1", "L2", "L3"},
            new ObservableCollection<string>{"2V", "2A", "L1", "L3" },
            new ObservableCollection<string> (),
        };
        private ObservableCollection<string> _optionType;
        /// <summary>
        /// The type list the view offers. It is replaced rather than edited, so the setter's
        /// notification updates the bound control. loadImport and SaveData index into it, so the
        /// list present at that moment decides which type a saved index means.
        /// </summary>
        public ObservableCollection<string> OptionType
        {
            get => _optionType; set
            {
                _optionType = value;
                OnPropertyChanged(nameof(OptionType));
            }
        }
        /// <summary>
        /// Channel keys per request code, indexed by code minus one. Code 1 gives U1 to U3, code 2
        /// the V channels with VN, and code 3 the A channels with AN. Codes 4 to 7 give the V and A
        /// pair of L1, L2, L3 and N. OnWaveDataReceived stores the sample blocks of a reply under
        /// these keys in this order, so the order must match the order of blocks in the reply.
        /// </summary>
        private List<string[]> optionParams = new List<string[]>()
        {
            new string[]{"U1","U2","U3"},
            new string[]{"V1","V2","V3","VN"},
            new string[]{"A1","A2","A3","AN"},
            new string[]{"V1","A1"},
            new string[]{"V2","A2"},
            new string[]{"V3","A3"},
            new string[]{"VN","AN"},
        };
        /// <summary>
        /// This is the type last requested from the instrument. drawnType is the type whose data is
        /// actually drawn, and it only catches up when a reply carries the matching code.
        /// </summary>
        string currentType;
        /// <summary>
        /// Defaults to L1. In this class only OnWaveDataReceived, for a matching reply, and
        /// loadImport write it.
        /// </summary>
        public string drawnType="L1";
        /// <summary>
        /// Code sent by the last GenerateData call (1 to 7), compared with byte 2 of each 0x11
        /// reply. A type that GenerateData doesn't recognise leaves the code unchanged, while
        /// currentType still takes the new name.
        /// </summary>
        int currentCode;
        /// <summary>
        /// Starts true. StartGet and StopGet send only when this flips, so repeated clicks on the
        /// same button send nothing.
        /// </summary>
        bool IsGet = true;
        /// <summary>
        /// Selected radio value as a string. Values 0 to 2 pick the line chart with RMS, THD or CF
        /// legend values, 3 and 4 the two table layouts, and 5 the polar chart. The default 0 is
        /// the RMS line chart.
        /// </summary>
        string CurrentRedioType = "0";
        /// <summary>
        /// Parameter block parsed from each 0x11 reply and read everywhere by fixed index up to
        /// 140. For example, 0 to 2 hold the U RMS values, 37 to 40 the V RMS values, 89 to 92 the
        /// A RMS values and 138 to 140 the per-phase V–A angles. It stays null until the first
        /// reply or an import.
        /// </summary>
        float[] currentParmData;
        /// <summary>
        /// The 111-byte block that follows the last sample block of a reply, or the saved copy
        /// after an import. It is passed to PrecisionCalculator.UpdatePrecision and
        /// mainViewModel.UpdateDeviceInfo, and saved with the file so loadImport can pass it to
        /// UpdatePrecision again.
        /// </summary>
        byte[] setBytes;
        /// <summary>
        /// Maps channel name to sample array for the last accepted reply, or holds the saved
        /// dictionary after an import. OnWaveDataReceived replaces the whole dictionary rather than
        /// editing it. The line chart, the cursor readout and the export all look channels up by
        /// name here.
        /// </summary>
        public Dictionary<string, float[]> waveData { get; set; }
        /// <summary>
        /// Spacing in ms between samples on the x axis, and the length of one cursor step. It
        /// equals 20 / 256 = 0.078125, so sample 128 sits at 10 ms and sample 255 at 19.921875 ms.
        /// </summary>
        private double moveStep = 0.078125;
        /// <summary>
        /// LeftMove and RightMove step one sample. The Big variants take an int multiplier from the
        /// command parameter, so a parameter of 10 moves ten samples, 0.78125 ms.
        /// </summary>
        public ICommand LeftMoveCommand { get; }
        public ICommand RightMoveCommand { get; }
        public ICommand LeftBigMoveCommand { get; }
        public ICommand RightBigMoveCommand { get; }
        public ICommand StartGetCommand { get; }
        public ICommand StopGetCommand { get; }
        public ICommand ResetMaxCommand { get; }
        public ICommand SaveDataCommand { get; }
        public ICommand ExportExcelCommand { get; }
        /// <summary>
        /// Attaches the reply handler first, then builds the collections, both plot models and the
        /// commands. OptionType is set before the closing loadImport, which indexes it with the
        /// saved type index.
        /// </summary>
        public WaveformViewModel(ISerialPortService serialPortService, MainViewModel mainView)
        {
            listBoxEnable = true;
            _serialPortService = serialPortService;
            _serialPortService.DataReceived += OnWaveDataReceived;
            mainViewModel = mainView;
            waveData = new Dictionary<string, float[]>();

            // Placeholder chips coloured from the V1, V2, V3 and VN keys, so LineColors must hold
            // those keys. They show until the first DrawLineChart replaces them.
            Items = new ObservableCollection<ItemModel>
            {
                new ItemModel { CircleText = "1",MainText="0.0V", Color = new System.Windows.Media.SolidColorBrush(mainViewModel.LineColors["V1"]) },
                new ItemModel { CircleText = "2",MainText="0.0V", Color = new System.Windows.Media.SolidColorBrush(mainViewModel.LineColors["V2"]) },
                new ItemModel { CircleText = "3",MainText="0.0V", Color = new System.Windows.Media.SolidColorBrush(mainViewModel.LineColors["V3"]) },
                new ItemModel { CircleText = "N",MainText="0.0V", Color = new System.Windows.Media.SolidColorBrush(mainViewModel.LineColors["VN"]) }
            };
            // A header row plus seven blank rows, giving the indices 0 to 7 that DrawTable writes
            // by number. The collection must keep this length.
            TabelData = new ObservableCollection<WaveData>
            {
                new WaveData { Label = "", P1 = "(1)", P2 = "(2)", P3 = "(3)", P4="(N)"},
                new WaveData(),new WaveData(),new WaveData(),new WaveData(),new WaveData(),new WaveData(),new WaveData()
            };
            // Rows are addressed by fixed index in getMagnitudes and getAngle: rows 0 to 2 hold
            // magnitudes, rows 4 to 6 hold angles and row 8 holds unbalance. Rows 3 and 7 are
            // spacers. Do not reorder them.
            PolarData = new ObservableCollection<WaveData>
            {
                new WaveData { Label = "|U1|", P1 = "" },
                new WaveData { Label = "|U2|", P1 = "" },
                new WaveData { Label = "|U3|", P1 = "" },
                new WaveData { Label = "", P1 = "" },
                new WaveData { Label = "ɸ12", P1 = "" },
                new WaveData { Label = "ɸ23", P1 = "" },
                new WaveData { Label = "ɸ31", P1 = "" },
                new WaveData { Label = "", P1 = "" },
                new WaveData { Label = "Uunb", P1 = "----%" },
            };
            // checkTypeChange resets the list to this same entry on every call before it may
            // narrow it.
            OptionType = LineTypeOption[mainViewModel.lintype];
            CustomPlotController = new PlotController();
            CustomPlotController.UnbindAll();
            PlotModel = new PlotModel { PlotMargins = new OxyThickness(30, 20, 30, 30) };

            PlotModel1 = new PlotModel
            {
                PlotMargins = new OxyThickness(150, 20, 30, 30),
                PlotAreaBorderColor = OxyColors.Transparent,
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotType = PlotType.Polar
            };

            // A fixed window of 0 to 19.9 ms with hidden labels. This is slightly less than the
            // 256 × 0.078125 = 20 ms the samples span, so the last sample at 19.921875 falls just
            // past the right edge. The cursor clamps to this range.
            xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                MajorStep = double.NaN,
                MinorStep = double.NaN,
                MajorTickSize = 0,
                MinorTickSize = 0,
                TicklineColor = OxyColors.Transparent,
                Title = null,
                AxislineColor = OxyColors.Black,
                Minimum = 0,
                Maximum = 19.9,
                FontSize = 0,
                TextColor = OxyColors.Transparent,
                LabelFormatter = x => string.Empty
            };
            // Left value axis, used for voltage and, for the A types, for current. The ±8 range
            // and end labels last only until the first DrawLineChart, which replaces the range,
            // step and formatter. Series pick this axis by the key left.
            yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorStep = 1,
                MinorStep = double.NaN,
                MajorTickSize = 0,
                MinorTickSize = 0,
                TicklineColor = OxyColors.Transparent,
                Title = null,
                AxislineColor = OxyColors.Black,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Maximum = 8,
                Minimum = -8,
                LabelFormatter = x => (x == 8 || x == -8) ? x.ToString("F1") : string.Empty,
                Key = "left"
            };
            // Right axis, picked by the key right. It keeps this ±2.2 range with V markers until a
            // single-phase draw rescales it for the current trace. Other types leave whatever
            // range it last had.
            yAxis2 = new LinearAxis
            {
                Position = AxisPosition.Right,
                MajorStep = double.NaN,
                MinorStep = double.NaN,
                MajorTickSize = 0,
                MinorTickSize = 0,
                TicklineColor = OxyColors.Transparent,
                Title = null,
                AxislineColor = OxyColors.Black,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Maximum = 2.2,
                Minimum = -2.2,
                LabelFormatter = x => (x == 2.2 || x == -2.2) ? "V" : string.Empty,
                Key = "right"
            };
            // 将坐标轴添加到 PlotModel
            PlotModel.Axes.Add(xAxis);
            PlotModel.Axes.Add(yAxis);
            PlotModel.Axes.Add(yAxis2);
            // Cursor line, starting at 10 ms, the middle of the window. LeftMove and RightMove
            // move its X, and getCurrentXYValue turns that X into a sample index.
            xCurrent = new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
                X = 10,
                Color = OxyColors.Black,
                StrokeThickness = 1,
                LineStyle = LineStyle.Solid
            };
            PlotModel.Annotations.Add(xCurrent);
            // Zero line. Together with the cursor it forms the first two annotations, and
            // DrawLineChart removes every annotation after index 1. These two must therefore stay
            // the first ones added.
            var xAnnotation = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = 0,
                Color = OxyColor.FromArgb(100, 140, 140, 140),
                StrokeThickness = 0.5,
                LineStyle = LineStyle.Solid
            };
            PlotModel.Annotations.Add(xAnnotation);

            // Angle axis of the polar chart. Series reach it through the key angle and give their
            // angle in degrees as the Y value.
            var mainAxis = new AngleAxis
            {
                Minimum = 0,       // 从0度开始
                Maximum = 360,     // 到360度结束
                StartAngle = 0,    // 起始角度
                EndAngle = 360,     // 结束角度
                MajorStep = 30,          // 主要分割线间隔（30度）
                MinorStep = 10,           // 次要分割线间隔（10度）
                MinorTickSize = 0,       // 次要刻度线长度
                TextColor = OxyColor.FromArgb(100, 120, 120, 120),
                MajorGridlineColor = OxyColor.FromArgb(100, 120, 120, 120),
                MinorGridlineColor = OxyColor.FromArgb(100, 222, 222, 222),
                MajorGridlineStyle = LineStyle.Dash,
                MinorGridlineStyle = LineStyle.Dash,
                Key = "angle"
            };
            PlotModel1.Axes.Add(mainAxis);
            // Radial axis reached through the key value. Series put the normalised length in their
            // X value.
            magnitudeAxis = new MagnitudeAxis
            {
                Minimum = 0,
                Maximum = 102,
                MajorStep = 100,
                MinorStep = double.NaN,
                MajorTickSize = 0,
                MinorTickSize = 0,
                MinorGridlineThickness = double.NaN,
                MajorGridlineColor = OxyColor.FromArgb(100, 140, 140, 140),
                LabelFormatter = x => string.Empty,
                Key = "value"
            };
            PlotModel1.Axes.Add(magnitudeAxis);

            // Each command calls the same move method, and only the step count differs.
            LeftMoveCommand = new RelayCommand(() => { LeftMove(); });
            RightMoveCommand = new RelayCommand(() => { RightMove(); });
            LeftBigMoveCommand = new RelayCommand<int>((v) => { LeftMove(v); });
            RightBigMoveCommand = new RelayCommand<int>((v) => { RightMove(v); });

            // StartGet and StopGet act only when the polling state changes, and ResetMax waits for
            // its answer. SaveData and ExportExcel write whatever was last received or imported.
            StartGetCommand = new RelayCommand(StartGet);
            StopGetCommand = new RelayCommand(StopGet);
            ResetMaxCommand = new RelayCommand(ResetMax);
            SaveDataCommand = new RelayCommand(SaveData);
            ExportExcelCommand = new RelayCommand(ExportExcel);
            // Without a handshake the page shows a saved file instead of live replies.
            if (mainViewModel.NoHandshake)
            {
                loadImport();
            }
        }
        /// <summary>
        /// 导入数据
        /// </summary>
        public void loadImport()
        {
            // Only a file of type wave is applied. Any other type leaves the empty live state, and
            // listBoxEnable stays true.
            if (mainViewModel.actualLoadData.type == "wave")
            {
                listBoxEnable = false;
                // The file's dictionary is used as loaded. Its keys decide the export columns and
                // which channels the chart can look up.
                waveData = mainViewModel.actualLoadData.recodeData;
                var actualViewData = mainViewModel.actualLoadData.GetCurrentRecord<AsyncRecord>();
                currentParmData = actualViewData.currentParmData;
                setBytes = mainViewModel.actualLoadData.byteData;
                // The saved index points into the list the constructor chose for the file's
                // connection type. A single-phase file has no list and saves -1; its view draws "L1".
                drawnType = actualViewData.currentTypeIndex >= 0 ? OptionType[actualViewData.currentTypeIndex] : "L1";
                // Hands the saved settings block to PrecisionCalculator, as a live reply does,
                // before anything from the file is formatted.
                PrecisionCalculator.UpdatePrecision(setBytes);
            }
        }
        /// <summary>
        /// 复位最大值
        /// </summary>
        private void ResetMax()
        {
            // Greys out the button. The 0x30 0x00 answer in OnWaveDataReceived turns it back on
            // and requests the current type again.
            ResetMaxEnable = false;
            mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 03, 0x30, 00, 00, 00 }, 0, 10);
        }
        /// <summary>
        /// 停止数据获取
        /// </summary>
        private void StopGet()
        {
            // Sends the stop request once and records it. Further Stop commands do nothing until
            // StartGet runs.
            if (IsGet)
            {
                mainViewModel.otherViewChangeSend(null, -1, 10);
                IsGet = false;
            }

        }
        /// <summary>
        /// 开始数据获取
        /// </summary>
        private void StartGet()
        {
            if (!IsGet)
            {
                // Sends only when polling was stopped, so IsGet always reflects the last start or
                // stop request that was sent.
                mainViewModel.otherViewChangeSend(null, 1000, 10);
                IsGet = true;
            }


        }
        /// <summary>
        /// 保存数据到pqaf
        /// </summary>
        private void SaveData()
        {
            // The index is taken in the list that loadImport reads. "3V" and "3A" exist only in the
            // narrowed list, at the same place as "4V" and "4A", whose data they share.
            int selectTypeIndex = LineTypeOption[mainViewModel.lintype].IndexOf(currentType);
            // Worked example for lintype 0 and currentType "3A": list 0 gives -1, the narrowed
            // list gives 2, and loadImport later reads index 2 of list 0 as "4A". When neither
            // list holds the type, the index stays -1.
            if (selectTypeIndex < 0) { selectTypeIndex = OptionType.IndexOf(currentType); }
            // Saves exactly what loadImport restores: the sample dictionary, the parameter block,
            // the type index and the settings block, plus the line colours.
            LoadData importData = new LoadData
            {
                type = "wave",
                recodeData = waveData,
                currentRecord = new AsyncRecord
                {
                    currentTypeIndex = selectTypeIndex,
                    currentParmData = currentParmData
                },
                byteData = setBytes,
                LineColors = mainViewModel.LineColors
            };
            // Named by the current time to the second, so two saves within the same second get the
            // same name.
            string fName = "wave" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            DataService.SaveDataToLocalPqaf(importData, "wave", fName + ".pqaf", true);
        }
        /// <summary>
        /// 导出Excel
        /// </summary>
        private void ExportExcel()
        {
            // The CSV gets the same kind of timestamped name as SaveData.
            string fName = "wave" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            ExcelExportService export = new ExcelExportService();
            // Created lazily by the first progress report that asks for it, and captured by the
            // callback below.
            LoadingDialog loadingDialog = null;
            // Progress<T> runs this callback on the synchronisation context that was current when
            // it was constructed, here the caller's. A false report closes the dialog. A true
            // report opens it the first time and afterwards only changes its text.
            var progress = new Progress<(string, bool)>(data =>
            {
                if (data.Item2 == false)
                {
                    loadingDialog?.Close();
                }
                else if (loadingDialog == null)
                {
                    // ShowDialog blocks inside this first callback while its nested message loop
                    // keeps running. Later reports therefore reach the else branch and update the
                    // text, and a false report closes the dialog, which ends the block.
                    loadingDialog = new LoadingDialog("正在保存请不要关闭", -1, data.Item1);
                    // When ShowDialog returns false, CancelExport is called, and the writer
                    // callback sees the cancellation at its next token check.
                    if ((bool)!loadingDialog.ShowDialog())
                    {
                        export.CancelExport();
                    }
                }
                else
                {
                    loadingDialog.changeText(data.Item1);
                }
            });
            // The callback writes the whole file: a settings header, a table of parameters from
            // currentParmData, and then 256 rows of samples. The token lets CancelExport stop it
            // after the parameter table or between sample rows.
            export.ExportDataTableToCSV((writer, token, progressEx) =>
            {
                // 写入表头
                writer.WriteLine("仪器当前设置信息,,");
                // The recording time comes from the settings held by
                // PrecisionCalculator.macset_para, with each part padded to two digits.
                var recodeTime = $"{PrecisionCalculator.macset_para.year:00}/{PrecisionCalculator.macset_para.month:00}/{PrecisionCalculator.macset_para.date:00} " +
                $"{PrecisionCalculator.macset_para.hour:00}:{PrecisionCalculator.macset_para.min:00}:{PrecisionCalculator.macset_para.sec:00}";
                writer.WriteLine("记录时间, " + recodeTime + " ,");
                // calmeth 1 writes the text for reactive power calculated with harmonic
                // correction. Any other value writes the text for calculation without it.
                writer.WriteLine("无功值计算," + (PrecisionCalculator.macset_para.calmeth == 1 ? "带谐波校准" : "不带谐波校准") + ",");
                string connectionType = GetConnectionType(PrecisionCalculator.macset_para.elecon);
                writer.WriteLine($"电气连接方式," + connectionType + ",");
                writer.WriteLine();
                //表格数据
                writer.WriteLine("L1,L2,L3,N");
                // The U rows read the block in groups of three: 0 to 2 RMS, 3 to 5 DC, 6 to 8 THD,
                // 9 to 11 DF and 12 to 14 CF. Entries 21 to 32 hold the max, min and the two
                // peaks.
                writer.WriteLine("Urms," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[0], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[1], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[2], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("Udc," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[3], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[4], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[5], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("Uthd," + PrecisionCalculator.TestDataToString(2, currentParmData[6]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[7]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[8]) + "%");
                writer.WriteLine("Udf," + PrecisionCalculator.TestDataToString(2, currentParmData[9]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[10]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[11]) + "%");
                writer.WriteLine("Ucf," + PrecisionCalculator.TestDataToString(3, currentParmData[12]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[13]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[14]));
                writer.WriteLine("UrmsMax," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[21], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[22], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[23], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("UrmsMin," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[24], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[25], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[26], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("Upeak+," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[27], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[28], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[29], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("Upeak-," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[30], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[31], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[32], 1, 1, PrecisionCalculator.v_precision));
                // The U phase angles are single values at 33 to 35, followed by the U unbalance at
                // 36.
                writer.WriteLine("φU1U2," + PrecisionCalculator.TestDataToString(4, currentParmData[33]) + "°");
                writer.WriteLine("φU2U3," + PrecisionCalculator.TestDataToString(4, currentParmData[34]) + "°");
                writer.WriteLine("φU3U1," + PrecisionCalculator.TestDataToString(4, currentParmData[35]) + "°");
                writer.WriteLine("Uunb," + PrecisionCalculator.TestDataToString(2, currentParmData[36]) + "%");
                // The V rows use groups of four with N as the fourth entry: 37 to 40 RMS, 41 to 44
                // DC, and 69 to 84 the max, min and both peaks.
                writer.WriteLine("Vrms," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[37], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[38], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[39], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(3, currentParmData[40], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("Vdc," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[41], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[42], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[43], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(3, currentParmData[44], 1, 1, PrecisionCalculator.v_precision));
                // THD, DF, CF and PST each write three phases from groups of four that start at
                // 45, 49, 53 and 57. The fourth entry of each group is not written here, although
                // GetCircleValue reads 48 and 56 for VN.
                writer.WriteLine("Vthd," + PrecisionCalculator.TestDataToString(2, currentParmData[45]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[46]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[47]) + "%");
                writer.WriteLine("Vdf," + PrecisionCalculator.TestDataToString(2, currentParmData[49]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[50]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[51]) + "%");
                writer.WriteLine("Vcf," + PrecisionCalculator.TestDataToString(3, currentParmData[53]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[54]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[55]));
                writer.WriteLine("Vpst," + PrecisionCalculator.TestDataToString(3, currentParmData[57]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[58]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[59]));
                writer.WriteLine("VrmsMax," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[69], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[70], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[71], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(3, currentParmData[72], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("VrmsMin," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[73], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[74], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[75], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(3, currentParmData[76], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("Vpeak+," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[77], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[78], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[79], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(3, currentParmData[80], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("Vpeak-," + PrecisionCalculator.VoltageDataToStr(0, currentParmData[81], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(1, currentParmData[82], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(2, currentParmData[83], 1, 1, PrecisionCalculator.v_precision) + "," + PrecisionCalculator.VoltageDataToStr(3, currentParmData[84], 1, 1, PrecisionCalculator.v_precision));
                writer.WriteLine("φV1V2," + PrecisionCalculator.TestDataToString(4, currentParmData[85]) + "°");
                writer.WriteLine("φV2V3," + PrecisionCalculator.TestDataToString(4, currentParmData[86]) + "°");
                writer.WriteLine("φV3V1," + PrecisionCalculator.TestDataToString(4, currentParmData[87]) + "°");
                writer.WriteLine("Vunb," + PrecisionCalculator.TestDataToString(2, currentParmData[88]) + "%");
                // The A rows follow the same pattern from 89: RMS 89 to 92, THD 93 to 95, DF 97 to
                // 100, CF 101 to 103 and KF 105 to 107. The max, min and peak rows read 117 to
                // 132.
                writer.WriteLine("Arms," + PrecisionCalculator.CurrentDataToStr(0, currentParmData[89], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(1, currentParmData[90], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(2, currentParmData[91], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(3, currentParmData[92], 1, 1, PrecisionCalculator.g_a_precision));
                writer.WriteLine("Athd," + PrecisionCalculator.TestDataToString(2, currentParmData[93]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[94]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[95]) + "%");
                // Adf is the only ratio row that writes all four entries of its group, including
                // 100.
                writer.WriteLine("Adf," + PrecisionCalculator.TestDataToString(2, currentParmData[97]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[98]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[99]) + "%," + PrecisionCalculator.TestDataToString(2, currentParmData[100]) + "%");
                writer.WriteLine("Acf," + PrecisionCalculator.TestDataToString(3, currentParmData[101]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[102]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[103]));
                writer.WriteLine("Akf," + PrecisionCalculator.TestDataToString(3, currentParmData[105]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[106]) + "," + PrecisionCalculator.TestDataToString(3, currentParmData[107]));
                writer.WriteLine("ArmsMax," + PrecisionCalculator.CurrentDataToStr(0, currentParmData[117], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(1, currentParmData[118], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(2, currentParmData[119], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(3, currentParmData[120], 1, 1, PrecisionCalculator.g_a_precision));
                writer.WriteLine("ArmsMin," + PrecisionCalculator.CurrentDataToStr(0, currentParmData[121], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(1, currentParmData[122], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(2, currentParmData[123], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(3, currentParmData[124], 1, 1, PrecisionCalculator.g_a_precision));
                writer.WriteLine("Apeak+," + PrecisionCalculator.CurrentDataToStr(0, currentParmData[125], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(1, currentParmData[126], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(2, currentParmData[127], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(3, currentParmData[128], 1, 1, PrecisionCalculator.g_a_precision));
                writer.WriteLine("Apeak-," + PrecisionCalculator.CurrentDataToStr(0, currentParmData[129], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(1, currentParmData[130], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(2, currentParmData[131], 1, 1, PrecisionCalculator.g_a_precision) + "," + PrecisionCalculator.CurrentDataToStr(3, currentParmData[132], 1, 1, PrecisionCalculator.g_a_precision));
                writer.WriteLine("φA1A2," + PrecisionCalculator.TestDataToString(4, currentParmData[133]) + "°");
                writer.WriteLine("φA2A3," + PrecisionCalculator.TestDataToString(4, currentParmData[134]) + "°");
                writer.WriteLine("φA3A1," + PrecisionCalculator.TestDataToString(4, currentParmData[135]) + "°");
                writer.WriteLine("Aunb," + PrecisionCalculator.TestDataToString(2, currentParmData[136]) + "%");
                // The frequency at 137 is printed raw with one decimal and Hz, without the
                // precision formatting used elsewhere.
                writer.WriteLine("freq," + currentParmData[137].ToString("0.0") + "Hz");
                // Entries 138 to 140 are the per-phase V–A angles that getAngle also uses to place
                // the current vectors.
                writer.WriteLine("φV1A1," + PrecisionCalculator.TestDataToString(4, currentParmData[138]) + "°");
                writer.WriteLine("φV2A2," + PrecisionCalculator.TestDataToString(4, currentParmData[139]) + "°");
                writer.WriteLine("φV3A3," + PrecisionCalculator.TestDataToString(4, currentParmData[140]) + "°");
                // Cancellation is checked once after the parameter rows and then at the start of
                // every sample row.
                token.ThrowIfCancellationRequested();
                writer.WriteLine();
                writer.WriteLine("波形256点采样数据");
                // Column order is the order in which the dictionary enumerates its keys. The
                // header and every row use this same array, so the columns stay aligned.
                var keys = waveData.Keys.ToArray();
                writer.Write("");//第一个单元格留空
                for (int i = 0; i < keys.Length; i++)
                {
                    writer.Write("," + keys[i]);
                }
                writer.WriteLine();
                DateTime lastReportTime = DateTime.Now;
                // Exactly 256 rows are written, so every channel array must hold at least 256
                // samples.
                for (int i = 0; i < 256; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // Progress is reported at most once every 100 ms, so the dialog text is not
                    // updated for every row.
                    if ((DateTime.Now - lastReportTime).TotalMilliseconds >= 100)
                    {
                        progressEx?.Report(($"正在处理第{54 + i}行", true));
                        lastReportTime = DateTime.Now;
                    }
                    // Row labels count from 1, so the first sample is labelled < 1 >.
                    writer.Write($"< {i + 1} >");
                    for (int j = 0; j < keys.Length; j++)
                    {
                        var key = keys[j];
                        writer.Write(",");
                        // Any key containing A, such as A1 or AN, is formatted as current. Every
                        // other key, including U1 and VN, is formatted as voltage.
                        if (key.IndexOf("A") >= 0)
                        {
                            writer.Write(PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[key], waveData[key][i], 1, 1, PrecisionCalculator.g_a_precision));
                        }
                        else
                        {
                            writer.Write(PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[key], waveData[key][i], 1, 1, PrecisionCalculator.v_precision));
                        }
                    }
                    writer.WriteLine();
                }
            }, "wave", fName, progress);
        }
        /// <summary>
        /// 获取连接方式文字描述
        /// </summary>
        string GetConnectionType(int type)
        {
            // Maps the elecon setting to connection text: 0 is three-phase five-wire, 1
            // three-phase four-wire, 2 three-phase three-wire and 3 single-phase. Any other value
            // falls back to the five-wire text.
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
        /// 波形数据接收处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        private void OnWaveDataReceived(object sender, byte[] data)
        {
            // Replies starting 0x11 0x00 carry waveform data. Byte 2 is the group code, the
            // parameter block starts at byte 3, the sample blocks start at 569, and the settings
            // block follows them. Replies starting 0x30 0x00 answer ResetMax, and anything else is
            // ignored.
            if (data[0] == 0x11 && data[1] == 0x00)
            {
                currentParmData = Utils.ConvertBytesToFloatsFast(data, 3, 564);
                // Code minus one indexes optionParams, so code 2 gives index 1, the V1, V2, V3, VN
                // group. A code of 0 gives -1, so only the parameter block is refreshed and
                // nothing is drawn.
                int groupIndex = data[2] - 1;
                if (groupIndex >= 0)
                {
                    // Only a reply to the last request is drawn, and it switches the drawn type.
                    // A late reply to an earlier request may carry another group's channels,
                    // which the drawn type would look up in vain, so it is dropped.
                    if (currentCode == data[2])
                    {
                        drawnType = currentType;
                    }
                    else
                    {
                        return;
                    }
                    // The samples go into a new dictionary that replaces the old one once it is
                    // full. The export and the cursor readout read the property, so they see the
                    // new samples from then on, never a half-filled dictionary.
                    var waveData = new Dictionary<string, float[]>();
                    var currentParams = optionParams[groupIndex];
                    for (int i = 0; i < currentParams.Length; i++)
                    {
                        // Each channel's block starts 1024 bytes after the previous one. For code
                        // 2 that puts V1 at 569, V2 at 1593, V3 at 2617 and VN at 3641.
                        waveData.Add(currentParams[i], Utils.ConvertBytesToFloatsFast(data, 569 + 1024 * i, 1024));
                        // After the last channel the 111-byte settings block follows directly. It
                        // starts at 4665 for a four-channel group and at 2617 for a two-channel
                        // one.
                        if (i == currentParams.Length - 1)
                        {
                            //拷贝误差数据
                            setBytes = new byte[111];
                            Array.Copy(data, 569 + 1024 * (i + 1), setBytes, 0, 111);
                            // Runs before the redraw below is queued, on the same call as the
                            // sample parsing.
                            PrecisionCalculator.UpdatePrecision(setBytes);
                            mainViewModel.UpdateDeviceInfo(setBytes);
                        }
                    }
                    this.waveData = waveData;
                    // Drawing is queued to the UI dispatcher rather than run here. The lambda
                    // reads drawnType when it runs, not when it is queued.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        initChart(drawnType);
                    }));
                }
            }
            else if (data[0] == 0x30 && data[1] == 0x00)
            {
                // ResetMax has been answered, so the button is enabled again and the current type
                // is requested anew.
                ResetMaxEnable = true;
                GenerateData(currentType);
            }
        }
        /// <summary>
        /// 游标左移，步距
        /// </summary>
        /// <param name="multiply">步距倍数</param>
        private void LeftMove(int multiply = 1)
        {
            // Moves only while the cursor is inside the axis range and not already at its left
            // end. From 10 ms one step gives 9.921875, which is sample index 127. From 0.3 with a
            // multiplier of 10 the result, -0.48125, is clamped to the axis minimum of 0.
            if (xCurrent.X > xAxis.Minimum && xCurrent.X <= xAxis.Maximum)
            {
                xCurrent.X = (xCurrent.X - moveStep * multiply) < xAxis.ActualMinimum ? xAxis.ActualMinimum : (xCurrent.X - moveStep * multiply);
                getCurrentXYValue(xCurrent.X);
            }
        }
        /// <summary>
        /// 游标右移，步距
        /// </summary>
        /// <param name="multiply">步距倍数</param>
        private void RightMove(int multiply = 1)
        {
            // Mirror of LeftMove. From 19.85 one step would give 19.928125, which is clamped to
            // 19.9, sample index 254. At 19.9 the guard stops any further move to the right.
            if (xCurrent.X >= xAxis.Minimum && xCurrent.X < xAxis.Maximum)
            {
                xCurrent.X = (xCurrent.X + moveStep * multiply) > xAxis.ActualMaximum ? xAxis.ActualMaximum : (xCurrent.X + moveStep * multiply);
                getCurrentXYValue(xCurrent.X);
            }
        }
        /// <summary>
        /// 切换显示类型
        /// </summary>
        /// <param name="selectedValue"></param>
        public void checkTypeChange(string selectedValue)
        {
            // Stores the radio value, which initChart and GetCircleValue consult on every later
            // draw, then resets the type list to the one for the current connection.
            CurrentRedioType = selectedValue;
            OptionType = LineTypeOption[mainViewModel.lintype];
            // Radio values 3 and 4 show the table. The chart, the polar panel and the reset button
            // are hidden first, and the button comes back for value 3 only.
            if (selectedValue == "3" || selectedValue == "4")//显示数据
            {
                ResetMaxShow = Visibility.Collapsed;
                WaveChartShow = Visibility.Collapsed;
                WaveDataShow = Visibility.Collapsed;
                TableDataShow = Visibility.Visible;
                // currentType must already be set by GenerateData, which the view's Loaded calls
                // before it checks any radio; a null type here would throw.
                if (currentType.IndexOf("L") >= 0 || currentType == "N")//单项
                {
                    // Single-phase tables put voltage in the first column and current in the
                    // second, as DrawTable fills them.
                    TabelData[0].P1 = "(V)";
                    TabelData[0].P2 = "(A)";
                    TabelData[0].P3 = "";
                    TabelData[0].P4 = "";
                }
                else if (currentType == "3U")
                {
                    TabelData[0].P1 = "(1)";
                    TabelData[0].P2 = "(2)";
                    TabelData[0].P3 = "(3)";
                    TabelData[0].P4 = "";
                }
                else
                {
                    // Every V and A type gets the four-column header, including 2V and 2A, whose
                    // column 2 and column N stay empty in DrawTable.
                    TabelData[0].P1 = "(1)";
                    TabelData[0].P2 = "(2)";
                    TabelData[0].P3 = "(3)";
                    TabelData[0].P4 = "(N)";
                }
                if (selectedValue == "3")
                {
                    ResetMaxShow = Visibility.Visible;
                }
            }
            else
            {
                ResetMaxShow = Visibility.Collapsed;
                TableDataShow = Visibility.Collapsed;
                // Radio value 5 shows the panel that initChart fills through DrawPolarChart.
                // Values 0 to 2 show the time chart.
                if (selectedValue == "5")
                {
                    WaveDataShow = Visibility.Visible;
                    WaveChartShow = Visibility.Collapsed;
                }
                else
                {
                    WaveChartShow = Visibility.Visible;
                    WaveDataShow = Visibility.Collapsed;
                }
                // Outside radio value 0, a lintype 0 connection gets list 1, which replaces 4V and
                // 4A with 3V and 3A and drops N. DrawPolarChart has no case for 4V, 4A or N, and
                // getMagnitudes returns null for them.
                if (selectedValue != "0" && mainViewModel.lintype == 0)
                {
                    OptionType = LineTypeOption[1];
                }
            }
            // With saved data no reply will arrive, so the view is drawn now with currentType.
            // Live data is drawn when the next matching reply comes in.
            if (mainViewModel.NoHandshake)
            {
                initChart(currentType);
                ResetMaxShow = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// 绘制主窗口
        /// </summary>
        /// <param name="type">连接类型</param>
        private void initChart(string type)
        {

            // Radio values 0 to 2 draw the time chart, 3 and 4 the table, and 5 the polar chart.
            // Any other value draws nothing.
            if (CurrentRedioType == "0" || CurrentRedioType == "1" || CurrentRedioType == "2")
            {
                DrawLineChart(type);
            }
            else if (CurrentRedioType == "3" || CurrentRedioType == "4")
            {
                DrawTable(type);
            }
            else if (CurrentRedioType == "5")
            {
                DrawPolarChart(type);
            }
        }
        /// <summary>
        /// 绘制8列参数
        /// </summary>
        /// <param name="type">连接类型</param>
        private void DrawTable(string type)
        {
            // Rows 6 and 7 are blanked first because only some layouts fill them. Row 6 is filled
            // by the V and single-phase types with radio value 4, and row 7 by the single phases
            // with radio value 4.
            TabelData[6] = new WaveData();
            TabelData[7] = new WaveData();
            // Each listed case replaces rows 1 to 5 with new objects for radio values 3 and 4. A
            // type that is not listed leaves them as they were.
            switch (type)
            {
                // 3U takes its three values from the U groups. Radio value 3 shows RMS, max, min
                // and both peaks. Radio value 4 shows RMS, DC, THD, DF and CF. Column N stays
                // empty.
                case "3U":

                    TabelData[0].P1 = "(1)";
                    TabelData[0].P2 = "(2)";
                    TabelData[0].P3 = "(3)";
                    TabelData[0].P4 = "";
                    if (CurrentRedioType == "3")
                    {
                        TabelData[1] = new WaveData
                        {
                            Label = "RMS",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[0], 1, 1, PrecisionCalculator.v_precision),
                            P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[1], 1, 1, PrecisionCalculator.v_precision),
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[2], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };

                        TabelData[2] = new WaveData
                        {
                            Label = "MAX",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[21], 1, 1, PrecisionCalculator.v_precision),
                            P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[22], 1, 1, PrecisionCalculator.v_precision),
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[23], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                        TabelData[3] = new WaveData
                        {
                            Label = "MIN",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[24], 1, 1, PrecisionCalculator.v_precision),
                            P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[25], 1, 1, PrecisionCalculator.v_precision),
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[26], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                        TabelData[4] = new WaveData
                        {
                            Label = "PK+",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[27], 1, 1, PrecisionCalculator.v_precision),
                            P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[28], 1, 1, PrecisionCalculator.v_precision),
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[29], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                        TabelData[5] = new WaveData
                        {
                            Label = "PK-",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[30], 1, 1, PrecisionCalculator.v_precision),
                            P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[31], 1, 1, PrecisionCalculator.v_precision),
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[32], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                    }
                    else if (CurrentRedioType == "4")
                    {
                        TabelData[1] = new WaveData
                        {
                            Label = "RMS",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[0], 1, 1, PrecisionCalculator.v_precision),
                            P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[1], 1, 1, PrecisionCalculator.v_precision),
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[2], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };

                        TabelData[2] = new WaveData
                        {
                            Label = "DC",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[3], 1, 1, PrecisionCalculator.v_precision),
                            P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[4], 1, 1, PrecisionCalculator.v_precision),
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[5], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                        TabelData[3] = new WaveData
                        {
                            Label = "THD",
                            P1 = PrecisionCalculator.TestDataToString(2, currentParmData[6]) + "%",
                            P2 = PrecisionCalculator.TestDataToString(2, currentParmData[7]) + "%",
                            P3 = PrecisionCalculator.TestDataToString(2, currentParmData[8]) + "%",
                            P4 = ""
                        };
                        TabelData[4] = new WaveData
                        {
                            Label = "DF",
                            P1 = PrecisionCalculator.TestDataToString(2, currentParmData[9]) + "%",
                            P2 = PrecisionCalculator.TestDataToString(2, currentParmData[10]) + "%",
                            P3 = PrecisionCalculator.TestDataToString(2, currentParmData[11]) + "%",
                            P4 = ""
                        };
                        TabelData[5] = new WaveData
                        {
                            Label = "CF",
                            P1 = PrecisionCalculator.TestDataToString(3, currentParmData[12]),
                            P2 = PrecisionCalculator.TestDataToString(3, currentParmData[13]),
                            P3 = PrecisionCalculator.TestDataToString(3, currentParmData[14]),
                            P4 = ""
                        };
                    }

                    break;
                // The V types share one layout. The base rows fill phases 1 and 3, then 3V adds
                // phase 2 and 4V adds phase 2 and N, so 2V shows only columns 1 and 3.
                case "2V":
                case "3V":
                case "4V":
                    TabelData[0].P1 = "(1)";
                    TabelData[0].P2 = "(2)";
                    TabelData[0].P3 = "(3)";
                    TabelData[0].P4 = "(N)";
                    if (CurrentRedioType == "3")
                    {
                        TabelData[1] = new WaveData
                        {
                            Label = "RMS",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[37], 1, 1, PrecisionCalculator.v_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[39], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };

                        TabelData[2] = new WaveData
                        {
                            Label = "MAX",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[69], 1, 1, PrecisionCalculator.v_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[71], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                        TabelData[3] = new WaveData
                        {
                            Label = "MIN",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[73], 1, 1, PrecisionCalculator.v_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[75], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                        TabelData[4] = new WaveData
                        {
                            Label = "PK+",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[77], 1, 1, PrecisionCalculator.v_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[79], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                        TabelData[5] = new WaveData
                        {
                            Label = "PK-",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[81], 1, 1, PrecisionCalculator.v_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[83], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                        // Phase 2 uses the next entry of each group: 38 for RMS, and 70, 74, 78
                        // and 82 for the max, min and both peaks.
                        if (type == "3V")
                        {
                            TabelData[1].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[38], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[2].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[70], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[3].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[74], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[4].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[78], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[5].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[82], 1, 1, PrecisionCalculator.v_precision);
                        }
                        else if (type == "4V")
                        {
                            TabelData[1].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[38], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[2].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[70], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[3].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[74], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[4].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[78], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[5].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[82], 1, 1, PrecisionCalculator.v_precision);

                            // N is the fourth entry of each group: 40, 72, 76, 80 and 84.
                            TabelData[1].P4 = PrecisionCalculator.VoltageDataToStr(3, currentParmData[40], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[2].P4 = PrecisionCalculator.VoltageDataToStr(3, currentParmData[72], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[3].P4 = PrecisionCalculator.VoltageDataToStr(3, currentParmData[76], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[4].P4 = PrecisionCalculator.VoltageDataToStr(3, currentParmData[80], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[5].P4 = PrecisionCalculator.VoltageDataToStr(3, currentParmData[84], 1, 1, PrecisionCalculator.v_precision);
                        }
                    }
                    else if (CurrentRedioType == "4")
                    {
                        // Radio value 4 adds PST as a sixth row at index 6. For 4V, only RMS and
                        // DC get an N value.
                        TabelData[1] = new WaveData
                        {
                            Label = "RMS",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[37], 1, 1, PrecisionCalculator.v_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[39], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };

                        TabelData[2] = new WaveData
                        {
                            Label = "DC",
                            P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[41], 1, 1, PrecisionCalculator.v_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[43], 1, 1, PrecisionCalculator.v_precision),
                            P4 = ""
                        };
                        TabelData[3] = new WaveData
                        {
                            Label = "THD",
                            P1 = PrecisionCalculator.TestDataToString(2, currentParmData[45]) + "%",
                            P2 = "",
                            P3 = PrecisionCalculator.TestDataToString(2, currentParmData[47]) + "%",
                            P4 = ""
                        };
                        TabelData[4] = new WaveData
                        {
                            Label = "DF",
                            P1 = PrecisionCalculator.TestDataToString(2, currentParmData[49]) + "%",
                            P2 = "",
                            P3 = PrecisionCalculator.TestDataToString(2, currentParmData[51]) + "%",
                            P4 = ""
                        };
                        TabelData[5] = new WaveData
                        {
                            Label = "CF",
                            P1 = PrecisionCalculator.TestDataToString(3, currentParmData[53]),
                            P2 = "",
                            P3 = PrecisionCalculator.TestDataToString(3, currentParmData[55]),
                            P4 = ""
                        };
                        TabelData[6] = new WaveData
                        {
                            Label = "PST",
                            P1 = PrecisionCalculator.TestDataToString(3, currentParmData[57]),
                            P2 = "",
                            P3 = PrecisionCalculator.TestDataToString(3, currentParmData[59]),
                            P4 = ""
                        };
                        if (type == "3V")
                        {
                            TabelData[1].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[38], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[2].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[42], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[3].P2 = PrecisionCalculator.TestDataToString(2, currentParmData[46]) + "%";
                            TabelData[4].P2 = PrecisionCalculator.TestDataToString(2, currentParmData[50]) + "%";
                            TabelData[5].P2 = PrecisionCalculator.TestDataToString(3, currentParmData[54]);
                            TabelData[6].P2 = PrecisionCalculator.TestDataToString(3, currentParmData[58]);
                        }
                        else if (type == "4V")
                        {
                            TabelData[1].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[38], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[2].P2 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[42], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[3].P2 = PrecisionCalculator.TestDataToString(2, currentParmData[46]) + "%";
                            TabelData[4].P2 = PrecisionCalculator.TestDataToString(2, currentParmData[50]) + "%";
                            TabelData[5].P2 = PrecisionCalculator.TestDataToString(3, currentParmData[54]);
                            TabelData[6].P2 = PrecisionCalculator.TestDataToString(3, currentParmData[58]);

                            TabelData[1].P4 = PrecisionCalculator.VoltageDataToStr(3, currentParmData[40], 1, 1, PrecisionCalculator.v_precision);
                            TabelData[2].P4 = PrecisionCalculator.VoltageDataToStr(3, currentParmData[44], 1, 1, PrecisionCalculator.v_precision);
                        }
                    }

                    break;
                // The A types follow the V pattern using the A groups. With radio value 4 the rows
                // are RMS, THD, DF, CF and KF, and 4A gets an N value only for RMS.
                case "2A":
                case "3A":
                case "4A":
                    TabelData[0].P1 = "(1)";
                    TabelData[0].P2 = "(2)";
                    TabelData[0].P3 = "(3)";
                    TabelData[0].P4 = "(N)";
                    if (CurrentRedioType == "3")
                    {
                        TabelData[1] = new WaveData
                        {
                            Label = "RMS",
                            P1 = PrecisionCalculator.CurrentDataToStr(0, currentParmData[89], 1, 1, PrecisionCalculator.g_a_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.CurrentDataToStr(2, currentParmData[91], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };

                        TabelData[2] = new WaveData
                        {
                            Label = "MAX",
                            P1 = PrecisionCalculator.CurrentDataToStr(0, currentParmData[117], 1, 1, PrecisionCalculator.g_a_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.CurrentDataToStr(2, currentParmData[119], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                        TabelData[3] = new WaveData
                        {
                            Label = "MIN",
                            P1 = PrecisionCalculator.CurrentDataToStr(0, currentParmData[121], 1, 1, PrecisionCalculator.g_a_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.CurrentDataToStr(2, currentParmData[123], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                        TabelData[4] = new WaveData
                        {
                            Label = "PK+",
                            P1 = PrecisionCalculator.CurrentDataToStr(0, currentParmData[125], 1, 1, PrecisionCalculator.g_a_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.CurrentDataToStr(2, currentParmData[127], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                        TabelData[5] = new WaveData
                        {
                            Label = "PK-",
                            P1 = PrecisionCalculator.CurrentDataToStr(0, currentParmData[129], 1, 1, PrecisionCalculator.g_a_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.CurrentDataToStr(2, currentParmData[131], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                        // 3A adds phase 2 from 90, 118, 122, 126 and 130.
                        if (type == "3A")
                        {
                            TabelData[1].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[90], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[2].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[118], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[3].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[122], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[4].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[126], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[5].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[130], 1, 1, PrecisionCalculator.g_a_precision);
                        }
                        else if (type == "4A")
                        {
                            TabelData[1].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[90], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[2].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[118], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[3].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[122], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[4].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[126], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[5].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[130], 1, 1, PrecisionCalculator.g_a_precision);

                            TabelData[1].P4 = PrecisionCalculator.CurrentDataToStr(3, currentParmData[92], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[2].P4 = PrecisionCalculator.CurrentDataToStr(3, currentParmData[120], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[3].P4 = PrecisionCalculator.CurrentDataToStr(3, currentParmData[124], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[4].P4 = PrecisionCalculator.CurrentDataToStr(3, currentParmData[128], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[5].P4 = PrecisionCalculator.CurrentDataToStr(3, currentParmData[132], 1, 1, PrecisionCalculator.g_a_precision);
                        }
                    }
                    else if (CurrentRedioType == "4")
                    {
                        TabelData[1] = new WaveData
                        {
                            Label = "RMS",
                            P1 = PrecisionCalculator.CurrentDataToStr(0, currentParmData[89], 1, 1, PrecisionCalculator.g_a_precision),
                            P2 = "",
                            P3 = PrecisionCalculator.CurrentDataToStr(2, currentParmData[91], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                        TabelData[2] = new WaveData
                        {
                            Label = "THD",
                            P1 = PrecisionCalculator.TestDataToString(2, currentParmData[93]) + "%",
                            P2 = "",
                            P3 = PrecisionCalculator.TestDataToString(2, currentParmData[95]) + "%",
                            P4 = ""
                        };
                        TabelData[3] = new WaveData
                        {
                            Label = "DF",
                            P1 = PrecisionCalculator.TestDataToString(2, currentParmData[97]) + "%",
                            P2 = "",
                            P3 = PrecisionCalculator.TestDataToString(2, currentParmData[99]) + "%",
                            P4 = ""
                        };
                        TabelData[4] = new WaveData
                        {
                            Label = "CF",
                            P1 = PrecisionCalculator.TestDataToString(3, currentParmData[101]),
                            P2 = "",
                            P3 = PrecisionCalculator.TestDataToString(3, currentParmData[103]),
                            P4 = ""
                        };
                        TabelData[5] = new WaveData
                        {
                            Label = "KF",
                            P1 = PrecisionCalculator.TestDataToString(3, currentParmData[105]),
                            P2 = "",
                            P3 = PrecisionCalculator.TestDataToString(3, currentParmData[107]),
                            P4 = ""
                        };
                        if (type == "3A")
                        {
                            TabelData[1].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[90], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[2].P2 = PrecisionCalculator.TestDataToString(2, currentParmData[94]) + "%";
                            TabelData[3].P2 = PrecisionCalculator.TestDataToString(2, currentParmData[98]) + "%";
                            TabelData[4].P2 = PrecisionCalculator.TestDataToString(3, currentParmData[102]);
                            TabelData[5].P2 = PrecisionCalculator.TestDataToString(3, currentParmData[106]);
                        }
                        else if (type == "4A")
                        {
                            TabelData[1].P2 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[90], 1, 1, PrecisionCalculator.g_a_precision);
                            TabelData[2].P2 = PrecisionCalculator.TestDataToString(2, currentParmData[94]) + "%";
                            TabelData[3].P2 = PrecisionCalculator.TestDataToString(2, currentParmData[98]) + "%";
                            TabelData[4].P2 = PrecisionCalculator.TestDataToString(3, currentParmData[102]);
                            TabelData[5].P2 = PrecisionCalculator.TestDataToString(3, currentParmData[106]);

                            TabelData[1].P4 = PrecisionCalculator.CurrentDataToStr(3, currentParmData[92], 1, 1, PrecisionCalculator.g_a_precision);
                        }
                    }
                    break;
                case "L1":
                case "L2":
                case "L3":
                case "N":
                    TabelData[0].P1 = "(V)";
                    TabelData[0].P2 = "(A)";
                    TabelData[0].P3 = "";
                    TabelData[0].P4 = "";
                    if (CurrentRedioType == "3")
                    {
                        // lineIndex maps the phase name to its 0-based index, so L1 reads V at
                        // 37 and A at 89, L2 reads 38 and 90, and so on. Column P2 holds current
                        // here, not phase 2.
                        TabelData[1] = new WaveData
                        {
                            Label = "RMS",
                            P1 = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[37 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.v_precision),
                            P3 = "",
                            P2 = PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[89 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };

                        TabelData[2] = new WaveData
                        {
                            Label = "MAX",
                            P1 = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[69 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.v_precision),
                            P3 = "",
                            P2 = PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[117 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                        TabelData[3] = new WaveData
                        {
                            Label = "MIN",
                            P1 = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[73 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.v_precision),
                            P3 = "",
                            P2 = PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[121 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                        TabelData[4] = new WaveData
                        {
                            Label = "PK+",
                            P1 = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[77 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.v_precision),
                            P3 = "",
                            P2 = PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[125 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                        TabelData[5] = new WaveData
                        {
                            Label = "PK-",
                            P1 = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[81 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.v_precision),
                            P3 = "",
                            P2 = PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[129 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                    }
                    else if (CurrentRedioType == "4")
                    {
                        TabelData[1] = new WaveData
                        {
                            Label = "RMS",
                            P1 = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[37 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.v_precision),
                            P3 = "",
                            P2 = PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[89 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.g_a_precision),
                            P4 = ""
                        };
                        // Only voltage has a DC value here, so the current column stays empty.
                        TabelData[2] = new WaveData
                        {
                            Label = "DC",
                            P1 = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[type], currentParmData[41 + PrecisionCalculator.lineIndex[type]], 1, 1, PrecisionCalculator.v_precision),
                            P3 = "",
                            P2 = "",
                            P4 = ""
                        };
                        // Index 3 is N. For N only the RMS and DC rows are filled, and rows 3 to 5
                        // are cleared like rows 6 and 7.
                        if (PrecisionCalculator.lineIndex[type] != 3)
                        {
                            TabelData[3] = new WaveData
                            {
                                Label = "THD",
                                P1 = PrecisionCalculator.TestDataToString(2, currentParmData[45 + PrecisionCalculator.lineIndex[type]]) + "%",
                                P3 = "",
                                P2 = PrecisionCalculator.TestDataToString(2, currentParmData[93 + PrecisionCalculator.lineIndex[type]]) + "%",
                                P4 = ""
                            };
                            TabelData[4] = new WaveData
                            {
                                Label = "DF",
                                P1 = PrecisionCalculator.TestDataToString(2, currentParmData[49 + PrecisionCalculator.lineIndex[type]]) + "%",
                                P3 = "",
                                P2 = PrecisionCalculator.TestDataToString(2, currentParmData[97 + PrecisionCalculator.lineIndex[type]]) + "%",
                                P4 = ""
                            };
                            TabelData[5] = new WaveData
                            {
                                Label = "CF",
                                P1 = PrecisionCalculator.TestDataToString(3, currentParmData[53 + PrecisionCalculator.lineIndex[type]]),
                                P3 = "",
                                P2 = PrecisionCalculator.TestDataToString(3, currentParmData[101 + PrecisionCalculator.lineIndex[type]]),
                                P4 = ""
                            };
                            // PST has only a voltage value and KF only a current value, so each of
                            // rows 6 and 7 fills a single column.
                            TabelData[6] = new WaveData
                            {
                                Label = "PST",
                                P1 = PrecisionCalculator.TestDataToString(3, currentParmData[57 + PrecisionCalculator.lineIndex[type]]),
                                P3 = "",
                                P2 = "",
                                P4 = ""
                            };
                            TabelData[7] = new WaveData
                            {
                                Label = "KF",
                                P1 = "",
                                P3 = "",
                                P2 = PrecisionCalculator.TestDataToString(3, currentParmData[105 + PrecisionCalculator.lineIndex[type]]),
                                P4 = ""
                            };
                        }
                        else { TabelData[3] = new WaveData(); TabelData[4] = new WaveData(); TabelData[5] = new WaveData(); }
                    }
                    break;
            }
        }
        /// <summary>
        /// Draws one vector per channel from the centre of the polar chart, with lengths from
        /// getMagnitudes and angles from getAngle.
        /// </summary>
        private void DrawPolarChart(string type)
        {
            // Cleared first, so a return below leaves the polar chart empty rather than still
            // showing the previous type.
            PlotModel1.Series.Clear();
            PlotModel1.Annotations.Clear();
            // For types without a case here (such as "4V", "4A" and "N"), the V1/A1 default stays.
            // getMagnitudes and getAngle then return null or an empty array.
            var currentParams = new string[2] { "V1", "A1" };

            // The loop pairs these names with the values from getMagnitudes and getAngle by index,
            // so their orders must match. For example, 3A draws A1, A2, A3 and then V1, V2, V3.
            switch (type)
            {
                case "3U":
                    currentParams = new string[3] { "U1", "U2", "U3" };
                    break;
                case "2V":
                    currentParams = new string[4] { "V1", "V3", "A1", "A3" };
                    break;
                case "3V":
                    currentParams = new string[6] { "V1", "V2", "V3", "A1", "A2", "A3" };
                    break;
                case "2A":
                    currentParams = new string[4] { "A1", "A3", "V1", "V3" };
                    break;
                case "3A":
                    currentParams = new string[6] { "A1", "A2", "A3", "V1", "V2", "V3" };
                    break;
                case "L1":
                    currentParams = new string[2] { "V1", "A1" };
                    break;
                case "L2":
                    currentParams = new string[2] { "V2", "A2" };
                    break;
                case "L3":
                    currentParams = new string[2] { "V3", "A3" };
                    break;
                default:
                    break;
            }
            // getMagnitudes runs before getAngle, and both also write the PolarData readouts for
            // the type.
            var magnitudes = getMagnitudes(type);
            var angleArray = getAngle(type);
            // getMagnitudes returns null for types it does not handle, and the method stops before
            // drawing.
            if (magnitudes == null || angleArray == null)
            {
                return;
            }
            // The smallest magnitude decides whether anything is drawn.
            var minV = magnitudes.Min();
            // With four or six values only the first three are checked. For 3V those are the three
            // voltages, so [100, 95, 98, 90, 0, 85] passes and A2 is drawn with length 0. For 2V
            // the first three are V1, V3 and A1.
            if (magnitudes.Length > 3)
            {
                minV = magnitudes[0] < magnitudes[1] ? magnitudes[0] : magnitudes[1];
                minV = minV < magnitudes[2] ? minV : magnitudes[2];
            }
            // If any checked value is 0 the chart stays empty. That includes an all-zero input,
            // for which CalculateRelativeToMax returns zeros.
            if (minV <= 0)
            {
                return;
            }
            for (int j = 0; j < currentParams.Length; j++)
            {
                Color channelColor = Colors.AliceBlue;
                if (type == "3U")
                {
                    // U names are looked up under their V name, so U1 uses the V1 colour.
                    channelColor = mainViewModel.LineColors[currentParams[j].Replace('U', 'V')];
                }
                else
                {
                    channelColor = mainViewModel.LineColors[currentParams[j]];
                }
                var brush = new System.Windows.Media.SolidColorBrush(channelColor);
                OxyColor nowColor = OxyColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);

                // Polar series put the length in X, on the axis keyed value, and the angle in
                // degrees in Y, on the axis keyed angle.
                var lineSeries = new LineSeries
                {
                    MarkerType = MarkerType.None,
                    MarkerSize = 0,
                    MarkerStroke = nowColor, // 标记点描边色
                    MarkerFill = OxyColor.FromAColor(100, nowColor),   // 标记点填充色
                    Color = nowColor,
                    XAxisKey = "value",
                    YAxisKey = "angle"
                };

                // 添加数据点
                lineSeries.Points.Add(new DataPoint(0d, 0d));   // (0, 0)
                // Each vector is a two-point line from the centre to its tip.
                lineSeries.Points.Add(new DataPoint(magnitudes[j], angleArray[j]));
                PlotModel1.Series.Add(lineSeries);

                // The channel name is written at the vector tip in the same colour.
                var textAnnotation = new TextAnnotation
                {
                    Text = currentParams[j],
                    TextPosition = new DataPoint(magnitudes[j], angleArray[j]),
                    TextColor = nowColor,
                    Background = OxyColors.Transparent,
                    Stroke = OxyColors.Transparent,//边框颜色
                    StrokeThickness = 0,
                    FontSize = 12
                };
                PlotModel1.Annotations.Add(textAnnotation);
            }
            PlotModel1.InvalidatePlot(true);

        }
        /// <summary>
        /// Returns one angle per drawn channel, in degrees and in the same order as
        /// DrawPolarChart's names. A type with no branch returns an empty array.
        /// </summary>
        private float[] getAngle(string type)
        {
            List<float> angle = new List<float>();
            // U1 is the reference at 0. With φU1U2 = 120 at index 33 and φU3U1 = 120 at index 35,
            // U2 lands at -120 and U3 at 120.
            if (type == "3U")
            {
                angle.Add(0);
                angle.Add(-currentParmData[33]);
                angle.Add((currentParmData[35]));
                PolarData[4].Label = "ɸ12";
                PolarData[4].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[33]) + "°"; ;
                PolarData[5].Label = "ɸ23";
                PolarData[5].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[34]) + "°"; ;
                PolarData[6].Label = "ɸ31";
                PolarData[6].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[35]) + "°"; ;
            }
            else if (type == "3A" || type == "2A")
            {
                // For the A types A1 is the reference at 0. Rows 4 and 5 are replaced, so 2A shows
                // only φ31.
                PolarData[4] = new WaveData();
                PolarData[5] = new WaveData();
                angle.Add(0);
                if (type == "2A")
                {
                    // The 2A order is A1, A3, V1, V3. A3 sits at φA3A1 (135), V1 at φV1A1 (138),
                    // and V3 at the V1 angle plus φV3V1 (87).
                    angle.Add(currentParmData[135]);
                    angle.Add(currentParmData[138]);
                    angle.Add(currentParmData[138] + currentParmData[87]);
                    PolarData[6].Label = "ɸ31";
                    PolarData[6].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[135]) + "°"; ;
                }
                else
                {
                    // In 3A, A2 sits at -φA1A2, A3 at φA3A1, V1 at φV1A1, V2 at V1 minus φV1V2 and
                    // V3 at V1 plus φV3V1. Take 133, 135, 85 and 87 all at 120 and 138 at 30. Then
                    // A2 is at -120, A3 at 120, V1 at 30, V2 at -90 and V3 at 150.
                    angle.Add(-currentParmData[133]);
                    angle.Add((currentParmData[135]));
                    angle.Add((currentParmData[138]));
                    angle.Add(currentParmData[138] - currentParmData[85]);
                    angle.Add((currentParmData[138] + currentParmData[87]));
                    PolarData[4].Label = "ɸ12";
                    PolarData[4].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[133]) + "°"; ;
                    PolarData[5].Label = "ɸ23";
                    PolarData[5].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[134]) + "°"; ;
                    PolarData[6].Label = "ɸ31";
                    PolarData[6].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[135]) + "°"; ;
                }
            }
            else if (type == "3V" || type == "2V")
            {
                // For the V types V1 is the reference at 0. Rows 4 and 5 are cleared, so 2V shows
                // only φ31.
                PolarData[4] = new WaveData();
                PolarData[5] = new WaveData();
                angle.Add(0);
                if (type == "2V")
                {
                    // For "2V" A1 is placed at the negated V1–A1 angle at index 138, and A3 is A1
                    // turned by φA3A1 at index 135, as in "3V".
                    angle.Add(currentParmData[87]);
                    angle.Add(-currentParmData[138]);
                    angle.Add((-currentParmData[138] + currentParmData[135]));
                    PolarData[6].Label = "ɸ31";
                    PolarData[6].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[87]) + "°"; ;
                }
                else
                {
                    // In 3V, V2 sits at -φV1V2, V3 at φV3V1, A1 at -φV1A1, A2 at A1 minus φA1A2
                    // and A3 at A1 plus φA3A1. Take 85, 87, 133 and 135 at 120 and 138 at 30. Then
                    // V2 is at -120, V3 at 120, A1 at -30, A2 at -150 and A3 at 90.
                    angle.Add(-currentParmData[85]);
                    angle.Add((currentParmData[87]));
                    angle.Add(-currentParmData[138]);
                    angle.Add(-currentParmData[138] - currentParmData[133]);
                    angle.Add(-currentParmData[138] + currentParmData[135]);
                    PolarData[4].Label = "ɸ12";
                    PolarData[4].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[85]) + "°"; ;
                    PolarData[5].Label = "ɸ23";
                    PolarData[5].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[86]) + "°"; ;
                    PolarData[6].Label = "ɸ31";
                    PolarData[6].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[87]) + "°"; ;
                }
            }
            else if (type.IndexOf("L") >= 0)
            {
                // For a single phase, rows 5 and 6 are cleared and row 4 shows the V–A angle. The
                // voltage sits at 0 and the current at the phase's angle from 138, 139 or 140. The
                // last branch serves any type containing L other than L1 and L2.
                PolarData[5] = new WaveData();
                PolarData[6] = new WaveData();
                if (type == "L1")
                {
                    angle.Add(0);
                    angle.Add(currentParmData[138]);
                    PolarData[4].Label = "ɸVA";
                    PolarData[4].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[138]) + "°"; ;
                }
                else if (type == "L2")
                {
                    angle.Add(0);
                    angle.Add(currentParmData[139]);
                    PolarData[4].Label = "ɸVA";
                    PolarData[4].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[139]) + "°"; ;
                }
                else
                {
                    angle.Add(0);
                    angle.Add(currentParmData[140]);
                    PolarData[4].Label = "ɸVA";
                    PolarData[4].P1 = PrecisionCalculator.TestDataToString(4, currentParmData[140]) + "°"; ;
                }
            }
            return angle.ToArray();
        }
        /// <summary>
        /// Returns the normalised vector lengths for the type and fills the magnitude and unbalance
        /// readouts.
        /// </summary>
        private float[] getMagnitudes(string type)
        {
            // Stays null for types without a branch, which makes DrawPolarChart return without
            // drawing.
            float[] magnitudes = null;
            if (type == "3U")
            {
                // The U RMS values 0 to 2 are scaled so the largest becomes 100. {230, 225, 0}
                // becomes {100, 97.8, 0}, and the 0 both hides Uunb below and stops the drawing.
                magnitudes = CalculateRelativeToMax(new float[3] { currentParmData[0], currentParmData[1], currentParmData[2] });
                PolarData[0].Label = "|U1|";
                PolarData[0].P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[0], 1, 1, PrecisionCalculator.v_precision);
                PolarData[1].Label = "|U2|";
                PolarData[1].P1 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[1], 1, 1, PrecisionCalculator.v_precision);
                PolarData[2].Label = "|U3|";
                PolarData[2].P1 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[2], 1, 1, PrecisionCalculator.v_precision);
                PolarData[8].Label = "Uunb";
                // Uunb is shown only when vunb_notdis_flag is 0 and all three scaled values are
                // above 0. Otherwise the row shows ----%.
                if (PrecisionCalculator.vunb_notdis_flag == 0 && magnitudes.Min() > 0)
                {
                    PolarData[8].P1 = PrecisionCalculator.TestDataToString(2, currentParmData[36]) + "%";
                }
                else
                {
                    PolarData[8].P1 = "----%";
                }
            }
            else if (type == "3A" || type == "2A")
            {
                // The A types show A1 in row 0. Rows 1, 2 and 8 are replaced before the branch
                // fills the ones it needs.
                PolarData[0].Label = "|A1|";
                PolarData[0].P1 = PrecisionCalculator.CurrentDataToStr(0, currentParmData[89], 1, 1, PrecisionCalculator.g_a_precision);
                PolarData[1] = new WaveData();
                PolarData[2] = new WaveData();
                PolarData[8] = new WaveData();
                if (type == "2A")
                {
                    // Currents are scaled to 90 and voltages to 100, in the order A1, A3, V1, V3
                    // that getAngle and DrawPolarChart use.
                    magnitudes = CalculateRelativeToMax(new float[2] { currentParmData[89], currentParmData[91] }, 90)
                    .Concat(CalculateRelativeToMax(new float[2] { currentParmData[37], currentParmData[39] })).ToArray();
                    PolarData[2].Label = "|A3|";
                    PolarData[2].P1 = PrecisionCalculator.CurrentDataToStr(2, currentParmData[91], 1, 1, PrecisionCalculator.g_a_precision);
                }
                else
                {
                    PolarData[8] = new WaveData();
                    // The same for three phases: A1 to A3 at 90, then V1 to V3 at 100. Each group
                    // is scaled on its own, so currents of 5 and 10 become 45 and 90 whatever the
                    // voltages are.
                    magnitudes = CalculateRelativeToMax(new float[3] { currentParmData[89], currentParmData[90], currentParmData[91] }, 90)
                      .Concat(CalculateRelativeToMax(new float[3] { currentParmData[37], currentParmData[38], currentParmData[39] })).ToArray();
                    PolarData[1].Label = "|A2|";
                    PolarData[1].P1 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[90], 1, 1, PrecisionCalculator.g_a_precision);
                    PolarData[2].Label = "|A3|";
                    PolarData[2].P1 = PrecisionCalculator.CurrentDataToStr(2, currentParmData[91], 1, 1, PrecisionCalculator.g_a_precision);
                    PolarData[8].Label = "Aunb";

                    // Aunb stays hidden when aunb_notdis_flag is not 0, or when any phase current
                    // is under the limit set by the first g_clamp_sel entry. The limits are 10,
                    // 100 and 1000 for values 0 to 2, and 10000 for any other value. With the
                    // value 1 and A2 = 80, the row shows ----%.
                    byte hideAunb = 0;
                    if (PrecisionCalculator.aunb_notdis_flag == 0)
                    {
                        if (PrecisionCalculator.g_clamp_sel[0] == 0)
                        {
                            if (currentParmData[89] < 10 || currentParmData[90] < 10 || currentParmData[91] < 10)
                            {
                                hideAunb = 1;
                            }
                        }
                        else if (PrecisionCalculator.g_clamp_sel[0] == 1)
                        {
                            if (currentParmData[89] < 100 || currentParmData[90] < 100 || currentParmData[91] < 100)
                            {
                                hideAunb = 1;
                            }
                        }
                        else if (PrecisionCalculator.g_clamp_sel[0] == 2)
                        {
                            if (currentParmData[89] < 1000 || currentParmData[90] < 1000 || currentParmData[91] < 1000)
                            {
                                hideAunb = 1;
                            }
                        }
                        else
                        {
                            if (currentParmData[89] < 10000 || currentParmData[90] < 10000 || currentParmData[91] < 10000)
                            {
                                hideAunb = 1;
                            }
                        }
                    }
                    else
                    {
                        hideAunb = 1;
                    }
                    if (hideAunb == 0)
                    {
                        PolarData[8].P1 = PrecisionCalculator.TestDataToString(2, currentParmData[136]) + "%";
                    }
                    else
                    {
                        PolarData[8].P1 = "----%";
                    }
                }
            }
            else if (type == "3V" || type == "2V")
            {
                // The V types show V1 in row 0 and rebuild rows 1, 2 and 8.
                PolarData[0].Label = "|V1|";
                PolarData[0].P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[37], 1, 1, PrecisionCalculator.v_precision);
                PolarData[1] = new WaveData();
                PolarData[2] = new WaveData();
                PolarData[8] = new WaveData();
                if (type == "2V")
                {
                    // Voltages are scaled to 100 first, then currents to 90, matching the V1, V3,
                    // A1, A3 order.
                    magnitudes = CalculateRelativeToMax(new float[2] { currentParmData[37], currentParmData[39] })
                    .Concat(CalculateRelativeToMax(new float[2] { currentParmData[89], currentParmData[91] }, 90)).ToArray();
                    PolarData[2].Label = "|V3|";
                    PolarData[2].P1 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[39], 1, 1, PrecisionCalculator.v_precision);
                }
                else
                {

                    magnitudes = CalculateRelativeToMax(new float[3] { currentParmData[37], currentParmData[38], currentParmData[39] })
                      .Concat(CalculateRelativeToMax(new float[3] { currentParmData[89], currentParmData[90], currentParmData[91] }, 90)).ToArray();
                    PolarData[1].Label = "|V2|";
                    PolarData[1].P1 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[38], 1, 1, PrecisionCalculator.v_precision);
                    PolarData[2].Label = "|V3|";
                    PolarData[2].P1 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[39], 1, 1, PrecisionCalculator.v_precision);
                    PolarData[8].Label = "Vunb";
                    // Here magnitudes holds the three voltages and the three currents, so a zero
                    // current also hides Vunb.
                    if (PrecisionCalculator.vunb_notdis_flag == 0 && magnitudes.Min() > 0)
                    {
                        PolarData[8].P1 = PrecisionCalculator.TestDataToString(2, currentParmData[88]) + "%";
                    }
                    else
                    {
                        PolarData[8].P1 = "----%";
                    }
                }
            }
            else if (type.IndexOf("L") >= 0)
            {

                PolarData[2] = new WaveData();
                PolarData[8] = new WaveData();
                // Single-phase vectors have fixed lengths, 100 for voltage and 90 for current, so
                // only their direction comes from the data. If either RMS value is 0, both lengths
                // stay 0 and nothing is drawn.
                magnitudes = new float[2] { 0, 0 };
                if (type == "L1")
                {
                    PolarData[0].Label = "|V1|";
                    PolarData[0].P1 = PrecisionCalculator.VoltageDataToStr(0, currentParmData[37], 1, 1, PrecisionCalculator.v_precision);
                    PolarData[1].Label = "|A1|";
                    PolarData[1].P1 = PrecisionCalculator.CurrentDataToStr(0, currentParmData[89], 1, 1, PrecisionCalculator.g_a_precision);
                    if (currentParmData[37] > 0 && currentParmData[89] > 0)
                    {
                        magnitudes = new float[2] { 100, 90 };
                    }
                }
                else if (type == "L2")
                {
                    PolarData[0].Label = "|V2|";
                    PolarData[0].P1 = PrecisionCalculator.VoltageDataToStr(1, currentParmData[38], 1, 1, PrecisionCalculator.v_precision);
                    PolarData[1].Label = "|A2|";
                    PolarData[1].P1 = PrecisionCalculator.CurrentDataToStr(1, currentParmData[90], 1, 1, PrecisionCalculator.g_a_precision);
                    if (currentParmData[38] > 0 && currentParmData[90] > 0)
                    {
                        magnitudes = new float[2] { 100, 90 };
                    }
                }
                else
                {
                    PolarData[0].Label = "|V3|";
                    PolarData[0].P1 = PrecisionCalculator.VoltageDataToStr(2, currentParmData[39], 1, 1, PrecisionCalculator.v_precision);
                    PolarData[1].Label = "|A3|";
                    PolarData[1].P1 = PrecisionCalculator.CurrentDataToStr(2, currentParmData[91], 1, 1, PrecisionCalculator.g_a_precision);
                    if (currentParmData[39] > 0 && currentParmData[91] > 0)
                    {
                        magnitudes = new float[2] { 100, 90 };
                    }
                }
            }
            return magnitudes;
        }
        /// <summary>
        /// 绘制折线模式图表
        /// </summary>
        /// <param name="type">连接类型</param>
        private void DrawLineChart(string type)
        {
            // 更新 PlotModel 或绘图控件
            PlotModel.Series.Clear();
            // Invoke runs the clear synchronously on the UI thread, before the new chips are added
            // below.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { Items.Clear(); }));
            // Keeps the cursor and zero line from the constructor and drops the dashed
            // current-peak lines left by the last single-phase draw.
            while (PlotModel.Annotations.Count > 2)
            {
                PlotModel.Annotations.RemoveAt(PlotModel.Annotations.Count - 1);
            }
            // Default pair for types that are not listed. The names serve both as series titles
            // and as waveData keys, so each must exist in the current dictionary or the lookup
            // below throws.
            var currentParams = new string[2] { "V1", "A1" };
            var chartLabel = new string[2] { "V", "A" };

            switch (type)
            {
                case "3U":
                    currentParams = new string[3] { "U1", "U2", "U3" };
                    chartLabel = new string[3] { "1", "2", "3" };
                    break;
                case "2V":
                    currentParams = new string[2] { "V1", "V3" };
                    chartLabel = new string[2] { "1", "3" };
                    break;
                case "3V":
                    currentParams = new string[3] { "V1", "V2", "V3" };
                    chartLabel = new string[3] { "1", "2", "3" };
                    break;
                case "4V":
                    currentParams = new string[4] { "V1", "V2", "V3", "VN" };
                    chartLabel = new string[4] { "1", "2", "3", "N" };
                    break;
                case "2A":
                    currentParams = new string[2] { "A1", "A3" };
                    chartLabel = new string[2] { "1", "3" };
                    break;
                case "3A":
                    currentParams = new string[3] { "A1", "A2", "A3" };
                    chartLabel = new string[3] { "1", "2", "3" };
                    break;
                case "4A":
                    currentParams = new string[4] { "A1", "A2", "A3", "AN" };
                    chartLabel = new string[4] { "1", "2", "3", "N" };
                    break;
                case "L1":
                    currentParams = new string[2] { "V1", "A1" };
                    chartLabel = new string[2] { "V", "A" };
                    break;
                case "L2":
                    currentParams = new string[2] { "V2", "A2" };
                    chartLabel = new string[2] { "V", "A" };
                    break;
                case "L3":
                    currentParams = new string[2] { "V3", "A3" };
                    chartLabel = new string[2] { "V", "A" };
                    break;
                case "N":
                    currentParams = new string[2] { "VN", "AN" };
                    chartLabel = new string[2] { "V", "A" };
                    break;
                default:
                    break;
            }
            for (int j = 0; j < currentParams.Length; j++)
            {
                #region 折线图
                Color channelColor = Colors.AliceBlue;
                if (type == "3U")
                {
                    channelColor = mainViewModel.LineColors[currentParams[j].Replace('U', 'V')];
                }
                else
                {
                    channelColor = mainViewModel.LineColors[currentParams[j]];
                }
                var brush = new System.Windows.Media.SolidColorBrush(channelColor);
                OxyColor lineColor = OxyColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
                // The chip shows the channel label and the radio-dependent value from
                // GetCircleValue.
                ItemModel legendItem = new ItemModel { CircleText = chartLabel[j], Color = brush };
                legendItem.MainText = GetCircleValue(currentParams[j]);
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { Items.Add(legendItem); }));
                // Throws if the dictionary lacks the channel. For live data, OnWaveDataReceived
                // switches drawnType only together with a dictionary from the matching group.
                float[] currentData = waveData[currentParams[j]];
                // 创建折线系列
                var lineSeries = new LineSeries
                {
                    Title = currentParams[j],
                    Color = lineColor,
                    StrokeThickness = LineThickness,
                    MarkerSize = 0,
                    MarkerType = MarkerType.None,
                    MarkerStroke = lineColor, // 标记点描边色
                    MarkerFill = OxyColor.FromAColor(100, lineColor),   // 标记点填充色
                    YAxisKey = "left"
                };
                // In single-phase charts the current trace goes on the right axis, so voltage and
                // current each get their own scale.
                if (type.IndexOf("L") != -1 || type == "N")//单项图表时
                {
                    if (currentParams[j].IndexOf("A") != -1)//修改电流坐标轴
                    {
                        lineSeries.YAxisKey = "right";
                    }
                }
                // 添加数据点
                for (int i = 0; i < currentData.Length; i++)
                {
                    // Sample i is placed at i × moveStep ms, which lets getCurrentXYValue turn the
                    // cursor X back into an index.
                    lineSeries.Points.Add(new DataPoint(i * moveStep, currentData[i]));
                }
                PlotModel.Series.Add(lineSeries);
                #endregion
            }
            #region 设置坐标轴
            List<float> positivePeaks = new List<float>();
            List<float> negativePeaks = new List<float>();
            // num_pro is the number of phases the peak search covers, and pro_squ is the single
            // phase used when num_pro is 1. The defaults cover four phases starting at phase 0.
            byte num_pro = 4;
            byte pro_squ = 0;
            // The number of clamp settings compared for current scales: 4 for elecon 0 or an
            // unknown value, 3 for 1, and 2 for 2 or 3.
            byte clampPhaseCount = (byte)(
            PrecisionCalculator.macset_para.elecon == 0 ? 4 :
            PrecisionCalculator.macset_para.elecon == 1 ? 3 :
            PrecisionCalculator.macset_para.elecon == 2 ? 2 :
            PrecisionCalculator.macset_para.elecon == 3 ? 2 :
            4);
            // Only types containing A (2A, 3A, 4A) get the current scale on the left axis. The U,
            // V, L and N types use the voltage scale.
            int scaleType = type.IndexOf("A") >= 0 ? 2 : 1;
            // 3U searches three phases using its own peak entries, positive at 15 to 17 and
            // negative at 18 to 20.
            if (type.IndexOf("U") >= 0)
            {
                num_pro = 3;
                positivePeaks.Add(currentParmData[15]);
                positivePeaks.Add(currentParmData[16]);
                positivePeaks.Add(currentParmData[17]);
                negativePeaks.Add(currentParmData[18]);
                negativePeaks.Add(currentParmData[19]);
                negativePeaks.Add(currentParmData[20]);
            }
            else if (type.IndexOf("A") >= 0)
            {
                // The A types take the four positive current peaks at 109 to 112 and the negative
                // ones at 113 to 116.
                positivePeaks.Add(currentParmData[109]);
                positivePeaks.Add(currentParmData[110]);
                positivePeaks.Add(currentParmData[111]);
                positivePeaks.Add(currentParmData[112]);
                negativePeaks.Add(currentParmData[113]);
                negativePeaks.Add(currentParmData[114]);
                negativePeaks.Add(currentParmData[115]);
                negativePeaks.Add(currentParmData[116]);
            }
            else
            {
                // The V types and the single phases take the voltage peaks at 61 to 64 and 65 to
                // 68.
                positivePeaks.Add(currentParmData[61]);
                positivePeaks.Add(currentParmData[62]);
                positivePeaks.Add(currentParmData[63]);
                positivePeaks.Add(currentParmData[64]);
                negativePeaks.Add(currentParmData[65]);
                negativePeaks.Add(currentParmData[66]);
                negativePeaks.Add(currentParmData[67]);
                negativePeaks.Add(currentParmData[68]);
            }
            if (type.IndexOf("L") >= 0 || type == "N")//单项图表时
            {
                // A single phase narrows the search to its own entry: 0 for L1, 1 for L2, 2 for L3
                // and 3 for N.
                num_pro = 1;
                pro_squ = (byte)(type == "L1" ? 0 : type == "L2" ? 1 : type == "L3" ? 2 : type == "N" ? 3 : 0);
            }
            float vPeak = 0;
            if (scaleType == 1)
            {
                // Voltage scale: the value from GetWaveVPeakY, but never less than 8 in either
                // direction.
                vPeak = GetWaveVPeakY(positivePeaks.ToArray(), negativePeaks.ToArray(), num_pro, pro_squ, PrecisionCalculator.v_precision, scaleType);

                if (vPeak < 8)
                {
                    yAxis.Maximum = 8;
                    yAxis.Minimum = -8;
                }
                else
                {
                    yAxis.Maximum = vPeak;
                    yAxis.Minimum = -vPeak;
                }
            }
            else if (scaleType == 2)
            {
                // Current scale: the value from GetWaveVPeakY, raised to the minimum that the
                // largest clamp setting requires.
                vPeak = GetWaveVPeakY(positivePeaks.ToArray(), negativePeaks.ToArray(), num_pro, pro_squ, PrecisionCalculator.g_a_precision, scaleType);
                byte clampSelect = 0;
                // The largest g_clamp_sel value among the first clampPhaseCount phases chooses the
                // minimum scale below.
                for (byte i = 0; i <= clampPhaseCount - 1; i++)
                {
                    if (PrecisionCalculator.g_clamp_sel[i] > clampSelect)
                    {
                        clampSelect = PrecisionCalculator.g_clamp_sel[i];
                    }
                }
                // Minimum current scale per clamp setting: 200, 2000 or 8000 for values 0 to 2,
                // and 60000 for any other value. A computed peak of 150 with the setting 1 becomes
                // 2000.
                switch (clampSelect)
                {
                    case 0:
                        if (vPeak < 200)
                        {
                            vPeak = 200;
                        }
                        break;
                    case 1:
                        if (vPeak < 2000)
                        {
                            vPeak = 2000;
                        }
                        break;
                    case 2:
                        if (vPeak < 8000)
                        {
                            vPeak = 8000;
                        }
                        break;
                    default:
                        if (vPeak < 60000)
                        {
                            vPeak = 60000;
                        }
                        break;
                }
                yAxis.Maximum = vPeak;
                yAxis.Minimum = -vPeak;
            }
            // One hundred major steps over the range, which the label formatter counts. A range of
            // ±400 gives a step of 8.
            yAxis.MajorStep = Math.Abs(yAxis.Maximum - yAxis.Minimum) / 100;

            // NaN means there is no second scale. It gets a value only in single-phase charts.
            float aPeak = float.NaN;
            if (type.IndexOf("L") != -1 || type == "N")//单项图表时
            {
                if (type.IndexOf("A") == -1)//修改电流坐标轴
                {
                    List<float> aPositivePeaks = new List<float>();
                    List<float> aNegativePeaks = new List<float>();
                    aPositivePeaks.Add(currentParmData[109]);
                    aPositivePeaks.Add(currentParmData[110]);
                    aPositivePeaks.Add(currentParmData[111]);
                    aPositivePeaks.Add(currentParmData[112]);
                    aNegativePeaks.Add(currentParmData[113]);
                    aNegativePeaks.Add(currentParmData[114]);
                    aNegativePeaks.Add(currentParmData[115]);
                    aNegativePeaks.Add(currentParmData[116]);
                    // The current peak is found for the same phase, with its own minimum taken
                    // from that phase's clamp setting.
                    aPeak = GetWaveVPeakY(aPositivePeaks.ToArray(), aNegativePeaks.ToArray(), num_pro, pro_squ, PrecisionCalculator.g_a_precision, 2);
                    switch (PrecisionCalculator.g_clamp_sel[pro_squ])
                    {
                        case 0:
                            if (aPeak < 200)
                            {
                                aPeak = 200;
                            }
                            break;
                        case 1:
                            if (aPeak < 2000)
                            {
                                aPeak = 2000;
                            }
                            break;
                        case 2:
                            if (aPeak < 8000)
                            {
                                aPeak = 8000;
                            }
                            break;
                        default:
                            if (aPeak < 60000)
                            {
                                aPeak = 60000;
                            }
                            break;
                    }
                    // The right axis gets 15% headroom above the current peak, and dashed lines
                    // mark ±aPeak. With aPeak = 200 the axis spans ±230 in steps of 4.6, and the
                    // lines sit about 6.5 and 93.5 steps above the bottom.
                    yAxis2.Maximum = aPeak * 1.15;
                    yAxis2.Minimum = -aPeak * 1.15;
                    yAxis2.MajorStep = Math.Abs(yAxis2.Maximum - yAxis2.Minimum) / 100;
                    AddLineAnnotation(aPeak, OxyColors.LightGray, LineStyle.Dash, "right");
                    AddLineAnnotation(-aPeak, OxyColors.LightGray, LineStyle.Dash, "right");
                }
            }
            // Peak texts for the labels, formatted as voltage or current depending on the scale
            // type. max2 stays empty when there is no current scale.
            string max = PrecisionCalculator.VoltageDataToStr(pro_squ, vPeak, 0, num_pro, PrecisionCalculator.v_precision);
            if (scaleType == 2)
            {
                max = PrecisionCalculator.CurrentDataToStr(pro_squ, vPeak, 0, num_pro, PrecisionCalculator.g_a_precision);
            }
            string max2 = "";
            if (!float.IsNaN(aPeak))
            {
                max2 = PrecisionCalculator.CurrentDataToStr(pro_squ, aPeak, 0, num_pro, PrecisionCalculator.g_a_precision);
            }

            // Labels are chosen by step count from the bottom. With ±400 and a step of 8, -400 is
            // step 0 and gets -max, and 0 is step 50 and gets 0. 392 is step 99 and gets max,
            // while 400, step 100, gets nothing. Single-phase charts also label steps 6 and 92,
            // next to the dashed current lines, with -max2 and max2.
            yAxis.LabelFormatter = value =>
            {
                int index = (int)Math.Round((value - yAxis.Minimum) / yAxis.MajorStep);
                if (index == 0)
                {
                    return "-" + max;
                }
                else if (index == 99)
                {
                    return max;
                }
                else if (index == 50)
                {
                    return "0";
                }
                if (type.IndexOf("L") != -1 || type == "N")//单项图表时
                {
                    if (index == 92)
                    {
                        return max2;
                    }
                    else if (index == 6)
                    {
                        return "-" + max2;
                    }
                }
                return string.Empty;
            };
            // Captured anew for each draw. The first value the formatter receives becomes the base
            // that its step count starts from.
            double minLable2 = double.NaN;
            yAxis2.LabelFormatter = value =>
            {
                if (double.IsNaN(minLable2))
                {
                    minLable2 = value;
                }
                int index = (int)Math.Round((value - minLable2) / yAxis2.MajorStep);
                // Steps 0 and 99 carry the unit letter, A for the A types and V otherwise.
                // Single-phase charts also put A at steps 6 and 92, beside the dashed current
                // lines.
                if (index == 0 || index == 99)
                {
                    if (type.IndexOf("A") >= 0)
                    {
                        return "A";
                    }
                    else
                    {
                        return "V";
                    }
                }
                else if (index == 6 || index == 92)
                {
                    if (type.IndexOf("L") >= 0 || type == "N")//单项图表时
                    {
                        return "A";
                    }
                }
                return string.Empty;
            };
            #endregion
            // Refreshes the cursor readout for the new samples at the unchanged cursor position.
            getCurrentXYValue(xCurrent.X);
            PlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Legend value for one channel under the selected radio value: 0 gives RMS, 1 gives THD in
        /// percent and 2 gives CF. U channels read 0 to 14, V channels 37 to 56 and A channels 89
        /// to 104, each group in phase order with N last.
        /// </summary>
        private string GetCircleValue(string channel)
        {
            switch (channel)
            {
                case "U1":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.VoltageDataToStr(0, currentParmData[0], 1, 1, PrecisionCalculator.v_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[6]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[12]);
                    }
                    break;
                case "U2":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.VoltageDataToStr(1, currentParmData[1], 1, 1, PrecisionCalculator.v_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[7]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[13]);
                    }
                    break;
                case "U3":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.VoltageDataToStr(2, currentParmData[2], 1, 1, PrecisionCalculator.v_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[8]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[14]);
                    }
                    break;
                case "V1":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.VoltageDataToStr(0, currentParmData[37], 1, 1, PrecisionCalculator.v_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[45]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[53]);
                    }
                    break;
                case "V2":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.VoltageDataToStr(1, currentParmData[38], 1, 1, PrecisionCalculator.v_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[46]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[54]);
                    }
                    break;
                case "V3":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.VoltageDataToStr(2, currentParmData[39], 1, 1, PrecisionCalculator.v_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[47]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[55]);
                    }
                    break;
                case "VN":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.VoltageDataToStr(3, currentParmData[40], 1, 1, PrecisionCalculator.v_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[48]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[56]);
                    }
                    break;
                case "A1":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.CurrentDataToStr(0, currentParmData[89], 1, 1, PrecisionCalculator.g_a_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[93]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[101]);
                    }
                    break;
                case "A2":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.CurrentDataToStr(1, currentParmData[90], 1, 1, PrecisionCalculator.g_a_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[94]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[102]);
                    }
                    break;
                case "A3":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.CurrentDataToStr(2, currentParmData[91], 1, 1, PrecisionCalculator.g_a_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[95]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[103]);
                    }
                    break;
                case "AN":
                    if (CurrentRedioType == "0")
                    {
                        return PrecisionCalculator.CurrentDataToStr(3, currentParmData[92], 1, 1, PrecisionCalculator.g_a_precision);
                    }
                    else if (CurrentRedioType == "1")
                    {
                        return PrecisionCalculator.TestDataToString(2, currentParmData[96]) + "%";
                    }
                    else if (CurrentRedioType == "2")
                    {
                        return PrecisionCalculator.TestDataToString(3, currentParmData[104]);
                    }
                    break;
                default:
                    break;
            }
            // Other radio values and unknown channels give an empty text.
            return "";
        }
        /// <summary>
        /// Builds the cursor readout: the time plus one value per drawn series at the sample under
        /// the cursor.
        /// </summary>
        private void getCurrentXYValue(double cursorX)
        {
            // The first readout line is the cursor time in ms, shortened with ToStringTruncate(1).
            List<string> readout = new List<string> { $"t={cursorX.ToStringTruncate(1)}ms" };
            // The cursor X is turned back into a sample index by truncation: 10 ms gives 128 and
            // 19.9 gives 254.
            int currentIndex = (int)(cursorX / moveStep);

            for (int m = 0; m < PlotModel.Series.Count; m++)
            {
                string seriesName = PlotModel.Series[m].Title;
                // Each series title is its channel key in waveData, as DrawLineChart sets it.
                float[] samples = waveData[seriesName];
                if (seriesName.IndexOf("A") >= 0)
                {
                    readout.Add(seriesName + "=" +
                        PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[seriesName], samples[currentIndex], 1, 1, PrecisionCalculator.g_a_precision));
                }
                else
                {
                    readout.Add(seriesName + "=" +
                        PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[seriesName], samples[currentIndex], 1, 1, PrecisionCalculator.v_precision));
                }
            }
            // 使用 Dispatcher 更新 UI
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs later on the UI thread and replaces the readout with the list built above.
                CurrentChartData = new ObservableCollection<string>(readout);
            }));
            PlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Adds a horizontal line on the axis named by key, after the two constructor annotations,
        /// and the next DrawLineChart removes it. Clipping is off on both axes.
        /// </summary>
        private void AddLineAnnotation(double y, OxyColor color, LineStyle lineType, string key)//添加辅助线
        {
            var lineAnnotation = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = y,
                Color = color,
                StrokeThickness = 1,
                LineStyle = lineType,
                ClipByXAxis = false, // 允许延伸到坐标系外
                ClipByYAxis = false,
                YAxisKey = key
            };
            PlotModel.Annotations.Add(lineAnnotation);
        }
        /// <summary>
        /// 通讯 显示类型
        /// </summary>
        /// <param name="type">显示类型</param>
        public void GenerateData(string type)
        {
            // The type is recorded before sending, so a matching reply and the 0x30 handler both
            // use this name.
            currentType = type;
            // Each type sends one request whose byte at index 4 equals the code recorded for
            // OnWaveDataReceived. The codes are 1 for 3U, 2 for the V types, 3 for the A types,
            // and 4 to 7 for L1, L2, L3 and N. The code minus one is the group's index in
            // optionParams.
            switch (type)
            {
                case "L1":
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 04, 0x11, 00, 0x04, 00, 00 }, 0, 10);
                    currentCode = 4;
                    break;
                case "L2":
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 04, 0x11, 00, 0x05, 00, 00 }, 0, 10);
                    currentCode = 5;
                    break;
                case "L3":
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 04, 0x11, 00, 0x06, 00, 00 }, 0, 10);
                    currentCode = 6;
                    break;
                case "N":
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 04, 0x11, 00, 0x07, 00, 00 }, 0, 10);
                    currentCode = 7;
                    break;
                case "3U":
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 04, 0x11, 00, 0x01, 00, 00 }, 0, 10);
                    currentCode = 1;
                    break;
                // The three A types share one request and one reply; the type only decides which
                // channels of it are drawn.
                case "2A":
                case "3A":
                case "4A":
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 04, 0x11, 00, 0x03, 00, 00 }, 0, 10);
                    currentCode = 3;
                    break;
                case "2V":
                case "3V":
                case "4V":
                    mainViewModel.otherViewChangeSend(new byte[] { 0xA5, 04, 0x11, 00, 0x02, 00, 00 }, 0, 10);
                    currentCode = 2;
                    break;
                default:
                    break;
            }
            // With saved data there is no reply, so the new type is drawn at once.
            if (mainViewModel.NoHandshake)
            {
                initChart(currentType);
            }
        }
        private void UpdateSeriesAppearance()
        {

            // Applies the new thickness to every line series already drawn and keeps markers off.
            foreach (var series in PlotModel.Series.OfType<LineSeries>())
            {
                series.StrokeThickness = LineThickness;
                series.MarkerSize = 0;
                series.MarkerType = MarkerType.None;
            }
            PlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Returns the chart peak for a voltage scale (scaleType 1) or a current scale (scaleType
        /// 2) from per-phase positive and negative peaks. Any other scaleType returns 0.
        /// </summary>
        private float GetWaveVPeakY(float[] peak_p, float[] peak_n, byte num_pro, byte pro_squ, byte[] precision, int scaleType)
        {
            float peak = 0;
            float vPeak;
            // With several phases, the result is the largest absolute positive or negative peak
            // among them. With num_pro 2 the loop skips phase 1 and reads phases 0 and 2.
            if (num_pro != 1)
            {
                // Starts from the first positive peak so the comparisons below have a value to
                // beat.
                vPeak = Math.Abs(peak_p[0]);
                for (byte pro = 0; pro <= num_pro - 1; pro++)
                {
                    if (num_pro == 2 && pro == 1)
                    {
                        pro++;
                    }
                    var positivePeak = Math.Abs(peak_p[pro]);
                    if (positivePeak > vPeak)
                    {
                        vPeak = positivePeak;
                    }
                    var negativePeak = Math.Abs(peak_n[pro]);
                    if (negativePeak > vPeak)
                    {
                        vPeak = negativePeak;
                    }
                }
            }
            else
            {
                // With one phase, the result is the larger of its absolute positive and negative
                // peak, so 310 and -325 give 325.
                var positivePeak = Math.Abs(peak_p[pro_squ]);
                var negativePeak = Math.Abs(peak_n[pro_squ]);
                if (positivePeak > negativePeak)
                {
                    vPeak = positivePeak;
                }
                else
                {
                    vPeak = negativePeak;
                }
            }
            // 10% headroom is added before PrecisionCalculator turns the value into a chart peak,
            // so 325 becomes 357.5.
            var chartVPeak = vPeak * 1.1f;
            if (scaleType == 1)
            {
                peak = PrecisionCalculator.GetVWavePeakY(pro_squ, num_pro, chartVPeak, precision);
            }
            else if (scaleType == 2)
            {
                peak = PrecisionCalculator.GetAWavePeakY(pro_squ, num_pro, chartVPeak, precision);
            }
            return peak;
        }
        /// <summary>
        /// 数值归一化，最大值保持为100f
        /// </summary>
        public float[] CalculateRelativeToMax(float[] numbers, float fullScale = 100f)
        {
            // Null or empty input gives an empty array.
            if (numbers == null || numbers.Length == 0)
                return Array.Empty<float>();

            float max = numbers.Max();
            Console.WriteLine(max);
            // An all-zero input stays all zeros instead of dividing by zero.
            if (max == 0)
                return numbers.Select(_ => 0f).ToArray();
            float[] result = new float[numbers.Length];
            // Each value becomes value / max × fullScale. {220, 230, 115} with 100 gives about
            // {95.7, 100, 50}, and with 90 the largest becomes 90.
            for (int i = 0; i < numbers.Length; i++)
                result[i] = numbers[i] / max * fullScale; // 最大值对应 90 或 100
            return result;
        }

        public void Dispose()
        {
            // 避免异步操作导致事件内存泄漏
            if (_serialPortService != null)
            {
                // Dispose only detaches the reply handler and leaves the models and data in place.
                _serialPortService.DataReceived -= OnWaveDataReceived;
            }
        }

        public void Cleanup()
        {
            // 清理事件订阅
            if (_serialPortService != null)
            {
                // The handler is detached first, then the service reference is dropped.
                _serialPortService.DataReceived -= OnWaveDataReceived;
                _serialPortService = null;
            }
            // 清理引用
            mainViewModel = null;

            // 清理图表模型
            if (PlotModel != null)
            {
                // After this the page can't draw again. PlotModel, the collections and the data
                // arrays are null, and any later draw or reply handling would fail on them.
                PlotModel.Series.Clear();
                PlotModel.Axes.Clear();
                PlotModel.Annotations.Clear();
                PlotModel = null;
            }

            CustomPlotController = null;

            // 清理观察集合
            Items?.Clear();
            Items = null;

            CurrentChartData?.Clear();
            CurrentChartData = null;

            TabelData?.Clear();
            TabelData = null;

            PolarData?.Clear();
            PolarData = null;

            OptionType?.Clear();
            OptionType = null;

            // waveData is cleared before being dropped. After an import it is the same dictionary
            // object as the loaded file's, which is emptied too.
            currentParmData = null;
            setBytes = null;
            waveData?.Clear();
            waveData = null;
        }

    }
}
