/*
 * Shows one recorded transient capture as an OxyPlot waveform chart, with a movable time cursor,
 * stepwise x zoom, and export of the record to a CSV file or to a local .pqaf file. The
 * constructor builds three axes and picks the channel options allowed by the record's wiring type.
 * GenerateData then fills the series, legend circles, y ranges, custom tick labels and cursor line
 * for one option. The move and zoom commands shift the cursor and the visible x window, and each
 * cursor move goes through getCurrentXYValue, which refreshes the readout and scrolls the window
 * when the cursor reaches an edge. Samples sit 0.078125 ms apart throughout, and waveform arrays,
 * colours and the record are read from the TransientViewModel passed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Power_Quality_Analyser.Views;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Implements ICleanable through Cleanup, which drops the plot, the collections and the parent
    /// view model reference; Dispose does nothing.
    /// </summary>
    public class TranRecordViewModel:ViewModelBase, ICleanable
    {
        private PlotModel _plotModel;
        private bool _showDataPoints;
        
        /// <summary>
        /// xAxis is the time axis in ms. Its Minimum and Maximum (0 to 79.9) are the full data
        /// bounds that moves and zoom are clamped to, while ActualMinimum and ActualMaximum give
        /// the window currently visible.
        /// </summary>
        private LinearAxis xAxis;
        /// <summary>
        /// yAxis (key "left") carries voltage, or current for the group current options; yAxis2
        /// (key "right") carries current for the single-line options. GenerateData resets both
        /// ranges and label formatters.
        /// </summary>
        private LinearAxis yAxis,yAxis2;
        /// <summary>
        /// Vertical cursor line created by GenerateData; it is null until that runs, and the move
        /// and zoom commands read its X.
        /// </summary>
        private LineAnnotation xCurrent;

        /// <summary>
        /// Zoom keeps the visible range between the first recorded range divided by this and the
        /// first recorded range itself.
        /// </summary>
        private const double MaxZoomFactor = 4; // 最大缩放倍数
        /// <summary>
        /// _minValue and _maxValue mirror the visible x window; LeftMove and RightMove clamp the
        /// cursor to them, and Zoom and getCurrentXYValue update them.
        /// </summary>
        private double _minValue;
        private double _maxValue;

        /// <summary>
        /// UnbindAll in the constructor removes OxyPlot's default mouse and key bindings from this
        /// controller.
        /// </summary>
        public PlotController CustomPlotController { get; set; }
        private double _lineThickness = 1; // 默认线粗1
        /// <summary>
        /// Set once, on the first Zoom call, from the visible range at that moment; NaN before
        /// that.
        /// </summary>
        private double _originalXRange = double.NaN; // 记录初始范围

        private string _recordTime;

        public ObservableCollection<Color> lineColors;

        /// <summary>
        /// Options offered for this record, taken by reference from LineTypeOption by the record's
        /// LineType.
        /// </summary>
        public ObservableCollection<string> optionType { get; set; }
        /// <summary>
        /// Indexed by LineType, which must be 0 to 3 for the list indexer in the constructor. The
        /// order matches GetConnectionType: the N options appear only for 0, type 2 offers only L1
        /// and L3, and type 3 has no options.
        /// </summary>
        private readonly List<ObservableCollection<string>> LineTypeOption = new List<ObservableCollection<string>>(){
            new ObservableCollection<string>{
                "4V","4A", "L1", "L2", "L3", "N"
            },
            new ObservableCollection<string>{
                           "3V","3A", "L1", "L2", "L3"
                       },
            new ObservableCollection<string>{
                "2V","2A","L1","L3"
            },
            new ObservableCollection<string>{
            }
        };

        /// <summary>
        /// Legend circles, one per drawn series in series order, each with its label text and the
        /// channel's brush colour.
        /// </summary>
        public ObservableCollection<ItemModel> circleData { get; set; }

        private ObservableCollection<string> _currentChartData;
        /// <summary>
        /// Readout beside the chart: the cursor time first, then one value per series.
        /// getCurrentXYValue replaces the whole collection on each cursor move.
        /// </summary>
        public ObservableCollection<string> CurrentChartData
        {
            get => _currentChartData;
            set
            {
                _currentChartData = value;
                OnPropertyChanged(nameof(CurrentChartData));
            }
        }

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
        /// Setting this or LineThickness restyles the existing series at once; GenerateData reads
        /// the same values for new series.
        /// </summary>
        public bool ShowDataPoints
        {
            get => _showDataPoints;
            set
            {
                _showDataPoints = value;
                UpdateSeriesAppearance();
                OnPropertyChanged(nameof(ShowDataPoints));
            }
        }
        public double LineThickness
        {
            get => _lineThickness;
            set
            {
                _lineThickness = value;
                UpdateSeriesAppearance();
                OnPropertyChanged(nameof(LineThickness));
            }
        }

        public double MinValue
        {
            get { return _minValue; }
            set { SetProperty(ref _minValue, value); }
        }

        public double MaxValue
        {
            get { return _maxValue; }
            set { SetProperty(ref _maxValue, value); }
        }
        public string RecordTime
        {
            get { return _recordTime; }
            set { SetProperty(ref _recordTime, value); }
        }
        public TransientViewModel transientViewModel { get; set; }

        public ICommand NavBackCommand { get; }
        public ICommand LeftMoveCommand { get; }
        public ICommand RightMoveCommand { get; }
        /// <summary>
        /// The big move commands take an int step multiplier from the command parameter.
        /// </summary>
        public ICommand LeftBigMoveCommand { get; }
        public ICommand RightBigMoveCommand { get; }
        public ICommand ZoomInCommand { get; }
        public ICommand ZoomOutCommand { get; }
        public ICommand SaveDataCommand { get; }

        public ICommand ExportExcelCommand { get; }

        /// <summary>
        /// Builds the axes but draws nothing unless the record has no channel options; otherwise
        /// GenerateData has to run with one of optionType's entries before the cursor commands can
        /// work.
        /// </summary>
        public TranRecordViewModel(TransientViewModel VM)
        {
            transientViewModel=VM;

            int type = VM.currentRecord.LineType;
            optionType = LineTypeOption[type];

            circleData = new ObservableCollection<ItemModel>();
            CustomPlotController = new PlotController();
            CustomPlotController.UnbindAll();

            PlotModel = new PlotModel { PlotMargins = new OxyThickness(50, 30, 30, 50) };
            //x轴相对坐标隐藏，但值保持
            xAxis = new LinearAxis
            {
                Position = AxisPosition.Top,
                MajorStep = double.NaN,
                MinorStep = double.NaN,
                MajorTickSize = 0,
                MinorTickSize = 0,
                TicklineColor = OxyColors.Transparent,
                Title = null,
                AxislineColor = OxyColors.Black,
                Minimum = 0,
                Maximum = 79.9,
                FontSize = 0,
                TextColor = OxyColors.Transparent,
                LabelFormatter = x => string.Empty // 隐藏主刻度标签

            };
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
                IsZoomEnabled = false,  // 禁止缩放
                IsPanEnabled = false,
                Maximum = 8,
                Minimum = -8,
                Key = "left"
            };
            // This initial range and the V labels at ±2.2 stay only until GenerateData replaces
            // them.
            yAxis2 = new LinearAxis
            {
                Position = AxisPosition.Right,
                MajorStep = 0.044000000000000004,//差值除以100
                MinorStep = double.NaN,
                MajorTickSize = 0,
                MinorTickSize = 0,
                TicklineColor = OxyColors.Transparent,
                Title = null,
                AxislineColor = OxyColors.Black,
                IsZoomEnabled = false,  // 禁止缩放
                IsPanEnabled = false,
                Maximum = 2.2,
                Minimum = -2.2,
                LabelFormatter = x => x==2.2 || x==-2.2? "V":string.Empty, // 主刻度标签
                Key = "right"
            };
            PlotModel.Axes.Add(xAxis);
            PlotModel.Axes.Add(yAxis);
            PlotModel.Axes.Add(yAxis2);
            // Single-phase records (LineType 3) have an empty option list, so L1 is drawn straight
            // away.
            if (optionType.Count == 0)
            {
                GenerateData("L1");
            }
            // Shows the full 0 to 79.9 ms and sets MinValue and MaxValue to match.
            xAxis.Zoom(xAxis.Minimum, xAxis.Maximum);
            MinValue = 0;
            MaxValue = xAxis.Maximum;
            RecordTime = transientViewModel.currentRecord.Time;
            NavBackCommand = new RelayCommand(NavBack);
            LeftMoveCommand = new RelayCommand(()=>LeftMove());
            RightMoveCommand = new RelayCommand(()=>RightMove());
            LeftBigMoveCommand = new RelayCommand<int>(v => LeftMove(v));
            RightBigMoveCommand = new RelayCommand<int>(v => RightMove(v));
            ZoomOutCommand = new RelayCommand(ZoomOut);
            ZoomInCommand = new RelayCommand(ZoomIn);
            SaveDataCommand = new RelayCommand(SaveData);

            ExportExcelCommand = new RelayCommand(ExportExcel);
        }

        /// <summary>
        /// Writes the record to a CSV file named tran plus the local time as yyyyMMdd_HHmmss,
        /// through ExcelExportService, with a loading dialog driven by progress reports.
        /// </summary>
        void ExportExcel()
        {
            String fileName="tran"+DateTime.Now.ToString("yyyyMMdd_HHmmss");
            ExcelExportService export = new ExcelExportService();
            LoadingDialog loadDialog=null;
            // Progress<T> runs this callback on the context it was created on. A report with
            // IsDialogShow false closes the dialog; the first true report opens it modally.
            // Because loadDialog is assigned before ShowDialog, later reports only change its
            // text. If ShowDialog returns false the export is cancelled.
            var progress = new Progress<(string Message, bool IsDialogShow)>(data =>
            {
                if (!data.IsDialogShow)
                {
                    loadDialog?.Close();
                    return ;
                }
                if (loadDialog == null)
                {
                    loadDialog = new LoadingDialog("正在保存请不要关闭",-1,data.Message);
                    if (loadDialog.ShowDialog() == false)
                    {
                        export.CancelExport();
                        return ;
                    }
                }
                else
                {
                    loadDialog.changeText(data.Message);
                }
                    
            });
            // The writer callback gets a cancellation token and a progress sink. It writes 14
            // header lines (settings block, blank, record block, blank, title, column header) and
            // then one row per sample.
            export.ExportDataTableToCSV((writer, token, progressEx) =>
            {
                writer.WriteLine("仪器当前设置信息,,");
                // Device clock fields from macset_para, each padded to two digits.
                string newTime = string.Format(
                    "{0:00}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}",
                    PrecisionCalculator.macset_para.year,
                    PrecisionCalculator.macset_para.month,
                    PrecisionCalculator.macset_para.date,
                    PrecisionCalculator.macset_para.hour,
                    PrecisionCalculator.macset_para.min,
                    PrecisionCalculator.macset_para.sec);
                writer.WriteLine("记录时间," + newTime + ",");
                writer.WriteLine("无功值计算," + (PrecisionCalculator.macset_para.calmeth == 1 ? "带谐波校准" : "不带谐波校准") + ",");
                string conType = GetConnectionType(PrecisionCalculator.macset_para.elecon);
                writer.WriteLine("电气连接方式," + conType + ",");
                writer.WriteLine(); // 空行

                writer.WriteLine("暂态捕捉记录信息");
                writer.WriteLine("文件名," + transientViewModel.currentRecord.FileName);
                writer.WriteLine("开始时间," + transientViewModel.currentRecord.Time);
                writer.WriteLine("连接方式," + GetConnectionType(transientViewModel.currentRecord.LineType));
                // Trigger channels come from the low byte of filter, one bit per channel from V1
                // (bit 0) to AN (bit 7), joined without separators. For example filter 0x11 gives
                // V1A1, and 0 leaves the cell empty.
                string tri = "";
                byte triggerBits = (byte)transientViewModel.currentRecord.filter;
                if ((triggerBits & 0x01) != 0) tri += "V1";
                if ((triggerBits & 0x02) != 0) tri += "V2";
                if ((triggerBits & 0x04) != 0) tri += "V3";
                if ((triggerBits & 0x08) != 0) tri += "VN";
                if ((triggerBits & 0x10) != 0) tri += "A1";
                if ((triggerBits & 0x20) != 0) tri += "A2";
                if ((triggerBits & 0x40) != 0) tri += "A3";
                if ((triggerBits & 0x80) != 0) tri += "AN";
                writer.WriteLine("触发通道," + tri);
                string freq = transientViewModel.currentRecord.freq.ToString("0.00");
                writer.WriteLine("频率," + freq);
                writer.WriteLine(); // 空行
                
                //波形数据
                writer.WriteLine("暂态波形1024点记录数据");
                writer.WriteLine(",V1,V2,V3,VN,A1,A2,A3,AN");
               
                
                // Cancellation is checked once before the rows and again on every row.
                token.ThrowIfCancellationRequested();
                var lastReportTime = DateTime.Now;
                // 写入数据  
                for (int i = 0; i < 1024; i++)
                {
                    token.ThrowIfCancellationRequested();
                    if ((DateTime.Now - lastReportTime).TotalMilliseconds >= 100)
                    {
                        if (progressEx != null)
                        {
                            
                            progressEx.Report((string.Format("正在处理第{0}行",i+15), true));
                        }
                        lastReportTime = DateTime.Now;
                    }
                    // The first cell is the 1-based sample number in angle brackets, then the
                    // eight channels in header order. Each recodeData array must hold at least
                    // 1024 samples.
                    List<string> dataList = new List<string>(){
                        $"<{i+1}>",
                        PrecisionCalculator.VoltageDataToStr(0,transientViewModel.recodeData["V1"][i],1,1,transientViewModel.currentRecord.v_precision),
                        PrecisionCalculator.VoltageDataToStr(1,transientViewModel.recodeData["V2"][i],1,1,transientViewModel.currentRecord.v_precision),
                        PrecisionCalculator.VoltageDataToStr(2,transientViewModel.recodeData["V3"][i],1,1,transientViewModel.currentRecord.v_precision),
                        PrecisionCalculator.VoltageDataToStr(3,transientViewModel.recodeData["VN"][i],1,1,transientViewModel.currentRecord.v_precision),
                        PrecisionCalculator.CurrentDataToStr(0,transientViewModel.recodeData["A1"][i],1,1,transientViewModel.currentRecord.a_precision),
                        PrecisionCalculator.CurrentDataToStr(1,transientViewModel.recodeData["A2"][i],1,1,transientViewModel.currentRecord.a_precision),
                        PrecisionCalculator.CurrentDataToStr(2,transientViewModel.recodeData["A3"][i],1,1,transientViewModel.currentRecord.a_precision),
                        PrecisionCalculator.CurrentDataToStr(3,transientViewModel.recodeData["AN"][i],1,1,transientViewModel.currentRecord.a_precision)
                    };
                        writer.WriteLine(string.Join(",", dataList));
                }
            }, "tran", fileName, progress);
        }

        /// <summary>
        /// Maps a wiring code to its label; codes outside 0 to 3 get the same label as 0. Used for
        /// both the device setting and the record's LineType.
        /// </summary>
        string GetConnectionType(int type)
        {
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
        /// Moves the cursor left by moveStep times multiply, stopping at MinValue, the visible left
        /// edge, and does nothing when the cursor is already at the data minimum. For example, with
        /// moveStep 0.3125 and multiply 4 a cursor at 10 goes to 8.75. getCurrentXYValue then
        /// refreshes the readout and may scroll the window.
        /// </summary>
        void LeftMove( int multiply =1)
        {
            if (xCurrent.X > xAxis.Minimum && xCurrent.X <= xAxis.Maximum)
            {
                xCurrent.X = xCurrent.X -moveStep*multiply < MinValue ? MinValue : xCurrent.X - moveStep * multiply;
                getCurrentXYValue(xCurrent.X);
            }
        }
        /// <summary>
        /// Mirror of LeftMove: stops at MaxValue, the visible right edge, and does nothing at the
        /// data maximum.
        /// </summary>
        void RightMove(int multiply=1)
        {
            if (xCurrent.X >= xAxis.Minimum && xCurrent.X < xAxis.Maximum)
            {
                xCurrent.X = xCurrent.X + moveStep * multiply > MaxValue ? MaxValue : xCurrent.X + moveStep * multiply;
                getCurrentXYValue(xCurrent.X);
            }
        }
        /// <summary>
        /// Doubles the visible range and the move step, up to the first recorded range.
        /// </summary>
        void ZoomOut()
        {
            Zoom(2);
        }
        /// <summary>
        /// Rebuilds the chart for one option. Per-line options (L1, L2, L3, N) draw a voltage and a
        /// current series on separate axes. Group options (2V to 4A) draw two to four channels of
        /// one kind on the left axis. Any other string falls back to keys V1 and A1. Every drawn
        /// array needs at least one sample, since the extremes start from dataY[0].
        /// </summary>
        public void GenerateData(string type)
        {
            PlotModel.Series.Clear();
            circleData.Clear();
            PlotModel.Annotations.Clear();
            // Extremes start as NaN and are seeded from the first sample of the first series of
            // each kind.
            double VMax = double.NaN, VMin = double.NaN;
            double AMax = double.NaN, AMin = double.NaN;
            string[] keys=new string[]{ "V1", "A1" };
            string[] circleText=new string[]{ "V", "A" };
            switch (type)
            {
                case "2V":
                    keys = new string[] { "V1", "V3" };
                    circleText = new string[] { "1", "3" };
                    break;
                case "3V":
                    keys = new string[] { "V1", "V2", "V3" };
                    circleText = new string[] { "1", "2", "3" };
                    break;
                case "4V":
                    keys = new string[] { "V1", "V2", "V3", "VN" };
                    circleText = new string[] { "1", "2", "3", "N" };
                    break;
                case "2A":
                    keys = new string[] { "A1", "A3" };
                    circleText = new string[] { "1", "3" };
                    break;
                case "3A":
                    keys = new string[] { "A1", "A2", "A3" };
                    circleText = new string[] { "1", "2", "3" };
                    break;
                case "4A":
                    keys = new string[] { "A1", "A2", "A3", "AN" };
                    circleText = new string[] { "1", "2", "3", "N" };
                    break;
                case "L1":
                    keys = new string[] { "V1", "A1"};
                    circleText = new string[] { "V", "A"};
                    break;
                case "L2":
                    keys = new string[] { "V2", "A2" };
                    circleText = new string[] { "V", "A" };
                    break;
                case "L3":
                    keys = new string[] { "V3", "A3" };
                    circleText = new string[] { "V", "A" };
                    break;
                case "N":
                    keys = new string[] { "VN", "AN" };
                    circleText = new string[] { "V", "A" };
                    break;
            }
            for (int i = 0; i < keys.Length; i++)
            {
                // LineColors must hold every key. The same colour becomes a WPF brush for the
                // legend circle and an OxyColor for the line.
                Color c = transientViewModel.mainViewModel.LineColors[keys[i]];
                Brush col = new SolidColorBrush(c);
                OxyColor color = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                circleData.Add(new ItemModel(){ CircleText = circleText[i], Color = col});
                float[] dataY = transientViewModel.recodeData[keys[i]];
                var lineSeries = new LineSeries
                {
                    Title = keys[i],
                    Color = color,
                    StrokeThickness = LineThickness,
                    MarkerSize = ShowDataPoints ? 4 : 0,
                    MarkerType = ShowDataPoints ? MarkerType.Circle : MarkerType.None,
                    MarkerStroke = color,
                    MarkerFill = OxyColor.FromAColor(100, color),
                    YAxisKey="left"
                };
                // Per-line options put current on the right axis and track its extremes apart from
                // voltage. Group options track every series in VMax and VMin, current ones
                // included.
                if (type.IndexOf("L") != -1||type=="N")
                {
                    if (keys[i].IndexOf("A") != -1)
                    {
                        lineSeries.YAxisKey = "right";
                        AMax = double.IsNaN(AMax) ? dataY[0] : AMax;
                        AMin = double.IsNaN(AMin) ? dataY[0] : AMin;
                    }
                    else
                    {
                        VMax = double.IsNaN(VMax) ? dataY[0] : VMax;
                        VMin = double.IsNaN(VMin) ? dataY[0] : VMin;
                    }
                }
                else
                {
                    VMax = double.IsNaN(VMax) ? dataY[0] : VMax;
                    VMin = double.IsNaN(VMin) ? dataY[0] : VMin;
                }
                for (int j = 0; j < dataY.Length; j++)
                {
                    var y = dataY[j];
                    // Sample j sits at j × 0.078125 ms, 12.8 samples per ms, so the last of 1024
                    // samples lands at 79.921875 ms.
                    lineSeries.Points.Add(new DataPoint(j * 0.078125, y));
                    if (type.IndexOf("L") != -1||type=="N")
                    {
                        if (keys[i].IndexOf("A") != -1)
                        {
                            if (dataY[j] < AMin) AMin = dataY[j];
                            if (dataY[j] > AMax) AMax = dataY[j];
                        }
                        else
                        {
                            if (dataY[j] < VMin) VMin = dataY[j];
                            if (dataY[j] > VMax) VMax = dataY[j];
                        }
                    }
                    else
                    {
                        if (dataY[j] < VMin) VMin = dataY[j];
                        if (dataY[j] > VMax) VMax = dataY[j];
                    }
                }
                PlotModel.Series.Add(lineSeries);
            }
            float resultYmaxV = float.NaN, resultYmaxA=float.NaN;
            //暂态没有通道一说，直接看波形的最大最小值确定量程
            byte channelNo = type.IndexOf("L")!=-1||type=="N"? PrecisionCalculator.lineIndex[type]: (byte)0;
            byte lineCount = type.IndexOf("L") != -1 || type == "N" ? (byte)1 :(byte)circleText.Length;
            // The larger magnitude of the two extremes plus 10% headroom goes to the peak lookup,
            // and the left axis is made symmetric about zero. Options containing A (2A, 3A, 4A)
            // use the current lookup instead. For example, VMax 300 and VMin -320 pass 352.
            if(Math.Abs(VMax)>Math.Abs(VMin))
            {
                resultYmaxV = PrecisionCalculator.GetVWavePeakY(channelNo, lineCount, (float)(Math.Abs(VMax) * 1.1), transientViewModel.currentRecord.v_precision);
                if (type.IndexOf("A") >= 0) resultYmaxV = PrecisionCalculator.GetAWavePeakY(channelNo, lineCount, (float)(Math.Abs(VMax) * 1.1), transientViewModel.currentRecord.a_precision);
                yAxis.Maximum = resultYmaxV;
                yAxis.Minimum= -yAxis.Maximum;
            }
            else
            {
                resultYmaxV = PrecisionCalculator.GetVWavePeakY(channelNo, lineCount, (float)(Math.Abs(VMin) * 1.1), transientViewModel.currentRecord.v_precision);
                if (type.IndexOf("A") >= 0) resultYmaxV = PrecisionCalculator.GetAWavePeakY(channelNo, lineCount, (float)(Math.Abs(VMin) * 1.1), transientViewModel.currentRecord.a_precision);
                yAxis.Maximum = resultYmaxV;
                yAxis.Minimum = -yAxis.Maximum;
            }
            // One hundredth of the span, so tick index 0 is the bottom tick and the label
            // formatters can name ticks by their index.
            yAxis.MajorStep =Math.Abs(yAxis.Maximum - yAxis.Minimum) / 100;
            // Per-line options size the right axis the same way, then add a further 10%, and draw
            // dashed guides at ±Maximum / 1.15.
            if (type.IndexOf("L") != -1 || type == "N")
            {
                if (Math.Abs(AMax) > Math.Abs(AMin))
                {
                    resultYmaxA = PrecisionCalculator.GetAWavePeakY(channelNo,lineCount, (float)(Math.Abs(AMax) * 1.1), transientViewModel.currentRecord.a_precision);
                    yAxis2.Maximum = resultYmaxA * 1.1;
                    yAxis2.Minimum = -yAxis2.Maximum;
                }
                else
                {
                    resultYmaxA = PrecisionCalculator.GetAWavePeakY(channelNo, lineCount, (float)(Math.Abs(AMin) * 1.1), transientViewModel.currentRecord.a_precision);
                    yAxis2.Maximum = resultYmaxA * 1.1;
                    yAxis2.Minimum = -yAxis2.Maximum;
                }
                yAxis2.MajorStep = Math.Abs(yAxis2.Maximum - yAxis2.Minimum) / 100;
                AddLineAnnotation(yAxis2.Maximum / 1.15, OxyColors.LightGray, LineStyle.Dash,"right");
                AddLineAnnotation(-yAxis2.Maximum / 1.15, OxyColors.LightGray, LineStyle.Dash,"right");

            }
            // maxStr labels the left-axis peak. maxStrR labels the current peak for per-line
            // options and stays empty otherwise.
            string maxStr =PrecisionCalculator.VoltageDataToStr(channelNo,resultYmaxV, 0,lineCount,transientViewModel.currentRecord.v_precision);
            if (type.IndexOf("A") >= 0) maxStr = PrecisionCalculator.CurrentDataToStr(channelNo, resultYmaxV, 0, lineCount, transientViewModel.currentRecord.a_precision);
            string maxStrR = "";
            if (!float.IsNaN(resultYmaxA)) maxStrR = PrecisionCalculator.CurrentDataToStr(channelNo, resultYmaxA, 0, 1,transientViewModel.currentRecord.a_precision);

            // minLable latches the first value the formatter receives and counts ticks from it, so
            // the indices assume the first call carries the lowest tick. Index 0 shows the
            // negative peak and 99 the positive peak. Per-line options add the current peak text
            // at 92 and its negative at 6; group options label the zero tick instead.
            double minLable = double.NaN;
            yAxis.LabelFormatter = value =>
            {
                if (double.IsNaN(minLable))
                    minLable = value;
                int step = (int)Math.Round((value - minLable) / yAxis.MajorStep);
                if (step == 0)
                {
                    return "-"+ maxStr;
                }
                if(step == 99)
                {
                    return maxStr;
                }
                if (type.IndexOf("L") != -1||type=="N")
                {
                    if (step == 92)
                    {
                        return maxStrR;
                    }
                    if (step == 6)
                    {
                        return "-"+maxStrR;
                    }
                }
                else
                {
                    if (value == 0)
                    {
                        return value.ToString();
                    }
                }
                return string.Empty; // 隐藏主刻度标签
            };


            double minLable2 = double.NaN;
            // The right axis shows only unit letters: V or A at indices 0 and 99, plus A at 6 and
            // 92 for per-line options, beside the current text on the left axis.
            yAxis2.LabelFormatter = value =>
            {
                if (double.IsNaN(minLable2))
                    minLable2 = value;
                int step = (int)Math.Round((value - minLable2) / yAxis2.MajorStep);
                if (step == 0 || step == 99)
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
                if(step==6 || step == 92)
                {
                    if (type.IndexOf("L") >= 0||type=="N")
                    {
                        return "A";
                    }
                }
                return string.Empty; // 隐藏主刻度标签
            };
            // Zero reference line on the default axes.
            var hLine = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = 0,
                Color = OxyColors.Gray,
                StrokeThickness = 0.5,
                LineStyle = LineStyle.Solid
            };
            PlotModel.Annotations.Add(hLine);

            // New cursor at 0 ms. The visible window and moveStep carry over from earlier zooms
            // and are not reset here.
            xCurrent = new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
                X = 0, // 初始位置
                Color = OxyColors.Black,
                StrokeThickness = 1,
                LineStyle = LineStyle.Solid
            };
            PlotModel.Annotations.Add(xCurrent);
            getCurrentXYValue(0);
            PlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Four samples per step (0.3125 ms) at full range; Zoom scales it along with the range.
        /// </summary>
        private double moveStep = 0.078125*4;    // 移动步长
        private void NavBack()
        {
            transientViewModel.mainViewModel.navigationViewModel.NavigateBack();
        }
        /// <summary>
        /// Scales the visible range by factor around the cursor, holding it between
        /// _originalXRange/4 and _originalXRange. moveStep scales by the same factor, except when
        /// the range is clamped, when it stays. For example, starting from 79.9, ZoomIn gives 39.95
        /// with step 0.15625, then 19.975 with 0.078125; a third ZoomIn clamps to 19.975 and keeps
        /// the step.
        /// </summary>
        void Zoom(double factor)
        {
             if (xAxis != null)
             {
                 // 第一次缩放时记录初始范围
                 if (double.IsNaN(_originalXRange))
                 {
                     _originalXRange = xAxis.ActualMaximum - xAxis.ActualMinimum;
                 }

                 double newRange = (xAxis.ActualMaximum - xAxis.ActualMinimum);       // 计算放大/缩小的新范围
                 newRange *= factor;
                 double minRange = _originalXRange/MaxZoomFactor;
                 double newStep = moveStep*factor;
                 
                 if (newRange < minRange) //大于上限
                 {
                     newRange = minRange;    // 强制使用4倍范围
                     newStep = moveStep;
                 }
                 else if (newRange > _originalXRange) //小于下限
                 {
                     newRange = _originalXRange;   // 强制使用1倍范围
                     newStep = moveStep;
                 }
                 double minValue = xAxis.ActualMinimum;
                 double maxValue = xAxis.ActualMaximum;
                 // The cursor, clamped into the visible window, becomes the centre, and a window
                 // that spills past the data bounds is shifted back keeping its width. For
                 // example, cursor 5 with range 39.95 gives -14.975 to 24.975, which is shifted to
                 // 0 to 39.95.
                 double center = Math.Max(minValue, Math.Min(maxValue, xCurrent.X)); //占位线值
                 double newMin = center - (newRange / 2);
                 double newMax = center + (newRange / 2);
                 if (newMin < xAxis.Minimum)
                 {
                     double overshoot = xAxis.Minimum - newMin;
                     newMin = xAxis.Minimum; // 限制最小值不低于原始最小值
                     newMax += overshoot;
                 }
                 if (newMax > xAxis.Maximum)
                 {

                     double overshoot = newMax- xAxis.Maximum; // 限制最大值不超过原始最大值
                     newMax = xAxis.Maximum;
                     newMin -= overshoot;
                 }

                 xAxis.Zoom(newMin, newMax);
                 moveStep = newStep;

                MinValue = newMin;
                MaxValue = newMax;
                PlotModel.InvalidatePlot(true);
             }
        }

        /// <summary>
        /// Saves the record, waveforms, colours and setByte as a .pqaf file. The name is No+1 as
        /// two digits, then FileName, an underscore, and Time with slashes, colons and whitespace
        /// removed; No 4 gives the prefix 05.
        /// </summary>
        void SaveData()
        {
            LoadData loadData = new LoadData();
            loadData.type = "tran";
            loadData.recodeData = transientViewModel.recodeData;
            loadData.currentRecord = transientViewModel.currentRecord;
            loadData.LineColors = transientViewModel.mainViewModel.LineColors;
            loadData.byteData = transientViewModel.mainViewModel.setByte;
            String fileName = (transientViewModel.currentRecord.No+1).ToString("00") + transientViewModel.currentRecord.FileName + "_" + System.Text.RegularExpressions.Regex.Replace(transientViewModel.currentRecord.Time, @"[/:\s]", "");
            DataService.SaveDataToLocalPqaf(loadData, "tran",fileName+".pqaf", true);
        }
        void ZoomIn()
        {
            Zoom(0.5);
        }
        /// <summary>
        /// Rebuilds the readout for time v, shown in ms to one decimal, and scrolls when the cursor
        /// is near an edge. The sample index truncates v / 0.078125, so 0.3125 gives 4. Series
        /// titles are the recodeData keys, and a key containing A is formatted as current.
        /// </summary>
        private void getCurrentXYValue(double v)
        {
            CurrentChartData=new ObservableCollection<string>()
            {
                "t=" + v.ToString("F1") + "ms"
            };

            int index=(int)(v/0.078125);
            for (int i = 0; i < PlotModel.Series.Count; i++)
            {
                string key = PlotModel.Series[i].Title;
                float[] dataY= transientViewModel.recodeData[key];
                if (key.IndexOf("A") >= 0)
                {
                    CurrentChartData.Add(key + "=" + PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[key], dataY[index], 1, 1, transientViewModel.currentRecord.a_precision));
                }
                else
                {
                    CurrentChartData.Add(key + "=" +
                        PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[key], dataY[index], 1, 1,transientViewModel.currentRecord.v_precision));
                }
            }
            // When the cursor is within 0.1 ms of the left visible edge and not at the data
            // minimum, the window shifts left by half its width, or only as far as the data
            // minimum if that is nearer. The right edge works the same way. For example, window 20
            // to 40 with the cursor at 20 becomes 10 to 30, and window 5 to 25 becomes 0 to 20.
            double leftValue = xAxis.ActualMinimum;    // 获取当前最小值
            double rightValue = xAxis.ActualMaximum;  // 获取当前最大值
            double halfWidth = (rightValue - leftValue)/2;
            if (Math.Abs(xCurrent.X - leftValue) <= 0.1 && xCurrent.X>xAxis.Minimum)
            {
                if (leftValue - halfWidth < xAxis.Minimum)
                {
                    MaxValue = rightValue - (leftValue - xAxis.Minimum);
                    MinValue = leftValue - (leftValue - xAxis.Minimum);
                }
                else
                {
                    MinValue = leftValue - halfWidth;
                    MaxValue = rightValue - halfWidth;
                }
                xAxis.Zoom(MinValue, MaxValue);
            }
            else if (Math.Abs(rightValue - xCurrent.X) <= 0.1 && xCurrent.X<xAxis.Maximum)
            {
                if (rightValue + halfWidth > xAxis.Maximum)
                {
                    MaxValue = rightValue + (xAxis.Maximum - rightValue);
                    MinValue = leftValue + (xAxis.Maximum - rightValue);
                }
                else
                {
                    MinValue = leftValue + halfWidth;
                    MaxValue = rightValue + halfWidth;
                }
                xAxis.Zoom(MinValue, MaxValue);
            }
            PlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Horizontal line on the axis with the given key, with clipping to the axis ranges turned
        /// off.
        /// </summary>
        private void AddLineAnnotation(double y,OxyColor color, LineStyle lineType,string key)
        {
            var lineAnnotation = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = y,
                Color = color,
                StrokeThickness = 1,
                LineStyle=lineType,
                ClipByXAxis=false,
                ClipByYAxis=false,
                YAxisKey=key
            };
            PlotModel.Annotations.Add(lineAnnotation);
        }
        /// <summary>
        /// Reapplies thickness and marker settings to the line series already in the plot.
        /// </summary>
        private void UpdateSeriesAppearance()
        {
            foreach (var series in PlotModel.Series.OfType<LineSeries>())
            {
                series.StrokeThickness = LineThickness;
                series.MarkerSize = ShowDataPoints ? 4 : 0;
                series.MarkerType = ShowDataPoints ? MarkerType.Circle : MarkerType.None;
            }
            PlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Empty; Cleanup does the releasing.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Empties and drops the plot, controller, collections and parent view model. optionType is
        /// a list from this instance's LineTypeOption, so clearing it empties that entry too.
        /// </summary>
        public void Cleanup()
        {
            if (PlotModel != null)
            {
                PlotModel.Series.Clear();
                PlotModel.Axes.Clear();
                PlotModel.Annotations.Clear();
                PlotModel = null;
            }

            CustomPlotController = null;

            // 清空集合
            lineColors?.Clear();
            lineColors = null;

            optionType?.Clear();
            optionType = null;

            circleData?.Clear();
            circleData = null;

            CurrentChartData?.Clear();
            CurrentChartData = null;

            transientViewModel = null;
        }
    }
}
