/*
 * Turns one recorded trend parameter into an OxyPlot chart with a movable cursor, a value readout
 * and, for power, an energy sum over a chosen span. The constructor slices the flat sample list
 * into per-phase arrays in paramData. InitChart then builds the axes, sizes the buckets (moveStep)
 * and places the cursor. Zoom steps moveStep through Utils.timeInterval, ResetChartXLabel
 * re-buckets the data and resets the window, and GenerateData redraws the selected phases. Cursor
 * moves end in getCurrentXYValue or getSumXYValue, which fill Items and scroll the window; all of
 * them share moveStep, paramData, both axes and annotation 0 as the cursor.
 */
using ClosedXML.Excel;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Keeps the chart state for one record: raw and bucketed samples, the visible x window in Unix
    /// seconds, and the cursor. Cleanup, from ICleanable, releases these references once the view
    /// is done with them.
    /// </summary>
    public class TrendRecordViewModel : ViewModelBase, ICleanable
    {
        public TrendTypeViewModel TypeViewModel { get; set; }
        private OxyPlot.PlotModel _plotModel;
        /// <summary>
        /// Palette taken from the main view model's LineColors values in their enumeration order.
        /// GenerateData indexes it through ColType (0 to 3 for phases, 7 for ∑), uses slot 2 for
        /// single-channel parameters, and adds 4 for current-type parameters.
        /// </summary>
        private System.Windows.Media.Color[] colors;
        /// <summary>
        /// Left edge of the visible x window in Unix seconds. ResetChartXLabel, Zoom and the
        /// cursor-follow code in getCurrentXYValue and getSumXYValue all move it.
        /// </summary>
        private double _minValue;

        public ObservableCollection<string> CurrentChartData
        {
            get => _currentChartData;
            set
            {
                _currentChartData = value;
                OnPropertyChanged(nameof(CurrentChartData));
            }
        }

        public double MinValue
        {
            get => _minValue;
            set
            {
                SetProperty(ref _minValue, value);
            }
        }

        private double _maxValue;

        /// <summary>
        /// Right edge of the visible window. ResetChartXLabel sets it 60 buckets (60 × moveStep
        /// seconds) past MinValue, and it shifts together with MinValue when the window scrolls.
        /// </summary>
        public double MaxValue
        {
            get => _maxValue;
            set
            {
                SetProperty(ref _maxValue, value);
            }

        }

        private double _barMaxValue;

        /// <summary>
        /// End of the data on the x axis: record start plus AllDots × duration seconds, but never
        /// less than MaxValue, so a short record still fills a full window. It becomes the axis
        /// Maximum and AbsoluteMaximum.
        /// </summary>
        public double BarMaxValue
        {
            get => _barMaxValue;
            set
            {
                SetProperty(ref _barMaxValue, value);
            }

        }

        private double _barMinValue;

        /// <summary>
        /// Record start in Unix seconds, copied from MinValue right after ResetChartXLabel picks
        /// the window.
        /// </summary>
        public double BarMinValue
        {
            get => _barMinValue;
            set
            {
                SetProperty(ref _barMinValue, value);
            }

        }

        /// <summary>
        /// Phase choices indexed by LType. The first entry of a non-empty list is the combined view
        /// (3L or 2L), which GenerateData expands into phases; the others are single phases. Index
        /// 3 gives an empty list, which leaves only L1 loaded and drawn. The constructor's Contains
        /// checks on the chosen list decide which per-phase slices are copied into paramData.
        /// </summary>
        private readonly List<ObservableCollection<string>> NormalLineTypeOption = new List<ObservableCollection<string>>()
        {
             new ObservableCollection<string>(){ "3L", "L1", "L2", "L3" },
             new ObservableCollection<string> ( ){ "3L", "L1", "L2", "L3" },
             new ObservableCollection<string> ( ){ "2L", "L1", "L3" },
             new ObservableCollection<string>()
        };

        /// <summary>
        /// Same layout for Vrms and Arms, except that the first wiring adds the neutral as a fifth
        /// choice and a 4L combined view, so the fourth sample block is loaded as N.
        /// </summary>
        private readonly List<ObservableCollection<string>> NeutralLineTypeOption = new List<ObservableCollection<string>>()
        {
             new ObservableCollection<string>(){ "4L", "L1", "L2", "L3", "N" },
             new ObservableCollection<string> ( ){ "3L", "L1", "L2", "L3" },
             new ObservableCollection<string> ( ){ "2L", "L1", "L3" },
             new ObservableCollection<string>()
        };

        /// <summary>
        /// Choices for W, VAR and VA. ∑ takes the place of a combined view, and no 2L or 3L entry
        /// exists, so GenerateData draws one power phase at a time; ∑ is read from the fourth
        /// sample block.
        /// </summary>
        private readonly List<ObservableCollection<string>> SumLineTypeOption = new List<ObservableCollection<string>>()
        {
             new ObservableCollection<string>(){ "∑", "L1", "L2", "L3" },
             new ObservableCollection<string> (){ "∑", "L1", "L2", "L3" },
             new ObservableCollection<string> ( ){ "∑", "L1", "L3" },
             new ObservableCollection<string>()
        };

        /// <summary>
        /// Maps a phase name to its slot in colors. ∑ sits at 7, past the four phase slots, and
        /// with the +4 shift for current-type parameters N also reaches slot 7.
        /// </summary>
        private Dictionary<string, int> ColType = new Dictionary<string, int>()
        {
            { "L1",0 },
            { "L2",1 },
            { "L3",2 },
            { "N",3 },
            { "∑",7 },
        };
        private double _lineThickness = 1;
        /// <summary>
        /// Bucket width in seconds: one plotted point or bar per moveStep, with the visible window
        /// sized to 60 buckets. It starts equal to duration (one sample per bucket) and only
        /// GetMaxMoveStep and Zoom change it, each change picking an entry of Utils.timeInterval.
        /// </summary>
        private int moveStep = 1;
        /// <summary>
        /// Window width when one bucket equals one sample (duration × 60). Zoom refuses to zoom in
        /// unless the current window is at least this wide. It stays NaN until InitChart sets it.
        /// </summary>
        private double _originalXRange = double.NaN;
        public double MaxZoomFactor = 4; // 最大放大 4倍视图
        private bool _showDataPoints;
        /// <summary>
        /// Setting this restyles every existing line series at once through UpdateSeriesAppearance;
        /// new series read it in GenerateData, so both paths give the same marker look.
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

        /// <summary>
        /// Setting this restyles line series immediately; bar series and sum annotations take the
        /// value only when GenerateData or getSumXYValue next creates them.
        /// </summary>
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

        /// <summary>
        /// Per-phase sample store keyed by phase name plus suffix. "L1Data" holds the raw slice of
        /// AllDots samples; "L1" holds the first valid sample of each bucket, which is what gets
        /// plotted; "L1Max", "L1Min" and "L1Avg" hold bucket statistics. At load all five keys
        /// share one array, and RecalculateMaxMinAvg replaces all but the Data key. Series titles
        /// are these keys, which getCurrentXYValue relies on for lookup.
        /// </summary>
        private Dictionary<string, float[]> paramData = new Dictionary<string, float[]>();
        /// <summary>
        /// The record's line type, used directly as an index into the three option lists, so only 0
        /// to 3 are valid.
        /// </summary>
        public int LType;
        private string _paramText;

        /// <summary>
        /// Parameter name. It selects the phase choices, the validity range through param_type, and
        /// whether GenerateData draws bars (W, VAR, VA) or lines.
        /// </summary>
        public string ParamText
        {
            get => _paramText;
            set
            {
                SetProperty(ref _paramText, value);
            }
        }

        private string _startTime;

        /// <summary>
        /// Time of the bucket under the cursor, as "yy/MM/dd HH:mm:ss". getSumXYValue and LeftMove
        /// parse it back with the same format as the anchor of an energy sum, so the format has to
        /// stay in step with theirs.
        /// </summary>
        public string StartTime
        {
            get => _startTime;
            set
            {
                SetProperty(ref _startTime, value);
            }
        }

        private string _endTime;

        /// <summary>
        /// End of the summed span, one bucket past the cursor bucket; only getSumXYValue moves it.
        /// </summary>
        public string EndTime
        {
            get => _endTime;
            set
            {
                SetProperty(ref _endTime, value);
            }
        }

        private string _xUnit;

        /// <summary>
        /// Unit suffix shown after the x labels, chosen together with the label scale in
        /// ResetChartXLabel.
        /// </summary>
        public string XUnit
        {
            get => _xUnit;
            set
            {
                SetProperty(ref _xUnit, value);
            }
        }

        /// <summary>
        /// Readout entries shown beside the chart. getCurrentXYValue writes to Items[i] for series
        /// i, so GenerateData adds entries in step with the series it adds.
        /// </summary>
        public ObservableCollection<ItemModel> Items { get; set; }


        private ObservableCollection<string> _optionType;

        /// <summary>
        /// Phase choices for the view's selector, taken from one of the option lists or an empty
        /// list. An empty list means a single channel, which InitChart draws at once as L1.
        /// </summary>
        public ObservableCollection<string> OptionType
        {
            get => _optionType;
            set
            {
                _optionType = value;
                OnPropertyChanged(nameof(OptionType));
            }

        }

        /// <summary>
        /// True only for W, VAR and VA, the parameters with a ∑ channel and an energy sum.
        /// </summary>
        public bool HaveSum { get; set; }

        private bool _haveMax;

        /// <summary>
        /// Set by ResetChartXLabel once moveStep exceeds duration, that is, once a bucket merges
        /// several samples and Max, Min and Avg can differ. The constructor starts it false, and no
        /// shown code clears it afterwards.
        /// </summary>
        public bool HaveMax
        {
            get => _haveMax;
            set
            {
                SetProperty(ref _haveMax, value);
            }

        }

        private Visibility _isSumVisibel;

        public Visibility IsSumVisibel
        {
            get => _isSumVisibel;
            set
            {
                SetProperty(ref _isSumVisibel, value);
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
        /// Plot controller with every default binding removed in InitChart, so the mouse and keys
        /// do not pan or zoom; the window moves only through the commands below.
        /// </summary>
        public PlotController CustomPlotController { get; set; }
        /// <summary>
        /// X axis in Unix seconds. Its Minimum and Maximum span the whole record, while calling
        /// Zoom on it sets the visible part.
        /// </summary>
        private LinearAxis xAxis;
        /// <summary>
        /// Y axis with key "left", the key every series names. GenerateData resets its range, step
        /// and labels on each redraw.
        /// </summary>
        private LinearAxis yAxis;
        /// <summary>
        /// Vertical cursor for line charts. It stays null for W, VAR and VA, which use
        /// rectangleAnnotation instead.
        /// </summary>
        private LineAnnotation xCurrent;
        /// <summary>
        /// One-bucket-wide cursor for bar charts, with its height copied from the bar beneath it.
        /// It is annotation 0, which the clean-up loops keep while removing sum shading.
        /// </summary>
        private RectangleAnnotation rectangleAnnotation;
        /// <summary>
        /// Seconds per stored sample. Bucket sizes in samples are moveStep / duration, and energy
        /// sums weight each sample by duration / 3600 hours.
        /// </summary>
        private int duration;
        /// <summary>
        /// PrecisionCalculator category of ParamText; names missing from para_type_list get 2. It
        /// picks the validity range and the text formatting.
        /// </summary>
        private byte param_type;
        /// <summary>
        /// Power display precision per line, derived from the record's current and voltage
        /// precisions; GenerateData reads index 3 for ∑.
        /// </summary>
        private byte[] pow_precision;
        /// <summary>
        /// Selection last passed to GenerateData; Zoom redraws with it after changing moveStep.
        /// </summary>
        public string currentType;

        /// <summary>
        /// When true, bar cursor moves call getSumXYValue, which shades and sums from StartTime to
        /// the cursor instead of reading one bucket. Zoom clears it because the bucket indexes
        /// change.
        /// </summary>
        public bool IsClickSum;
        /// <summary>
        /// Switches GenerateData to the Max series for bars, or to Avg lines with a grey Max/Min
        /// envelope when one channel is shown. getCurrentXYValue then strips the suffix from series
        /// titles to find the phase.
        /// </summary>
        public bool IsClickMax;
        private ObservableCollection<string> _currentChartData;

        public ICommand NavBackCommand { get; }
        public ICommand LeftMoveCommand { get; }
        public ICommand LeftBigMoveCommand { get; }
        public ICommand RightBigMoveCommand { get; }
        public ICommand RightMoveCommand { get; }
        public ICommand ZoomInCommand { get; }
        public ICommand ZoomOutCommand { get; }
        /// <summary>
        /// The option list must be chosen before slicing, because its Contains checks decide which
        /// phase blocks are copied. paramData, duration, moveStep and param_type must all be ready
        /// before InitChart, which re-buckets the data at once. The commands are created last.
        /// </summary>
        public TrendRecordViewModel(TrendTypeViewModel model)
        {
            TypeViewModel = model;
            LType = TypeViewModel.TrendVM.currentRecord.LineType;
            ParamText = TypeViewModel.currentParam;
            // The stored series for one parameter is a run of per-phase blocks, each AllDots
            // samples long. L1 starts at 0, L2 at dots, L3 at 2×dots, and N or ∑ at 3×dots.
            var dots = (int)TypeViewModel.TrendVM.currentRecord.AllDots;
            // duration and moveStep start equal, giving one sample per bucket; GetMaxMoveStep in
            // InitChart then widens moveStep until 60 buckets span the record.
            duration = TypeViewModel.TrendVM.currentRecord.Duration;
            moveStep = TypeViewModel.TrendVM.currentRecord.Duration;
            // Copied to a List so GetRange can cut the blocks. GetRange throws if the list is
            // shorter than a requested block, so the stored data must hold every block the chosen
            // options ask for.
            var samples = TypeViewModel.TrendVM.recodeData[ParamText].ToList();
            HaveSum = false;
            HaveMax = false;
            IsSumVisibel = Visibility.Collapsed;
            // Voltage and current get the neutral options and power gets the sum options. The
            // unbalance and frequency parameters get no options, so only the first block is loaded
            // for them.
            switch (ParamText)
            {
                case "Vrms":
                case "Arms":
                    OptionType = NeutralLineTypeOption[LType];
                    break;
                case "W":
                case "VAR":
                case "VA":
                    OptionType = SumLineTypeOption[LType];
                    HaveSum = true;
                    break;
                case "Uunb":
                case "Vunb":
                case "Aunb":
                case "Hz":
                    OptionType = new ObservableCollection<string>();
                    break;
                default:
                    OptionType = NormalLineTypeOption[LType];
                    break;
            }
            // L1 is loaded for every parameter. The Data, Max, Min and Avg keys are filled with
            // the same array so every key exists before RecalculateMaxMinAvg replaces them.
            paramData.Add("L1", samples.GetRange(0, dots).ToArray());
            paramData.Add("L1Data", paramData["L1"]);
            paramData.Add("L1Max", paramData["L1"]);
            paramData.Add("L1Min", paramData["L1"]);
            paramData.Add("L1Avg", paramData["L1"]);
            if (OptionType.Contains("L2"))
            {
                paramData.Add("L2", samples.GetRange(dots, dots).ToArray());
                paramData.Add("L2Data", paramData["L2"]);
                paramData.Add("L2Max", paramData["L2"]);
                paramData.Add("L2Min", paramData["L2"]);
                paramData.Add("L2Avg", paramData["L2"]);
            }
            if (OptionType.Contains("L3"))
            {
                paramData.Add("L3", samples.GetRange(dots * 2, dots).ToArray());
                paramData.Add("L3Data", paramData["L3"]);
                paramData.Add("L3Max", paramData["L3"]);
                paramData.Add("L3Min", paramData["L3"]);
                paramData.Add("L3Avg", paramData["L3"]);
            }
            // N and ∑ both live in the fourth block; no option list holds both, so at most one of
            // them is loaded.
            if (OptionType.Contains("N"))
            {
                paramData.Add("N", samples.GetRange(dots * 3, dots).ToArray());
                paramData.Add("NData", paramData["N"]);
                paramData.Add("NMax", paramData["N"]);
                paramData.Add("NMin", paramData["N"]);
                paramData.Add("NAvg", paramData["N"]);
            }
            else if (OptionType.Contains("∑"))
            {
                paramData.Add("∑", samples.GetRange(dots * 3, dots).ToArray());
                paramData.Add("∑Data", paramData["∑"]);
                paramData.Add("∑Max", paramData["∑"]);
                paramData.Add("∑Min", paramData["∑"]);
                paramData.Add("∑Avg", paramData["∑"]);
            }

            // The stored start time has no seconds, so ":00" is added to match the "yy/MM/dd
            // HH:mm:ss" format parsed elsewhere. EndTime starts equal, so no span is summed yet.
            StartTime = TypeViewModel.TrendVM.currentRecord.StartTime + ":00";
            EndTime = StartTime;
            param_type = PrecisionCalculator.para_type_list.Keys.Contains(ParamText) ? PrecisionCalculator.para_type_list[ParamText] : (byte)2;
            pow_precision = PrecisionCalculator.CalRecPowerDisPrecision(TypeViewModel.TrendVM.currentRecord.a_precision, TypeViewModel.TrendVM.currentRecord.v_precision);

            colors = TypeViewModel.TrendVM.mainViewModel.LineColors.Values.ToArray();
            // Starting readout entries; GenerateData clears Items and builds its own list, so
            // these show only until the first draw.
            Items = new ObservableCollection<ItemModel>()
            {
                new ItemModel(){CircleText="1",MainText="0.0V",Color=new SolidColorBrush(System.Windows.Media.Colors.Red)},
                new ItemModel(){CircleText="2",MainText="0.0V",Color=new SolidColorBrush(System.Windows.Media.Colors.Red)},
                new ItemModel(){CircleText="3",MainText="0.0V",Color=new SolidColorBrush(System.Windows.Media.Colors.Red)},
                new ItemModel(){CircleText="N",MainText="0.0V",Color=new SolidColorBrush(System.Windows.Media.Colors.Red)}
            };

            InitChart();
            NavBackCommand = new RelayCommand(NavBack);
            LeftMoveCommand = new RelayCommand(() => LeftMove());
            RightMoveCommand = new RelayCommand(() => RightMove());
            LeftBigMoveCommand = new RelayCommand<int>((v) => LeftMove(v));
            RightBigMoveCommand = new RelayCommand<int>((v) => RightMove(v));
            ZoomOutCommand = new RelayCommand(() => ZoomOut());
            ZoomInCommand = new RelayCommand(() => ZoomIn());
        }
        /// <summary>
        /// Builds an empty chart with no input bindings, adds both axes, sizes the buckets and
        /// window, then adds the cursor, so the cursor lands on the axis start set by
        /// ResetChartXLabel. Series are drawn here only for single-channel parameters; otherwise
        /// they appear with the first GenerateData call for a selected phase.
        /// </summary>
        private void InitChart()
        {
            CustomPlotController = new OxyPlot.PlotController();
            CustomPlotController.UnbindAll();
            PlotModel = new PlotModel
            {
                PlotMargins = new OxyThickness(50, 20, 50, 30),
                Background = OxyColors.White,
                PlotAreaBackground = OxyColors.White
            };
            // ResetChartXLabel overwrites Minimum and Maximum with the record's start and end in
            // Unix seconds, and replaces the tick steps and label formatter with values for the
            // chosen moveStep.
            xAxis = new FixedStartLinearAxis
            {
                Position = AxisPosition.Bottom,
                MajorStep = 10,   // 主刻度间隔
                MinorStep = 1,   // 次刻度间隔
                MajorTickSize = 2,
                MinorTickSize = 1,
                Title = null,
                FontSize = 12,
                AxislineColor = OxyColors.Black,
                // 网格线配置
                MajorGridlineColor = OxyColors.LightGray,  // 主网格线颜色
                MajorGridlineThickness = 1,                // 主网格线粗细
                MajorGridlineStyle = LineStyle.Solid,       // 主网格线样式
                MinorGridlineColor = OxyColors.LightGray,  // 次网格线颜色
                MinorGridlineThickness = 0.5,             // 次网格线粗细
                MinorGridlineStyle = LineStyle.Dash,         // 次网格线样式
                Minimum = 0,
                Maximum = BarMaxValue,
            };
            // Zoom and pan are off so that only GenerateData sets the range; the 0 to 2.2 range
            // lasts only until then.
            yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                MinorStep = Double.NaN,
                MajorTickSize = 1,
                MinorTickSize = 0,
                TicklineColor = OxyColors.Transparent,
                Title = null,
                AxislineColor = OxyColors.Black,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Key = "left",
                Minimum = 0,
                Maximum = 2.2,
                MinimumPadding = 0,
                MaximumPadding = 0,
                StartPosition = 0,
                EndPosition = 1
            };
            PlotModel.Axes.Add(xAxis);
            PlotModel.Axes.Add(yAxis);

            // GetMaxMoveStep must run first: ResetChartXLabel picks the window size and labels
            // from moveStep and re-buckets the data with it.
            GetMaxMoveStep();
            ResetChartXLabel();

            // Power parameters get a rectangle cursor over the first bucket, with zero height
            // until GenerateData copies the height of the bar beneath it.
            if (new string[] { "W", "VAR", "VA" }.Contains(ParamText))
            {
                rectangleAnnotation = new RectangleAnnotation
                {
                    MinimumX = xAxis.Minimum, // X坐标范围
                    MaximumX = xAxis.Minimum + moveStep,
                    MinimumY = 0, // Y坐标范围
                    MaximumY = 0,
                    Fill = OxyColors.Gray,    // 填充色
                    Stroke = OxyColors.White, // 边框色
                    StrokeThickness = LineThickness
                };
                // 添加到图形
                PlotModel.Annotations.Add(rectangleAnnotation);
            }
            else
            {
                // Other parameters get a vertical line cursor at the record start.
                xCurrent = new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,  // 垂直线
                    X = xAxis.Minimum, // X坐标值
                    Color = OxyColors.Black,
                    StrokeThickness = 1,    // 线宽
                    LineStyle = LineStyle.Solid // 实线
                };
                // 将参考线添加到图表
                PlotModel.Annotations.Add(xCurrent);
                xCurrent.X = MinValue;
            }
            // For example, with duration 1 s the window at one sample per bucket is 60 s wide.
            _originalXRange = duration * 60;
            // Without options there is nothing to select, so the single channel is drawn at once
            // from the L1 block.
            if (OptionType.Count() == 0)
            {
                GenerateData("L1");
            }
            // Shows only the 60-bucket window; the axis Minimum and Maximum still cover the whole
            // record, so later moves can scroll through it.
            xAxis.Zoom(MinValue, MaxValue);
        }

        /// <summary>
        /// Chooses a bucket width large enough that a 60-bucket window covers the record.
        /// loadSeconds is the record length from the stored start and end times, which are read to
        /// the minute.
        /// </summary>
        private void GetMaxMoveStep()
        {
            DateTime recordStart = DateTime.ParseExact(TypeViewModel.TrendVM.currentRecord.StartTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            DateTime recordEnd = DateTime.ParseExact(TypeViewModel.TrendVM.currentRecord.EndTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            int loadSeconds = (int)(recordEnd - recordStart).TotalSeconds;
            // 获取 moveStep 在 timeInterval 数组中的索引
            int idx = Array.IndexOf(Utils.timeInterval, moveStep);
            // Each pass increments idx and takes the entry at idx - 1, so moveStep is the entry
            // just before the new idx. The loop stops once loadSeconds / (moveStep × 60) is at
            // most 1, as with a 3600 s record and moveStep 60, or when idx reaches the array
            // length.
            while ((float)loadSeconds / (moveStep * 60) > 1F && idx < Utils.timeInterval.Length)
            {
                idx += 1;
                moveStep = Utils.timeInterval[idx - 1];
            }
        }

        /// <summary>
        /// Re-buckets the data for the current moveStep, then resets the visible window to the
        /// first 60 buckets from the record start and sets ticks and labels to match. Callers that
        /// want the cursor in view, such as Zoom, have to re-centre the window afterwards.
        /// </summary>
        private void ResetChartXLabel()
        {
            RecalculateMaxMinAvg();
            // DateTimeOffset.ParseExact with no offset in the text uses the local time zone, so
            // startSeconds is the Unix time of the local record start; the hour and day labels
            // convert back with LocalDateTime.
            long startSeconds = DateTimeOffset.ParseExact(TypeViewModel.TrendVM.currentRecord.StartTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture).ToUnixTimeSeconds();
            if (moveStep > duration)
            {
                HaveMax = true;
            }
            // Every case sets a window of 60 × moveStep seconds, for example 300 → 18000. A
            // moveStep not listed here leaves the window, steps and labels as they were.
            switch (moveStep)
            {
                case 1:
                    MinValue = startSeconds;
                    MaxValue = (MinValue + 60);
                    xAxis.MajorStep = 10;   // 主刻度间隔 
                    xAxis.MinorStep = 1;    // 次刻度间隔
                    // Labels show seconds within the minute: a value whose remainder by 60 is 15
                    // prints 15, and a whole minute prints 00.
                    xAxis.LabelFormatter = x => x == 0 || x % 60 == 0 ? "00" : (x % 60).ToString();
                    XUnit = "   s>";
                    break;
                case 5:
                    MinValue = startSeconds;
                    MaxValue = MinValue + 300;
                    xAxis.MajorStep = 60;   // 主刻度间隔 
                    xAxis.MinorStep = 5;    // 次刻度间隔
                    // Minute labels come from the Unix value itself, as its remainder by 3600
                    // divided by 60: a remainder of 1500 prints 25 and a whole hour prints 00.
                    // They apply no time zone, unlike the hour and day labels.
                    xAxis.LabelFormatter = x => x % 3600 == 0 ? "00" : x > 3600 ? Math.Floor(x % 3600 / 60).ToString("00") : Math.Floor(x / 60).ToString("00");
                    XUnit = " min>";
                    break;
                case 20:
                    MinValue = startSeconds;
                    MaxValue = MinValue + 1200;
                    xAxis.MajorStep = 300;   // 主刻度间隔 
                    xAxis.MinorStep = 20;    // 次刻度间隔
                    xAxis.LabelFormatter = x => x % 3600 == 0 ? "00" : x > 3600 ? Math.Floor(x % 3600 / 60).ToString("00") : Math.Floor(x / 60).ToString("00");
                    XUnit = " min>";
                    break;
                case 60:
                    MinValue = startSeconds;
                    MaxValue = MinValue + 3600;
                    xAxis.MajorStep = 600;   // 主刻度间隔 
                    xAxis.MinorStep = 60;    // 次刻度间隔
                    xAxis.LabelFormatter = x => x % 3600 == 0 ? "00" : x > 3600 ? Math.Floor(x % 3600 / 60).ToString("00") : Math.Floor(x / 60).ToString("00");
                    XUnit = " min>";
                    break;
                case 120:
                    MinValue = startSeconds;
                    MaxValue = MinValue + 7200;
                    xAxis.MajorStep = 3600;   // 主刻度间隔 
                    xAxis.MinorStep = 120;    // 次刻度间隔
                    // Hour labels convert each tick to local time, matching the local parse of the
                    // start time.
                    xAxis.LabelFormatter = x =>
                    {
                        DateTime dateTime2 = DateTimeOffset.FromUnixTimeSeconds((long)x).LocalDateTime;
                        return dateTime2.Hour.ToString("00");
                    };
                    XUnit = "hour>";
                    break;
                case 300:
                    MinValue = startSeconds;
                    MaxValue = MinValue + 18000;
                    xAxis.MajorStep = 3600;   // 主刻度间隔 
                    xAxis.MinorStep = 300;    // 次刻度间隔
                    xAxis.LabelFormatter = x =>
                    {
                        DateTime dateTime2 = DateTimeOffset.FromUnixTimeSeconds((long)x).LocalDateTime;
                        return dateTime2.Hour.ToString("00");
                    };
                    XUnit = "hour>";
                    break;
                case 600:
                    MinValue = startSeconds;
                    MaxValue = MinValue + 36000;
                    xAxis.MajorStep = 7200;   // 主刻度间隔 
                    xAxis.MinorStep = 600;    // 次刻度间隔
                    xAxis.LabelFormatter = x =>
                    {
                        DateTime dateTime2 = DateTimeOffset.FromUnixTimeSeconds((long)x).LocalDateTime;
                        return dateTime2.Hour.ToString("00");
                    };
                    XUnit = "hour>";
                    break;
                case 900:
                    MinValue = startSeconds;
                    MaxValue = MinValue + 54000;
                    xAxis.MajorStep = 10800;   // 主刻度间隔 
                    xAxis.MinorStep = 900;    // 次刻度间隔
                    xAxis.LabelFormatter = x =>
                    {
                        DateTime dateTime2 = DateTimeOffset.FromUnixTimeSeconds((long)x).LocalDateTime;
                        return dateTime2.Hour.ToString("00");
                    };
                    XUnit = "hour>";
                    break;
                case 3600:
                    MinValue = startSeconds;
                    MaxValue = MinValue + 216000;
                    xAxis.MajorStep = 86400;   // 主刻度间隔 
                    xAxis.MinorStep = 3600;    // 次刻度间隔
                    // With one-hour buckets the window spans 60 hours, so major ticks are daily
                    // and labelled with the local day of the month.
                    xAxis.LabelFormatter = x =>
                    {
                        DateTime dateTime2 = DateTimeOffset.FromUnixTimeSeconds((long)x).LocalDateTime;
                        return dateTime2.Day.ToString("00");
                    };
                    XUnit = "day>";
                    break;
            }
            BarMinValue = MinValue;
            // For example, with AllDots 100, duration 1 and moveStep 1, MinValue + 100 exceeds
            // MaxValue = MinValue + 60, so the axis ends at MinValue + 100; with AllDots 30 it
            // ends at MaxValue.
            BarMaxValue = MinValue + TypeViewModel.TrendVM.currentRecord.AllDots * duration < MaxValue ? MaxValue : MinValue + (TypeViewModel.TrendVM.currentRecord.AllDots * duration);
            xAxis.Maximum = BarMaxValue;
            xAxis.Minimum = MinValue;
            // Absolute limits stop OxyPlot from showing anything outside the record span.
            xAxis.AbsoluteMinimum = MinValue;
            xAxis.AbsoluteMaximum = BarMaxValue;
        }


        /// <summary>
        /// Only LineSeries are restyled; RectangleBarSeries keep the thickness they were created
        /// with. InvalidatePlot(true) makes OxyPlot redraw with the new look.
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
        /// Moves the cursor one bucket left. For line charts this needs at least one bucket between
        /// the cursor and the axis start, and the cursor must not sit in the last bucket before the
        /// axis end; for bar charts the cursor must be right of the axis start.
        /// </summary>
        private void LeftMove(int multiply = 1)
        {
            if (PlotModel.Series[0] is DataPointSeries && xCurrent.X > xAxis.Minimum && xCurrent.X - xAxis.Minimum >= moveStep && xCurrent.X <= xAxis.Maximum - moveStep)
            {
                // The clamp keeps the line on or after the axis start. getCurrentXYValue then
                // updates StartTime and the readout, and scrolls the window when the cursor
                // reaches its left edge.
                xCurrent.X = xCurrent.X - moveStep < xAxis.Minimum ? xAxis.Minimum : xCurrent.X - moveStep;
                getCurrentXYValue((long)xCurrent.X);
            }
            if (PlotModel.Series[0] is RectangleBarSeries && rectangleAnnotation.MinimumX > xAxis.Minimum && rectangleAnnotation.MinimumX <= xAxis.Maximum - moveStep)
            {
                var series = PlotModel.Series[0] as RectangleBarSeries;
                // annoStartX is the axis position of StartTime. In sum mode StartTime stays at the
                // sum's anchor, so the cursor cannot move left past it and the summed span never
                // turns negative.
                var anchorTime = DateTime.ParseExact(StartTime, "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                var recordStart = DateTime.ParseExact(TypeViewModel.TrendVM.currentRecord.StartTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                var annoStartX = (anchorTime - recordStart).TotalSeconds + xAxis.Minimum;
                if (IsClickSum)
                {
                    if (rectangleAnnotation.MinimumX > annoStartX)
                    {
                        rectangleAnnotation.MinimumX = rectangleAnnotation.MinimumX - moveStep < xAxis.Minimum ? xAxis.Minimum : rectangleAnnotation.MinimumX - moveStep;
                        rectangleAnnotation.MaximumX = rectangleAnnotation.MinimumX + moveStep;
                        // Bucket index of the new cursor position: MinimumX at axis start + 1200
                        // with moveStep 300 gives 4. The cursor takes that bar's Y0 and Y1 so it
                        // covers the bar exactly.
                        var idx = (int)((rectangleAnnotation.MinimumX - xAxis.Minimum) / moveStep);
                        rectangleAnnotation.MinimumY = series.Items[idx].Y0;
                        rectangleAnnotation.MaximumY = series.Items[idx].Y1;
                        // Redraws the shading from the anchor bucket to the cursor and recomputes
                        // the sum.
                        getSumXYValue();
                    }
                }
                else
                {
                    rectangleAnnotation.MinimumX = rectangleAnnotation.MinimumX - moveStep < xAxis.Minimum ? xAxis.Minimum : rectangleAnnotation.MinimumX - moveStep;
                    rectangleAnnotation.MaximumX = rectangleAnnotation.MinimumX + moveStep;
                    var idx = (int)((rectangleAnnotation.MinimumX - xAxis.Minimum) / moveStep);
                    rectangleAnnotation.MinimumY = series.Items[idx].Y0;
                    rectangleAnnotation.MaximumY = series.Items[idx].Y1;
                    // Outside sum mode the bucket under the cursor becomes the new StartTime, so a
                    // later sum starts here.
                    getCurrentXYValue((long)rectangleAnnotation.MinimumX);
                }
            }
        }
        /// <summary>
        /// Mirror of LeftMove: the cursor moves one bucket right while it stays before the axis end
        /// and before MinValue + AllDots × duration − moveStep. The bar branch compares MinimumX
        /// with Maximum − 1 rather than Maximum − moveStep.
        /// </summary>
        private void RightMove(int multiply = 1)
        {
            if (PlotModel.Series[0] is DataPointSeries && xCurrent.X >= xAxis.Minimum && xCurrent.X < xAxis.Maximum - moveStep && xCurrent.X < (MinValue + (TypeViewModel.TrendVM.currentRecord.AllDots * duration) - moveStep))
            {
                xCurrent.X = xCurrent.X + moveStep > xAxis.Maximum ? xAxis.Maximum : xCurrent.X + moveStep;
                getCurrentXYValue((int)xCurrent.X);
            }
            if (PlotModel.Series[0] is RectangleBarSeries && rectangleAnnotation.MinimumX >= xAxis.Minimum && rectangleAnnotation.MinimumX < xAxis.Maximum - 1 && rectangleAnnotation.MinimumX < (MinValue + (TypeViewModel.TrendVM.currentRecord.AllDots * duration) - moveStep))
            {
                var series = PlotModel.Series[0] as RectangleBarSeries;
                if (IsClickSum)
                {
                    // In sum mode StartTime is left alone, so moving right extends the shaded span
                    // by one bucket.
                    rectangleAnnotation.MinimumX = rectangleAnnotation.MinimumX + moveStep > xAxis.Maximum ? xAxis.Maximum : rectangleAnnotation.MinimumX + moveStep;
                    rectangleAnnotation.MaximumX = rectangleAnnotation.MinimumX + moveStep;
                    var idx = (int)((rectangleAnnotation.MinimumX - xAxis.Minimum) / moveStep);
                    rectangleAnnotation.MinimumY = series.Items[idx].Y0;
                    rectangleAnnotation.MaximumY = series.Items[idx].Y1;
                    getSumXYValue();
                }
                else
                {
                    rectangleAnnotation.MinimumX = rectangleAnnotation.MinimumX + moveStep > xAxis.Maximum ? xAxis.Maximum : rectangleAnnotation.MinimumX + moveStep;
                    rectangleAnnotation.MaximumX = rectangleAnnotation.MinimumX + moveStep;
                    var idx = (int)((rectangleAnnotation.MinimumX - xAxis.Minimum) / moveStep);
                    rectangleAnnotation.MinimumY = series.Items[idx].Y0;
                    rectangleAnnotation.MaximumY = series.Items[idx].Y1;
                    getCurrentXYValue((int)rectangleAnnotation.MinimumX);
                }
            }
        }

        /// <summary>
        /// Zooming out takes the next larger entry of Utils.timeInterval; at the last entry nothing
        /// happens. If moveStep is not in the array, IndexOf returns -1 and the first entry is
        /// tried.
        /// </summary>
        private void ZoomOut()
        {
            // 获取 moveStep 在 timeInterval 数组中的索引
            int idx = Array.IndexOf(Utils.timeInterval, moveStep);
            if (idx + 1 < Utils.timeInterval.Length)
            {
                int step = Utils.timeInterval[idx + 1];
                Zoom(step);
            }
        }

        /// <summary>
        /// Zooming in takes the next smaller entry; at the first entry, or when moveStep is not in
        /// the array, nothing happens.
        /// </summary>
        private void ZoomIn()
        {
            // 获取 moveStep 在 timeInterval 数组中的索引
            int idx = Array.IndexOf(Utils.timeInterval, moveStep);
            if (idx - 1 >= 0)
            {
                int step = Utils.timeInterval[idx - 1];
                Zoom(step);
            }
        }

        /// <summary>
        /// Changes the bucket width to step, rebuilds the buckets and window through
        /// ResetChartXLabel, snaps the cursor to the new bucket grid, centres the window on it and
        /// redraws the current selection. currentXRange is taken before ResetChartXLabel, so the
        /// checks use the window as it was.
        /// </summary>
        private void Zoom(int step)
        {
            if (xAxis != null)
            {
                int currentXRange = (int)(MaxValue - MinValue);
                DateTime recordStart = DateTime.ParseExact(TypeViewModel.TrendVM.currentRecord.StartTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                DateTime recordEnd = DateTime.ParseExact(TypeViewModel.TrendVM.currentRecord.EndTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                int loadSeconds = (int)(recordEnd - recordStart).TotalSeconds;

                // Zooming in is allowed only while the window is at least the
                // one-sample-per-bucket width and the new bucket is no shorter than a sample; a
                // bucket shorter than a sample would make CalculateFloatStepStatistics stop at
                // once and return empty arrays.
                if (step < moveStep)
                {
                    if (currentXRange >= _originalXRange && step >= duration)
                    {
                        moveStep = step;
                    }
                    else
                        return;
                }
                // Zooming out is allowed only while the window is shorter than the record and the
                // new bucket is longer than one sample.
                if (step > moveStep)
                {
                    if (currentXRange < loadSeconds && step > duration)
                    {
                        moveStep = step;
                    }
                    else
                        return;
                }
                // 更新坐标轴范围
                ResetChartXLabel();

                if (new string[] { "W", "VAR", "VA" }.Contains(ParamText))
                {
                    // Moves the rectangle down to the start of its bucket on the new grid: axis
                    // start + 1830 with moveStep 300 becomes axis start + 1800.
                    rectangleAnnotation.MinimumX -= (rectangleAnnotation.MinimumX - xAxis.Minimum) % moveStep;
                    rectangleAnnotation.MaximumX = rectangleAnnotation.MinimumX + moveStep;
                }
                else
                {
                    // 保留原点位置不变
                    if ((xCurrent.X - xAxis.Minimum) % moveStep != 0)
                    {
                        xCurrent.X -= (xCurrent.X - xAxis.Minimum) % moveStep;
                    }
                }
                // xrange is the new 60-bucket window width from ResetChartXLabel. Halving it as an
                // int truncates; 18000 gives 9000 on each side of the cursor.
                int xrange = (int)(MaxValue - MinValue);
                double cursorX = 0;
                if (new string[] { "W", "VAR", "VA" }.Contains(ParamText))
                {
                    // The right edge of the bar cursor, or the line cursor itself, becomes the
                    // centre of the new window.
                    cursorX = rectangleAnnotation.MaximumX; //保持原点位置不变
                }
                else
                {
                    cursorX = xCurrent.X; //保持原点位置不变
                }
                // A window that would start before the axis is slid right by the overshoot, and
                // one that would end after it is slid left; if the record is shorter than the
                // window, both shifts apply.
                double newMin = cursorX - xrange / 2;         //设置可视范围
                double newMax = cursorX + xrange / 2;
                // 边界检查
                if (newMin < xAxis.Minimum)
                {
                    double overshoot = xAxis.Minimum - newMin;
                    newMin = xAxis.Minimum;
                    newMax += overshoot;
                }
                if (newMax > xAxis.Maximum)
                {
                    double overshoot = newMax - xAxis.Maximum;
                    newMax = xAxis.Maximum;
                    newMin -= overshoot;
                }
                // xAxis.Zoom shows the range, and MinValue and MaxValue are set to match, so the
                // later cursor-follow code starts from the actual window.
                xAxis.Zoom(newMin, newMax);
                MinValue = newMin;
                MaxValue = newMax;
                PlotModel.InvalidatePlot(true);
                // Sum shading refers to the old bucket indexes and GenerateData removes it, so sum
                // mode ends here.
                IsClickSum = false;
                GenerateData(currentType);
            }
        }

        /// <summary>
        /// Rebuilds every loaded phase from its untouched Data array with moveStep / duration
        /// samples per bucket (300 / 60 = 5), so repeated zooms never compound. The tuple
        /// assignment stores the first-valid-sample series under the bare phase key, which is the
        /// one plotted. paramData is locked while the arrays are swapped.
        /// </summary>
        private void RecalculateMaxMinAvg()
        {
            lock (paramData)
            {
                (paramData["L1Avg"], paramData["L1Max"], paramData["L1Min"], paramData["L1"]) = CalculateFloatStepStatistics(paramData["L1Data"], (float)moveStep / duration);
                if (OptionType.Contains("L2"))
                    (paramData["L2Avg"], paramData["L2Max"], paramData["L2Min"], paramData["L2"]) = CalculateFloatStepStatistics(paramData["L2Data"], (float)moveStep / duration);
                if (OptionType.Contains("L3"))
                    (paramData["L3Avg"], paramData["L3Max"], paramData["L3Min"], paramData["L3"]) = CalculateFloatStepStatistics(paramData["L3Data"], (float)moveStep / duration);
                if (OptionType.Contains("N"))
                    (paramData["NAvg"], paramData["NMax"], paramData["NMin"], paramData["N"]) = CalculateFloatStepStatistics(paramData["NData"], (float)moveStep / duration);
                else if (OptionType.Contains("∑"))
                    (paramData["∑Avg"], paramData["∑Max"], paramData["∑Min"], paramData["∑"]) = CalculateFloatStepStatistics(paramData["∑Data"], (float)moveStep / duration);
            }
        }

        /// <summary>
        /// Splits data into buckets of step samples, where step may be fractional, and returns
        /// per-bucket averages, maxima, minima and first valid values, all of equal length. Samples
        /// that fail JudgeTrendReadDataValid for param_type are skipped. Null or empty data returns
        /// four empty arrays, and a step of zero or less throws.
        /// </summary>
        private (float[] averages, float[] maxValues, float[] minValues, float[] original) CalculateFloatStepStatistics(float[] data, float step)
        {
            if (data == null || data.Length == 0)
            {
                return (new float[0], new float[0], new float[0], new float[0]);
            }
            if (step <= 0)
            {
                throw new ArgumentException("步长必须大于0", nameof(step));
            }
            List<float> averages = new List<float>();
            List<float> maxValues = new List<float>();
            List<float> minValues = new List<float>();
            List<float> original = new List<float>();

            float currentPosition = 0;
            // Bucket boundaries are cut at whole indexes from a running float position. With step
            // 1.5 and 5 samples the cuts fall at 1, 3, 4 and 5, giving buckets of 1, 2, 1 and 1
            // samples. With a step below 1 the first cut is 0, so the loop breaks at once and
            // returns empty arrays.
            for (int i = 0; i < data.Length && currentPosition < data.Length;)
            {
                float nextPosition = currentPosition + step; // 计算下一个浮点数位置
                int nextIndex = (int)Math.Min(nextPosition, data.Length); // 实际取整后的索引
                if (nextIndex <= i) break; // 防止死循环（当step接近0时）
                // 遍历当前步长内的所有元素
                float sum = 0;
                float max = float.MinValue;
                float min = float.MaxValue;
                int count = 0;
                for (int j = i; j < nextIndex; j++)
                {
                    float currentData = data[j];
                    if (JudgeTrendReadDataValid(currentData, param_type))
                    {
                        // This is true only for the first valid sample in a bucket.
                        if (max == float.MinValue && min == float.MaxValue && count == 0)
                        {
                            original.Add(data[j]);
                        }
                        sum += currentData;                      // 计算平均值
                        if (currentData > max) max = currentData;       // 更新最大值
                        if (currentData < min) min = currentData;   // 更新最小值
                        count++;                                    // 有效数据
                    }
                }

                // 保存当前步长的结果
                if (count > 0)
                {
                    averages.Add(sum / count);
                    maxValues.Add(max);
                    minValues.Add(min);
                }
                else
                {
                    // A bucket with no valid sample still takes a slot, filled with 0, so bucket j
                    // stays at x = Min + j×moveStep in every result.
                    averages.Add(0);
                    maxValues.Add(0);
                    minValues.Add(0);
                    original.Add(0);
                }
                currentPosition = nextPosition;
                i = nextIndex;
            }
            return (averages.ToArray(), maxValues.ToArray(), minValues.ToArray(), original.ToArray());
        }

        #region 评估绘图

        /// <summary>
        /// Widens the observed min and max of the plotted data into a y range that depends on the
        /// parameter category, writing results back only for the handled categories. Voltage and
        /// current are rounded onto the record's precision grid; the others get fixed floors, caps
        /// and ratios. Categories not listed, such as phase angles, leave both values unchanged.
        /// </summary>
        private void JudgeTrendParaYpeak(byte para_type, byte[] aprecision, byte[] vprecision, byte line_num, byte l_no, ref float peak_max_data, ref float peak_min_data)
        {
            float _peak_max_data = 0;
            float _peak_min_data = 0;
            byte valid_flag = 1;
            switch (para_type)
            {
                case PrecisionCalculator.PARA_TYPE_VOLTAGE:
                    _peak_max_data = peak_max_data;
                    _peak_min_data = peak_min_data;
                    GetTrendVWavePeakY(l_no, line_num, ref _peak_max_data, ref _peak_min_data, vprecision);
                    valid_flag = 0;
                    break;
                case PrecisionCalculator.PARA_TYPE_CURRENT:
                    _peak_max_data = peak_max_data;
                    _peak_min_data = peak_min_data;
                    GetTrendAWavePeakY(l_no, line_num, ref _peak_max_data, ref _peak_min_data, aprecision);
                    valid_flag = 0;
                    break;
                // Percent: below 2 the range is 0 to 2; if 1.2 × max passes 1000 the top is capped
                // at 1000; otherwise the range is 0.8 × min to 1.2 × max, so 10 and 50 give 8 and
                // 60.
                case PrecisionCalculator.PARA_TYPE_PERCENT:
                    if (peak_max_data < 2)
                    {
                        _peak_max_data = 2f;
                        _peak_min_data = 0;
                    }
                    else if (peak_max_data * 1.2 > 1000)
                    {
                        _peak_max_data = 1000;
                        if (peak_min_data >= 1000)
                            _peak_min_data = 800;
                        else
                            _peak_min_data = peak_min_data * 0.8f;
                    }
                    else
                    {
                        _peak_max_data = peak_max_data * 1.2f;
                        _peak_min_data = peak_min_data * 0.8f;
                    }
                    valid_flag = 0;
                    break;
                // Factor uses the same floor of 0 to 2 but has no cap.
                case PrecisionCalculator.PARA_TYPE_FACTOR:
                    if (peak_max_data < 2)
                    {
                        _peak_max_data = 2f;
                        _peak_min_data = 0;
                    }
                    else
                    {
                        _peak_max_data = peak_max_data * 1.2f;
                        _peak_min_data = peak_min_data * 0.8f;
                    }
                    valid_flag = 0;
                    break;
                // Power factor is split by sign: all-positive ranges grow upward with a cap of
                // 32.768, all-negative ranges grow downward with a floor of -32.768, and mixed
                // ranges treat each end separately.
                case PrecisionCalculator.PARA_TYPE_PF:
                    if (peak_min_data > 0)      //最小值大于0
                    {
                        if (peak_max_data < 0.2f)
                        {
                            _peak_max_data = 0.2f;
                            _peak_min_data = 0;
                        }
                        else if ((peak_max_data * 1.2) > 32.768)
                        {
                            _peak_max_data = 32.768f;
                            if (peak_min_data > 32.768f)      //最小值大于32.768
                                _peak_min_data = 26.2144f;
                            else
                                _peak_min_data = peak_min_data * 0.8f;
                        }
                        else
                        {
                            _peak_max_data = peak_max_data * 1.2f;
                            _peak_min_data = peak_min_data * 0.8f;
                        }
                    }
                    else if (peak_max_data < 0)         //功率因数是-1到1  最大值小于0说明全为负值
                    {
                        if (peak_min_data > -0.2f)
                        {
                            _peak_max_data = 0;
                            _peak_min_data = -0.2f;
                        }
                        else if ((peak_min_data * 1.2) < -32.768)
                        {
                            _peak_min_data = -32.768f;
                            if (peak_max_data < -32.768f)     //最大值小于-32.768   
                                _peak_max_data = -26.2144f;
                            else
                                _peak_max_data = peak_max_data * 0.8f;
                        }
                        else
                        {
                            _peak_min_data = peak_min_data * 1.2f;
                            _peak_max_data = peak_max_data * 0.8f;
                        }
                    }
                    else
                    {
                        if (peak_max_data < 0.2f)
                        {
                            _peak_max_data = 0.2f;
                        }
                        else if ((peak_max_data * 1.2f) > 32.768f)
                        {
                            _peak_max_data = 32.768f;
                        }
                        else
                        {
                            _peak_max_data = peak_max_data * 1.2f;
                        }

                        // In the mixed case _peak_min_data still holds 0, so the first two
                        // branches give -0.2 and -32.768.
                        if (peak_min_data > -0.2f)
                        {
                            _peak_min_data -= 0.2f;
                        }
                        else if ((peak_min_data * 1.2) < -32.768)
                        {
                            _peak_min_data -= 32.768f;
                        }
                        else
                        {
                            _peak_min_data = peak_min_data * 1.2f;
                        }

                    }
                    valid_flag = 0;
                    break;
                // Frequency uses tighter ratios, so 49.8 to 50.2 becomes about 44.82 to 55.22;
                // below 2 the range is 0 to 2.
                case PrecisionCalculator.PARA_TYPE_FREQ:
                    if (peak_max_data < 2)
                    {
                        _peak_max_data = 2f;
                        _peak_min_data = 0;
                    }
                    else
                    {
                        _peak_max_data = peak_max_data * 1.1f;
                        _peak_min_data = peak_min_data * 0.9f;
                    }
                    valid_flag = 0;
                    break;
                default:
                    break;
            }

            if (valid_flag == 0)
            {
                peak_max_data = _peak_max_data;
                peak_min_data = _peak_min_data;
            }
        }

        /// <summary>
        /// Rounds a voltage range outward onto the record's voltage precision grid. With several
        /// lines it uses the highest precision index among them (for two lines indexes 0 and 2,
        /// skipping 1); with one line it uses index l_no. The top becomes 1.2 × max plus one grid
        /// step, at least two steps, made an even count; the bottom becomes 0.8 × min minus one
        /// step, truncated to an even count and never below 0.
        /// </summary>
        private void GetTrendVWavePeakY(byte l_no, byte line_num, ref float peak_max_data, ref float peak_min_data, byte[] vprecision)
        {
            byte best_preision_no = 0;
            float _peak_max_data = peak_max_data;
            float _peak_min_data = peak_min_data;
            float temp;
            if (line_num > 1)
            {
                for (byte no = 0; no <= line_num - 1; no++)
                {
                    if ((line_num == 2) && (no == 1))
                        no = (byte)(no + 1);
                    if ((vprecision[no]) > best_preision_no)
                        best_preision_no = vprecision[no];
                }
            }
            else
                best_preision_no = vprecision[l_no];
            //乘以1.2移动到 临界值之前	最大值取不小于0.1误差的值
            _peak_max_data = _peak_max_data * 1.2f;
            _peak_min_data = _peak_min_data * 0.8f;
            //最大值过滤
            temp = PrecisionCalculator.vratio_dif_precision_data[best_preision_no];
            if (_peak_max_data >= temp)
                temp = _peak_max_data;
            temp = temp + PrecisionCalculator.vratio_dif_precision_data[best_preision_no];
            // With a grid step of 1, a max of 230 becomes 276, then 277 after the added step, an
            // odd count rounded up to 278. A min of 220 becomes 176, then 175 after subtracting a
            // step, rounded down to 174.
            long units = (long)(temp / PrecisionCalculator.vratio_dif_precision_data[best_preision_no]);
            if (units % 2 != 0)
                units = units + 1;
            temp = units * PrecisionCalculator.vratio_dif_precision_data[best_preision_no];
            peak_max_data = temp;
            //最小值过滤
            if (_peak_min_data >= PrecisionCalculator.vratio_dif_precision_data[best_preision_no])
                temp = _peak_min_data - PrecisionCalculator.vratio_dif_precision_data[best_preision_no];
            else
                temp = 0;
            units = (long)(temp / PrecisionCalculator.vratio_dif_precision_data[best_preision_no]);
            if (units % 2 != 0)
                units = units - 1;
            temp = units * PrecisionCalculator.vratio_dif_precision_data[best_preision_no];
            peak_min_data = temp;
        }

        /// <summary>
        /// Same rounding as GetTrendVWavePeakY, but using the current precisions and the grid in
        /// clamp_dif_precision_data.
        /// </summary>
        private void GetTrendAWavePeakY(byte l_no, byte line_num, ref float peak_max_data, ref float peak_min_data, byte[] aprecision)
        {
            byte best_preision_no = 0;
            float _peak_max_data = peak_max_data;
            float _peak_min_data = peak_min_data;
            float temp;
            if (line_num > 1)
            {
                for (byte no = 0; no <= line_num - 1; no++)
                {
                    if ((line_num == 2) && (no == 1))
                        no = (byte)(no + 1);
                    if ((aprecision[no]) > best_preision_no)
                        best_preision_no = aprecision[no];
                }
            }
            else
                best_preision_no = aprecision[l_no];
            //乘以1.2移动到 临界值之前	最大值取不小于0.1误差的值
            _peak_max_data = _peak_max_data * 1.2f;
            _peak_min_data = _peak_min_data * 0.8f;
            //最大值过滤
            temp = PrecisionCalculator.clamp_dif_precision_data[best_preision_no];
            if (_peak_max_data >= temp)
                temp = _peak_max_data;
            temp = temp + PrecisionCalculator.clamp_dif_precision_data[best_preision_no];
            long units = (long)(temp / PrecisionCalculator.clamp_dif_precision_data[best_preision_no]);
            if (units % 2 != 0)
                units = units + 1;
            temp = units * PrecisionCalculator.clamp_dif_precision_data[best_preision_no];
            peak_max_data = temp;
            //最小值过滤
            if (_peak_min_data >= PrecisionCalculator.clamp_dif_precision_data[best_preision_no])
                temp = _peak_min_data - PrecisionCalculator.clamp_dif_precision_data[best_preision_no];
            else
                temp = 0;
            units = (long)(temp / PrecisionCalculator.clamp_dif_precision_data[best_preision_no]);
            if (units % 2 != 0)
                units = units - 1;
            temp = units * PrecisionCalculator.clamp_dif_precision_data[best_preision_no];
            peak_min_data = temp;
        }
        #endregion

        #region 功率计算
        /// <summary>
        /// Builds a power y range and its centre on the power precision grid. When both ends share
        /// a sign, the top becomes 2 × max − min so the data max sits on the centre line: on a grid
        /// of 1, 90 and 110 give 90 and 130 with centre 110. The ends are truncated to grid steps
        /// and made even, the top upward and the bottom downward. Mixed signs give a range
        /// symmetric about 0 from the larger magnitude, without grid rounding: -20 and 50 give -50
        /// and 50.
        /// </summary>
        private void CalTrendPowerPeakY(byte pow_precision_no, ref float peak_max_data, ref float peak_min_data, ref float peak_centre_data)
        {
            float _tem_peak_max_data, _tem_peak_min_data;   // 起始峰值
            float _peak_max_data = 0;
            float _peak_min_data = 0;
            float Value_Cen;
            _tem_peak_max_data = peak_max_data;
            _tem_peak_min_data = peak_min_data;
            if (((_tem_peak_min_data >= 0) && (_tem_peak_max_data >= 0)) || (_tem_peak_max_data < 0))
            {
                _peak_max_data = _tem_peak_max_data * 2 - _tem_peak_min_data;
                _peak_min_data = _tem_peak_min_data;
                long units = (long)(_peak_max_data / PrecisionCalculator.power_dif_precision_data[pow_precision_no]);
                if (units % 2 != 0)
                    units = units + 1;
                _peak_max_data = units * PrecisionCalculator.power_dif_precision_data[pow_precision_no];
                units = (long)(_peak_min_data / PrecisionCalculator.power_dif_precision_data[pow_precision_no]);
                if (units % 2 != 0)
                    units = units - 1;
                _peak_min_data = units * PrecisionCalculator.power_dif_precision_data[pow_precision_no];
                Value_Cen = (_peak_max_data + _peak_min_data) / 2;
            }
            else//符号不一致
            {
                Value_Cen = 0;
                if (Math.Abs(_tem_peak_max_data) >= Math.Abs(_tem_peak_min_data))
                {
                    _peak_max_data = _tem_peak_max_data;
                    _peak_min_data -= Math.Abs(_tem_peak_max_data);
                }
                else
                {
                    _peak_max_data = Math.Abs(_tem_peak_min_data);
                    _peak_min_data = _tem_peak_min_data;
                }
            }

            peak_max_data = _peak_max_data;
            peak_min_data = _peak_min_data;
            peak_centre_data = Value_Cen;
        }

        #endregion
        /// <summary>
        /// Reports whether one stored value lies in the valid range for its category; out-of-range
        /// values are left out of bucket statistics and power y ranges. Unknown categories accept
        /// every value, and NaN passes every check because comparisons with NaN are false.
        /// </summary>
        public bool JudgeTrendReadDataValid(float flo_data, byte para_type)
        {
            bool valid = true;

            switch (para_type)
            {
                case PrecisionCalculator.PARA_TYPE_VOLTAGE:
                    if ((flo_data < 0) || (flo_data > 9999000000000))
                        valid = false;
                    break;
                case PrecisionCalculator.PARA_TYPE_CURRENT:
                    if ((flo_data < 0F) || (flo_data > 9999000000))
                        valid = false;
                    break;
                case PrecisionCalculator.PARA_TYPE_PERCENT:
                    // Percent excludes 100 itself, so a reading of exactly 100 counts as invalid.
                    if ((flo_data < 0) || (flo_data >= 100))
                        valid = false;
                    break;
                case PrecisionCalculator.PARA_TYPE_FACTOR:
                    if (flo_data < 0)
                        valid = false;
                    break;
                case PrecisionCalculator.PARA_TYPE_PHASE:
                    if ((flo_data < -360) || (flo_data > 360))
                        valid = false;
                    break;
                case PrecisionCalculator.PARA_TYPE_PF:
                    if ((flo_data < -32.768) || (flo_data > 32.768))
                        valid = false;
                    break;
                case PrecisionCalculator.PARA_TYPE_FREQ:
                    if ((flo_data < 0) || (flo_data > 999.9))
                        valid = false;
                    break;
                case PrecisionCalculator.PARA_TYPE_W:
                    if ((flo_data < -9999000000000) || (flo_data > 9999000000000))
                        valid = false;
                    break;
                case PrecisionCalculator.PARA_TYPE_VAR:
                    if ((flo_data < -9999000000000) || (flo_data > 9999000000000))
                        valid = false;
                    break;
                case PrecisionCalculator.PARA_TYPE_VA:
                    if ((flo_data < 0) || (flo_data > 9999000000000))
                        valid = false;
                    break;
                default:
                    break;
            }

            return valid;
        }


        /// <summary>
        /// Min and max over the valid values only, or NaN for both when data is null, empty or has
        /// no valid value. GenerateData uses it on the raw power samples to size the bar chart.
        /// </summary>
        public (float min, float max) GetValidRangeWithContext(float[] data, byte para_type)
        {
            if (data == null || data.Length == 0)
                return (float.NaN, float.NaN);

            float min = float.MaxValue;
            float max = float.MinValue;
            bool hasValid = false;

            for (int i = 0; i < data.Length; i++)
            {
                if (JudgeTrendReadDataValid(data[i], para_type))
                {
                    if (!hasValid)
                    {
                        min = data[i];
                        max = data[i];
                        hasValid = true;
                    }
                    else
                    {
                        if (data[i] < min) min = data[i];
                        if (data[i] > max) max = data[i];
                    }
                }
            }

            return hasValid ? (min, max) : (float.NaN, float.NaN);
        }
        /// <summary>
        /// Redraws the chart for one selection: a single phase, ∑, or a combined view expanded into
        /// its phases. For each phase it picks a colour, writes a readout from the first bucket,
        /// and adds bars for power parameters or lines otherwise; then it sets the y range, adds
        /// three y labels and refreshes the readout at the cursor. Items and Series are cleared and
        /// rebuilt together so their indexes stay aligned.
        /// </summary>
        public void GenerateData(string type)
        {
            currentType = type;
            PlotModel.Series.Clear();
            Items.Clear();
            // Only annotation 0, the cursor, is kept, so any sum shading is cleared before the
            // series is redrawn.
            while (PlotModel.Annotations.Count >= 2)
            {
                PlotModel.Annotations.RemoveAt(PlotModel.Annotations.Count - 1);
            }
            float maxValue = float.NaN;
            float minValue = float.NaN;
            string[] groupsType = new string[] { type };
            // The default readout label is the digits of the name: "L2" gives "2", while "N" and
            // "∑" give an empty string.
            string[] circleText = new string[] { Regex.Replace(type, @"\D", "") };
            switch (type)
            {
                case "2L":
                    groupsType = new string[] { "L1", "L3" };
                    circleText = new string[] { "1", "3" };
                    break;
                case "3L":
                    groupsType = new string[] { "L1", "L2", "L3" };
                    circleText = new string[] { "1", "2", "3" };
                    break;
                case "4L":
                    groupsType = new string[] { "L1", "L2", "L3", "N" };
                    circleText = new string[] { "1", "2", "3", "N" };
                    break;
                default:
                    break;
            }
            float peak_max_data = float.NaN;
            float peak_min_data = float.NaN;
            float peak_centre_data = float.NaN;

            // l_no is the line index for a single phase or ∑ and 0 for combined views. line_num is
            // the number of drawn phases, which lets the precision helpers choose between one
            // line's precision and the best of several.
            byte l_no = new string[] { "L1", "L2", "L3", "N", "∑" }.Contains(type) ? PrecisionCalculator.lineIndex[type] : (byte)0;
            byte line_num = new string[] { "L1", "L2", "L3", "N" }.Contains(type) ? (byte)1 : (byte)groupsType.Length;
            for (int i = 0; i < groupsType.Length; i++)
            {
                var color = colors[ColType[groupsType[i]]];
                // Single-channel parameters use colors[2], or colors[7] for power.
                if (OptionType.Count == 0)
                {
                    color = colors[2];
                    if (new string[] { "W", "VAR", "VA" }.Contains(ParamText))
                    {
                        color = colors[7];
                    }
                }
                // Current-type parameters, whose names start with "A", and "KF" shift into the
                // upper half of the palette: L2 uses colors[5]. This overrides the single-channel
                // colour as well, so Aunb uses colors[4].
                if (ParamText.IndexOf("A") == 0 || ParamText == "KF")
                {
                    color = colors[ColType[groupsType[i]] + 4];
                }
                SolidColorBrush brush = new SolidColorBrush(color);
                OxyColor oxyColor = OxyColor.FromArgb(color.A, color.R, color.G, color.B);
                // The plotted series holds the first valid sample of each bucket, so the readout
                // built here shows bucket 0.
                var data = paramData[groupsType[i]];
                string dataString = "";
                // Readouts are formatted by category: power on ∑ uses pow_precision[3] and other
                // lines use their own index from lineIndex.
                if (param_type == PrecisionCalculator.PARA_TYPE_W || param_type == PrecisionCalculator.PARA_TYPE_VAR || param_type == PrecisionCalculator.PARA_TYPE_VA)
                {
                    if (groupsType[i] == "∑")
                        dataString = PrecisionCalculator.PowerDataToStr(param_type, pow_precision[3], data[0], 1);
                    else
                        dataString = PrecisionCalculator.PowerDataToStr(param_type, pow_precision[PrecisionCalculator.lineIndex[groupsType[i]]], data[0], 1);
                }
                else if (param_type == PrecisionCalculator.PARA_TYPE_CURRENT)
                {
                    dataString = PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[groupsType[i]], data[0], 1, 1, TypeViewModel.TrendVM.currentRecord.a_precision);
                }
                else if (param_type == PrecisionCalculator.PARA_TYPE_VOLTAGE)
                {
                    dataString = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[groupsType[i]], data[0], 1, 1, TypeViewModel.TrendVM.currentRecord.v_precision);
                }
                else
                {
                    dataString = PrecisionCalculator.TestDataToString(param_type, data[0]);
                    if (param_type == PrecisionCalculator.PARA_TYPE_PERCENT)
                    {
                        dataString += "%";
                    }
                    if (param_type == PrecisionCalculator.PARA_TYPE_FREQ)
                    {
                        dataString += "Hz";
                    }
                }
                // A lone series needs no badge, so its entry gets no label and a transparent
                // colour.
                if (groupsType.Length == 1)
                {
                    Items.Add(new ItemModel() { CircleText = "", MainText = dataString, Color = new SolidColorBrush(System.Windows.Media.Colors.Transparent) });
                }
                else
                {
                    Items.Add(new ItemModel() { CircleText = circleText[i], MainText = dataString, Color = brush });
                }


                // Power is drawn as bars, one phase per call. The y range comes from the raw
                // samples, not the buckets; positive values are padded by 10% (50 and 200 become
                // 45 and 220) before CalTrendPowerPeakY shapes the range.
                if (new string[] { "W", "VAR", "VA" }.Contains(ParamText))
                {
                    var result = GetValidRangeWithContext(paramData[groupsType[i] + "Data"], param_type);
                    minValue = result.min;
                    maxValue = result.max;
                    peak_max_data = maxValue;
                    peak_min_data = minValue;
                    if (peak_max_data > 0)
                        peak_max_data = peak_max_data + peak_max_data * 0.1f;
                    else
                        peak_max_data = peak_max_data - peak_max_data * 0.1f;
                    if (peak_min_data > 0)
                        peak_min_data = peak_min_data - peak_min_data * 0.1f;
                    else
                        peak_min_data = peak_min_data + peak_min_data * 0.1f;

                    CalTrendPowerPeakY(pow_precision[l_no], ref peak_max_data, ref peak_min_data, ref peak_centre_data);
                    var plotPoints = new RectangleBarSeries
                    {
                        Title = groupsType[i],
                        FillColor = oxyColor,
                        StrokeColor = OxyColors.White,
                        StrokeThickness = LineThickness,
                        YAxisKey = "left"
                    };
                    // With IsClickMax the bars show each bucket's maximum, and the title gains the
                    // Max suffix so getCurrentXYValue reads the same array.
                    if (IsClickMax)
                    {
                        data = paramData[groupsType[i] + "Max"];
                        plotPoints.Title = groupsType[i] + "Max";
                    }
                    // Bar j spans Min + j × moveStep to one step later, rising from 0 for positive
                    // values and hanging below 0 for negative ones.
                    for (int j = 0; j < data.Length; j++)
                    {
                        float p = data[j];
                        double l = j * moveStep + xAxis.Minimum;
                        double r = l + moveStep;
                        if (p >= 0)
                            plotPoints.Items.Add(new RectangleBarItem { X0 = l, X1 = r, Y0 = 0, Y1 = p });
                        else
                            plotPoints.Items.Add(new RectangleBarItem { X0 = l, X1 = r, Y0 = p, Y1 = 0 });
                    }
                    PlotModel.Series.Add(plotPoints);
                    // The cursor rectangle copies the height of the bar beneath it so it outlines
                    // that bar; its bucket index has to fall inside the new bar list.
                    var idx = (int)((rectangleAnnotation.MinimumX - xAxis.Minimum) / moveStep);
                    rectangleAnnotation.MinimumY = plotPoints.Items[idx].Y0;
                    rectangleAnnotation.MaximumY = plotPoints.Items[idx].Y1;
                }
                else
                {
                    // Other parameters are drawn as lines, with each point at the left edge of its
                    // bucket; the two grey series carry the Max and Min envelope.
                    var plotPoints = new LineSeries
                    {
                        Title = groupsType[i],
                        Color = oxyColor,
                        StrokeThickness = LineThickness,
                        MarkerSize = ShowDataPoints ? 4 : 0,
                        MarkerType = ShowDataPoints ? MarkerType.Circle : MarkerType.None,
                        MarkerStroke = oxyColor,
                        MarkerFill = OxyColor.FromAColor(100, oxyColor),
                        YAxisKey = "left"
                    };
                    var maxPointSeries = new LineSeries
                    {
                        Title = groupsType[i] + "Max",
                        Color = OxyColors.Gray,
                        StrokeThickness = LineThickness,
                        MarkerSize = 0,
                        YAxisKey = "left"
                    };
                    var minPointSeries = new LineSeries
                    {
                        Title = groupsType[i] + "Min",
                        Color = OxyColors.Gray,
                        StrokeThickness = LineThickness,
                        MarkerSize = 0,
                        YAxisKey = "left"
                    };
                    // With IsClickMax the main line shows bucket averages.
                    if (IsClickMax)
                    {
                        data = paramData[groupsType[i] + "Avg"];
                        plotPoints.Title = groupsType[i] + "Avg";
                    }
                    for (int j = 0; j < data.Length; j++)
                    {
                        float p = data[j];
                        double x = j * moveStep + xAxis.Minimum;
                        plotPoints.Points.Add(new DataPoint(x, p));
                        // The envelope is drawn only for a single phase; with several phases
                        // IsClickMax draws just the Avg lines.
                        if (groupsType.Length == 1 && IsClickMax)
                        {
                            maxPointSeries.Points.Add(new DataPoint(x, paramData[groupsType[i] + "Max"][j]));
                            minPointSeries.Points.Add(new DataPoint(x, paramData[groupsType[i] + "Min"][j]));
                        }
                        // The y range tracks every plotted point across all phases; the NaN start
                        // lets the first point set both ends.
                        if (p > maxValue || float.IsNaN(maxValue))
                            maxValue = p;
                        if (p < minValue || float.IsNaN(minValue))
                            minValue = p;
                    }
                    // The envelope series are added before the Avg line, giving the order Max,
                    // Min, Avg. The two blank entries make three Items, and getCurrentXYValue
                    // writes Min to Items[0], Avg to Items[1] and Max to Items[2].
                    if (groupsType.Length == 1 && IsClickMax)
                    {
                        PlotModel.Series.Add(maxPointSeries);
                        PlotModel.Series.Add(minPointSeries);
                        Items.Add(new ItemModel() { CircleText = "", MainText = "", Color = new SolidColorBrush(System.Windows.Media.Colors.Transparent) });
                        Items.Add(new ItemModel() { CircleText = "", MainText = "", Color = new SolidColorBrush(System.Windows.Media.Colors.Transparent) });
                    }
                    PlotModel.Series.Add(plotPoints);
                }
            }
            // Non-power ranges are shaped by category, padded by 10% and centred on their
            // midpoint; the power range and centre already came from CalTrendPowerPeakY inside the
            // loop.
            if (!new string[] { "W", "VAR", "VA" }.Contains(ParamText))
            {
                peak_max_data = maxValue;
                peak_min_data = minValue;
                JudgeTrendParaYpeak(param_type, TypeViewModel.TrendVM.currentRecord.a_precision, TypeViewModel.TrendVM.currentRecord.v_precision, line_num, l_no, ref peak_max_data, ref peak_min_data);
                if (peak_max_data > 0)
                    peak_max_data = peak_max_data + peak_max_data * 0.1f;
                else
                    peak_max_data = peak_max_data - peak_max_data * 0.1f;
                if (peak_min_data > 0)
                    peak_min_data = peak_min_data - peak_min_data * 0.1f;
                else
                    peak_min_data = peak_min_data + peak_min_data * 0.1f;
                peak_centre_data = (peak_max_data + peak_min_data) / 2;
            }
            yAxis.Maximum = peak_max_data;
            yAxis.Minimum = peak_min_data;
            //(max - min) 为 0或者max+min为0       设置为自动  否则除以0会出问题
            if (peak_max_data != 0 || peak_min_data != 0)
                yAxis.MajorStep = Math.Abs(yAxis.Maximum - yAxis.Minimum) / 100;
            else
                yAxis.MajorStep = double.NaN;

            // Texts for the bottom, centre and top of the y axis, formatted like the readouts.
            string max_text = "";
            string min_text = "";
            string cent_text = "";
            if (param_type == PrecisionCalculator.PARA_TYPE_W || param_type == PrecisionCalculator.PARA_TYPE_VAR || param_type == PrecisionCalculator.PARA_TYPE_VA)
            {
                max_text = PrecisionCalculator.PowerDataToStr(param_type, pow_precision[l_no], peak_max_data, 1);
                min_text = PrecisionCalculator.PowerDataToStr(param_type, pow_precision[l_no], peak_min_data, 1);
                cent_text = PrecisionCalculator.PowerDataToStr(param_type, pow_precision[l_no], peak_centre_data, 1);
            }
            else if (param_type == PrecisionCalculator.PARA_TYPE_CURRENT)
            {
                max_text = PrecisionCalculator.CurrentDataToStr(l_no, peak_max_data, 1, line_num, TypeViewModel.TrendVM.currentRecord.a_precision);
                min_text = PrecisionCalculator.CurrentDataToStr(l_no, peak_min_data, 1, line_num, TypeViewModel.TrendVM.currentRecord.a_precision);
                cent_text = PrecisionCalculator.CurrentDataToStr(l_no, peak_centre_data, 1, line_num, TypeViewModel.TrendVM.currentRecord.a_precision);

            }
            else if (param_type == PrecisionCalculator.PARA_TYPE_VOLTAGE)
            {
                max_text = PrecisionCalculator.VoltageDataToStr(l_no, peak_max_data, 1, line_num, TypeViewModel.TrendVM.currentRecord.v_precision);
                min_text = PrecisionCalculator.VoltageDataToStr(l_no, peak_min_data, 1, line_num, TypeViewModel.TrendVM.currentRecord.v_precision);
                cent_text = PrecisionCalculator.VoltageDataToStr(l_no, peak_centre_data, 1, line_num, TypeViewModel.TrendVM.currentRecord.v_precision);

            }
            else
            {
                max_text = PrecisionCalculator.TestDataToString(param_type, peak_max_data);
                min_text = PrecisionCalculator.TestDataToString(param_type, peak_min_data);
                cent_text = PrecisionCalculator.TestDataToString(param_type, peak_centre_data);
                if (param_type == PrecisionCalculator.PARA_TYPE_PERCENT)
                {
                    max_text += "%";
                    min_text += "%";
                    cent_text += "%";
                }
                if (param_type == PrecisionCalculator.PARA_TYPE_FREQ)
                {
                    max_text += "Hz";
                    min_text += "Hz";
                    cent_text += "Hz";
                }
            }

            double? minLable = null;
            // With MajorStep set to one hundredth of the range, ticks are numbered from the first
            // value the formatter receives, which is kept in minLable. Only ticks 0, 50 and 99 get
            // text and the rest stay unlabelled. Each GenerateData call installs a new formatter
            // with a fresh minLable.
            yAxis.LabelFormatter = (value) =>
            {
                if (minLable == null)
                {
                    minLable = value;
                }
                int valueIndex = (int)Math.Round((value - (double)minLable) / yAxis.MajorStep);
                return valueIndex == 0 ? min_text : (valueIndex == 99 ? max_text : (valueIndex == 50 ? cent_text : null));
            };

            // Refreshes the readout at the cursor; in sum mode getSumXYValue rebuilds the shading
            // removed at the top of this method.
            if (new string[] { "W", "VAR", "VA" }.Contains(ParamText))
            {
                if (IsClickSum)
                {
                    getSumXYValue();
                }
                else
                {
                    getCurrentXYValue((long)rectangleAnnotation.MinimumX);
                }
            }
            else
            {
                getCurrentXYValue((long)xCurrent.X);
            }
            PlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Shows the values of bucket idx under cursor position v: it sets StartTime to that
        /// bucket's time, writes each series' value into its Items entry, and scrolls the window
        /// when the cursor reaches an edge. For example, v at axis start + 1500 with moveStep 300
        /// gives idx 5 and a StartTime 25 minutes after the record start.
        /// </summary>
        private void getCurrentXYValue(long v)
        {
            int idx = (int)((v - xAxis.Minimum) / moveStep);
            DateTime recordStart = DateTime.ParseExact(TypeViewModel.TrendVM.currentRecord.StartTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            DateTime newTime = recordStart.AddSeconds(moveStep * idx);
            this.StartTime = newTime.ToString("yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            for (int i = 0; i < PlotModel.Series.Count; i++)
            {
                string seriesTitle = PlotModel.Series[i].Title;
                // Series titles are paramData keys ("L1", "L1Max", "L1Avg" and so on), so each
                // series reads the array it was drawn from; the phase name without its suffix is
                // needed for lineIndex.
                var data = paramData[seriesTitle];
                string phase = seriesTitle;
                if (IsClickMax)
                {
                    phase = phase.Replace("Avg", "").Replace("Max", "").Replace("Min", "");
                }

                string dataString = "";

                if (param_type == PrecisionCalculator.PARA_TYPE_W || param_type == PrecisionCalculator.PARA_TYPE_VAR || param_type == PrecisionCalculator.PARA_TYPE_VA)
                {
                    if (phase == "∑")
                        dataString = PrecisionCalculator.PowerDataToStr(param_type, 0, data[idx], 1);
                    else
                        dataString = PrecisionCalculator.PowerDataToStr(param_type, pow_precision[PrecisionCalculator.lineIndex[phase]], data[idx], 1);
                }
                else if (param_type == PrecisionCalculator.PARA_TYPE_CURRENT)
                {
                    dataString = PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[phase], data[idx], 1, 1, TypeViewModel.TrendVM.currentRecord.a_precision);
                }
                else if (param_type == PrecisionCalculator.PARA_TYPE_VOLTAGE)
                {
                    dataString = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[phase], data[idx], 1, 1, TypeViewModel.TrendVM.currentRecord.v_precision);
                }
                else
                {
                    dataString = PrecisionCalculator.TestDataToString(param_type, data[idx]);
                    if (param_type == PrecisionCalculator.PARA_TYPE_PERCENT)
                    {
                        dataString += "%";
                    }
                    if (param_type == PrecisionCalculator.PARA_TYPE_FREQ)
                    {
                        dataString += "Hz";
                    }
                }
                if (IsClickMax)
                {
                    if (seriesTitle.Contains("Avg"))
                    {
                        // One channel shows Min, Avg, Max in items 0 to 2; with several channels
                        // only the Avg series are drawn, each with its own item.
                        Items[new string[] { "2L", "3L", "4L" }.Contains(currentType) ? i : 1].MainText = dataString;
                    }
                    else if (seriesTitle.Contains("Min"))
                    {
                        // Min gets a trailing ≤ and Max a leading ≤, so the three entries read min
                        // ≤ avg ≤ max.
                        Items[0].MainText = dataString + "≤";
                    }
                    else if (seriesTitle.Contains("Max"))
                    {
                        // For power, IsClickMax draws only the Max bars, whose entry sits at the
                        // series' own index.
                        if (param_type == PrecisionCalculator.PARA_TYPE_W || param_type == PrecisionCalculator.PARA_TYPE_VAR || param_type == PrecisionCalculator.PARA_TYPE_VA)
                        {
                            Items[i].MainText = dataString;
                        }
                        else
                        {
                            Items[2].MainText = "≤" + dataString;
                        }
                    }
                    else
                    {
                        Items[i].MainText = dataString;
                    }
                }
                else
                {
                    Items[i].MainText = dataString;
                }
            }
            // ActualMinimum and ActualMaximum are the visible edges after the last xAxis.Zoom.
            var startTime = xAxis.ActualMinimum;
            var endTime = xAxis.ActualMaximum;
            var halfTime = (endTime - startTime) / 2;

            // When the cursor lands exactly on the left visible edge and at least one bucket lies
            // before it, the window slides left by half its width, or only to the axis start if
            // that is closer. With a 3600 s window, a 1800 s slide leaves the cursor mid-window.
            if (Math.Abs(v - startTime) == 0 && v > xAxis.Minimum && v - xAxis.Minimum >= moveStep)
            {
                if ((startTime - halfTime) < xAxis.Minimum)
                {
                    MaxValue = endTime - (startTime - xAxis.Minimum);
                    MinValue = startTime - (startTime - xAxis.Minimum);
                }
                else
                {
                    MinValue = startTime - halfTime;
                    MaxValue = endTime - halfTime;
                }
                xAxis.Zoom(MinValue, MaxValue);
            }
            else if (Math.Abs(endTime - v) <= 0 && v < xAxis.Maximum && xAxis.Maximum - v >= moveStep)
            {
                // The right edge works the same way, sliding right by half a window or only up to
                // the axis end.
                if ((endTime + halfTime) > xAxis.Maximum)
                {
                    MaxValue = endTime + (xAxis.Maximum - endTime);
                    MinValue = startTime + (xAxis.Maximum - endTime);
                }
                else
                {
                    MinValue = startTime + halfTime;
                    MaxValue = endTime + halfTime;
                }
                xAxis.Zoom(MinValue, MaxValue);
            }
            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Shades and sums the span from the anchor bucket at StartTime (idx1) to the cursor bucket
        /// (idx2). Bars idx1 to idx2 − 1 get grey rectangle annotations, since the cursor rectangle
        /// already covers idx2. Items[0] then shows the summed energy.
        /// </summary>
        public void getSumXYValue()
        {
            // Old shading is removed first so a shorter span leaves no stale rectangles;
            // annotation 0, the cursor, stays.
            while (PlotModel.Annotations.Count >= 2)
            {
                PlotModel.Annotations.RemoveAt(PlotModel.Annotations.Count - 1);
            }

            var anchorTime = DateTime.ParseExact(StartTime, "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            var recordStart = DateTime.ParseExact(TypeViewModel.TrendVM.currentRecord.StartTime + ":00", "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            // The cast applies to TotalSeconds before the division, so idx1 is a whole bucket
            // index.
            var idx1 = (int)(anchorTime - recordStart).TotalSeconds / moveStep;
            var xValue = (int)rectangleAnnotation.MinimumX;
            var idx2 = (xValue - (int)xAxis.Minimum) / moveStep;
            // Shading needs the cursor right of the axis start; if idx1 is not below idx2, the
            // loop adds nothing.
            if (PlotModel.Series[0] is RectangleBarSeries && xValue > xAxis.Minimum)
            {
                var series = PlotModel.Series[0] as RectangleBarSeries;
                for (int i = idx2 - 1; i >= idx1; i--)
                {
                    var annotation = new RectangleAnnotation
                    {
                        MinimumX = i * moveStep + xAxis.Minimum, // X坐标范围
                        MaximumX = (i + 1) * moveStep + xAxis.Minimum,
                        MinimumY = series.Items[i].Y0, // Y坐标范围
                        MaximumY = series.Items[i].Y1,
                        Fill = OxyColors.Gray,    // 填充色
                        Stroke = OxyColors.White, // 边框色
                        StrokeThickness = LineThickness
                    };

                    // 添加到图形
                    PlotModel.Annotations.Add(annotation);
                }
            }
            // 更新时间显示
            // EndTime marks the end of the cursor bucket, which is one step past its start, hence
            // idx2 + 1.
            DateTime newTime = recordStart.AddSeconds(moveStep * (idx2 + 1));
            this.EndTime = newTime.ToString("yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);

            #region 计算总和
            // The series title minus any Max suffix names the raw samples, so the sum uses every
            // sample rather than the bucket maxima shown as bars.
            var paramDataKey = PlotModel.Series[0].Title.Replace("Avg", "").Replace("Max", "").Replace("Min", "") + "Data";
            var data = paramData[paramDataKey];
            // 计算idx2在秒数上是相当于几个点，做计算意义
            // The samples per bucket may be fractional (900 s over 600 s is 1.5), as in
            // CalculateFloatStepStatistics, and the last bucket can end past the data.
            var endSample = Math.Min((int)((idx2 + 1) * ((float)moveStep / duration)), data.Length);
            var firstSample = (int)(idx1 * ((float)moveStep / duration));
            float sum = 0;
            // Each sample counts for duration / 3600 hours. With duration 60, moveStep 300, idx1 2
            // and idx2 4 there are 5 samples per bucket, so samples 10 to 24 are added, each
            // weighted 1/60.
            for (int i = firstSample; i < endSample; i++)
            {
                sum += data[i] * (duration / 3600.0f);
            }
            // Formatted with power precision index 0, with "h" appended to the unit.
            string dataString = PrecisionCalculator.PowerDataToStr(param_type, 0, sum, 1) + "h";
            #endregion
            Items[0].MainText = dataString;
            var startTime = xAxis.ActualMinimum;
            var endTime = xAxis.ActualMaximum;
            var halfTime = (endTime - startTime) / 2;

            // Same edge scrolling as getCurrentXYValue, except that no full bucket of room beyond
            // the edge is required.
            if (Math.Abs(xValue - startTime) == 0 && xValue > xAxis.Minimum)
            {
                if ((startTime - halfTime) < xAxis.Minimum)
                {
                    MaxValue = endTime - (startTime - xAxis.Minimum);
                    MinValue = startTime - (startTime - xAxis.Minimum);
                }
                else
                {
                    MinValue = startTime - halfTime;
                    MaxValue = endTime - halfTime;
                }
                xAxis.Zoom(MinValue, MaxValue);
            }
            else if (Math.Abs(endTime - xValue) <= 0 && xValue < xAxis.Maximum)
            {
                if ((endTime + halfTime) > xAxis.Maximum)
                {
                    MaxValue = endTime + (xAxis.Maximum - endTime);
                    MinValue = startTime + (xAxis.Maximum - endTime);
                }
                else
                {
                    MinValue = startTime + halfTime;
                    MaxValue = endTime + halfTime;
                }
                xAxis.Zoom(MinValue, MaxValue);
            }
            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Drops the sum shading and falls back to the one-bucket readout at the bar cursor, which
        /// also moves StartTime there. It needs rectangleAnnotation, which exists only for W, VAR
        /// and VA.
        /// </summary>
        public void clearSum()
        {
            while (PlotModel.Annotations.Count >= 2)
            {
                PlotModel.Annotations.RemoveAt(PlotModel.Annotations.Count - 1);
            }
            getCurrentXYValue((long)rectangleAnnotation.MinimumX);
        }
        /// <summary>
        /// Goes back by running the parent TypeViewModel's own back command.
        /// </summary>
        private void NavBack()
        {
            TypeViewModel.NavBackCommand.Execute(null);
        }
        public void Dispose()
        {

        }

        /// <summary>
        /// Drops the references held by the chart; afterwards PlotModel, paramData, Items and
        /// TypeViewModel are null, so no other member that uses them may be called.
        /// </summary>
        public void Cleanup()
        {
            TypeViewModel = null;
            colors = null;
            _optionType = null;
            paramData?.Clear();
            paramData = null;
            Items?.Clear();
            Items = null;
            if (PlotModel != null)
            {
                PlotModel.Series.Clear();
                PlotModel.Axes.Clear();
                PlotModel.Annotations.Clear();
                PlotModel = null;
            }
            CustomPlotController = null;
        }
    }

}
