/*
 * Shows one recorded inrush capture as an OxyPlot chart with a movable vertical cursor, a readout
 * of the values under that cursor, and save and CSV export actions. The constructor builds the
 * three axes and the two base annotations once. GenerateData then rebuilds every series, legend
 * item, extra annotation and y-range from shared window state: MinValue, MaxValue, moveStep,
 * checkType, currentType and showWave. Cursor moves, zooms and checkTypeChange change that state
 * and then call GenerateData or getCurrentXYValue. getCurrentXYValue can scroll the window and
 * call GenerateData again. X is measured in sample indices, which the readout shows as index/100
 * seconds, or index*20/100 seconds in the Hz view.
 */
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Power_Quality_Analyser.Views;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// Implements ICleanable. Cleanup releases the chart objects and references, while Dispose has
    /// an empty body.
    /// </summary>
    public class InrushRecordViewModel : ViewModelBase, ICleanable
    {
        private PlotModel _plotModel;
        /// <summary>
        /// Supplies recodeData, TranData and mainViewModel (InrushObjects, LineColors, navigation),
        /// which almost every method here reads through. Cleanup sets it to null.
        /// </summary>
        public InrushViewModel inrushViewModel { get; set; }
        private double _minValue;
        /// <summary>
        /// Left edge of the visible x window in sample indices. GenerateData starts reading samples
        /// here, LeftMove never puts the cursor below it, and viewZoom and getCurrentXYValue
        /// rewrite it.
        /// </summary>
        public double MinValue
        {
            get => _minValue;
            set => SetProperty(ref _minValue, value);
        }

        private double _maxValue;
        /// <summary>
        /// Right edge of the visible window. GenerateData reads samples up to this index,
        /// exclusive, and caps it at the array length.
        /// </summary>
        public double MaxValue
        {
            get => _maxValue;
            set => SetProperty(ref _maxValue, value);
        }

        private double _barMaxValue;
        /// <summary>
        /// Twice AllT, raised to 256 for short captures. RightMove keeps the cursor below
        /// BarMaxValue - moveStep.
        /// </summary>
        public double BarMaxValue
        {
            get => _barMaxValue;
            set => SetProperty(ref _barMaxValue, value);
        }


        private ObservableCollection<string> _currentChartData;
        /// <summary>
        /// Cursor readout lines: first "t=...s", then one line per series that has a sample at the
        /// cursor. getCurrentXYValue replaces the whole collection instead of editing it.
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
        /// <summary>
        /// The setter only raises the change notification. The series are filled by GenerateData.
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

        private bool _showDataPoints;
        /// <summary>
        /// The setter restyles the line series already on the chart at once, and GenerateData reads
        /// the same value for new series. Both need PlotModel to be non-null, which is no longer
        /// true after Cleanup.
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

        private double _lineThickness = 1;
        /// <summary>
        /// Same flow as ShowDataPoints. The field initializer sets 1 without going through the
        /// setter, so the constructor does not touch any series.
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
        private string _rightLabel1;

        /// <summary>
        /// Unit shown for the left axis. GenerateData resets it to "V" and then switches it to "A"
        /// or "Hz" according to the selected type.
        /// </summary>
        public string RightLabel1
        {
            get { return _rightLabel1; }
            set { SetProperty(ref _rightLabel1, value); }
        }

        private string _rightLabel2;

        /// <summary>
        /// Set to "A" only in the single-line views (L1, L2, L3, N), where current is drawn against
        /// the right-hand axis. It is empty otherwise.
        /// </summary>
        public string RightLabel2
        {
            get { return _rightLabel2; }
            set { SetProperty(ref _rightLabel2, value); }
        }

        private string _maxText;

        /// <summary>
        /// Normally "MAX". In the Hz view it becomes a MIN/AVG/MAX frequency summary instead of
        /// per-channel legend items.
        /// </summary>
        public string MaxText
        {
            get { return _maxText; }
            set { SetProperty(ref _maxText, value); }
        }


        /// <summary>
        /// Legend entries, one per non-Hz series, each carrying that channel's formatted maximum.
        /// The constructor fills four placeholders that the first GenerateData call clears.
        /// </summary>
        public ObservableCollection<ItemModel> Items { get; set; }

        private ObservableCollection<string> _optionType;

        /// <summary>
        /// Channel choices for the current checkType, taken from rmsTypeOption or peakTypeOption at
        /// index LType. ZoomIn, ZoomOut and checkTypeChange use its first entry as the default
        /// currentType.
        /// </summary>
        public ObservableCollection<string> OptionType
        {
            get { return _optionType; }
            set
            {
                _optionType = value;
                OnPropertyChanged(nameof(OptionType));
            }
        }
        public readonly List<ObservableCollection<string>> LineTypeOption = new List<ObservableCollection<string>>() {
            new ObservableCollection<string>(){ "4V", "4A", "L1", "L2", "L3", "N" },
            new ObservableCollection<string>(){ "3V", "3A", "L1", "L2", "L3" },
            new ObservableCollection<string>(){  "2V","2A","L1","L3"},
            new ObservableCollection<string>(){ }
        };
        /// <summary>
        /// Indexed by LType 0 to 3, the same value GetConnectionType turns into a connection label.
        /// Group entries such as "3V" expand to several channels in GenerateData's switch, and "Hz"
        /// selects the frequency view.
        /// </summary>
        public readonly List<ObservableCollection<string>> rmsTypeOption = new List<ObservableCollection<string>>() {
            new ObservableCollection<string>(){ "3V", "3A", "L1", "L2", "L3","Hz" },
            new ObservableCollection<string>(){ "3V", "3A", "L1", "L2", "L3", "Hz" },
            new ObservableCollection<string>(){  "2V","2A","L1","L3","Hz"},
            new ObservableCollection<string>(){ "L1","Hz"}
        };
        /// <summary>
        /// Entries are single channel keys that GenerateData uses directly as recodeData keys, with
        /// the suffix "peak", when it draws the PEAK bar view.
        /// </summary>
        public readonly List<ObservableCollection<string>> peakTypeOption = new List<ObservableCollection<string>>() {
            new ObservableCollection<string>(){ "V1", "V2", "V3", "A1", "A2", "A3" },
            new ObservableCollection<string>(){ "V1", "V2", "V3", "A1", "A2", "A3" },
            new ObservableCollection<string>(){  "V1","V3","A1","A3"},
            new ObservableCollection<string>(){ "V1", "A1"}
        };
        /// <summary>
        /// Distance in samples between plotted points, and the cursor step. Zoom scales it with the
        /// window width, so the constructor's pairs 6400/25, 1280/5 and 256/1 all keep
        /// width/moveStep at 256 until a clamp stops the scaling. In wave mode it can become
        /// fractional.
        /// </summary>
        private double moveStep = 25;

        /// <summary>
        /// Widest window Zoom allows, and the base of the narrowest one (_originalXRange /
        /// MaxZoomFactor).
        /// </summary>
        public double _originalXRange = double.NaN;

        /// <summary>
        /// xAxis is the bottom axis. yAxis (key "left") spans the full height. yAxis2 (key "right")
        /// is also drawn on the left, spans 10% to 90% of the height, and only gets limits in
        /// single-line views, where it carries the current channel.
        /// </summary>
        private LinearAxis xAxis, yAxis, yAxis2;

        /// <summary>
        /// The cursor line, with X in the same sample units as the data. It must stay the second
        /// annotation, because GenerateData trims the annotation list down to its first two
        /// entries.
        /// </summary>
        private LineAnnotation xCurrent;

        /// <summary>
        /// Wiring code read from InrushObjects.LineType. It selects the option lists and must be 0
        /// to 3, or the list lookup throws.
        /// </summary>
        public int LType;

        /// <summary>
        /// With the defaults the narrowest window is 6400 / 25 = 256 samples. checkTypeChange
        /// divides this factor by 32 when it leaves wave mode.
        /// </summary>
        public double MaxZoomFactor = 25;


        /// <summary>
        /// "RMS" or "PEAK". It picks the key suffix ("rms"/"peak") for the data arrays, the series
        /// kind (lines or bars) and the y-axis scaling rule.
        /// </summary>
        public string checkType = "RMS";


        /// <summary>
        /// Requires model.mainViewModel.InrushObjects to be loaded, because LineType and AllT are
        /// read immediately. No series exist until GenerateData is called.
        /// </summary>
        public InrushRecordViewModel(InrushViewModel model)
        {
            inrushViewModel = model;

            LType = inrushViewModel.mainViewModel.InrushObjects.LineType;
            // checkType is always "RMS" here because of its field initializer, so the RMS list is
            // the one chosen.
            if (checkType == "RMS")
            {
                OptionType = rmsTypeOption[LType];
            }
            else if (checkType == "PEAK")
            {
                OptionType = peakTypeOption[LType];
            }
            Items = new ObservableCollection<ItemModel>() {
            new ItemModel() { CircleText ="1", MainText = "0.0V",Color=new SolidColorBrush(Colors.Red)},
            new ItemModel() { CircleText ="2", MainText = "0.0V",Color=new SolidColorBrush(Colors.Red)},
            new ItemModel() { CircleText ="3", MainText = "0.0V",Color=new SolidColorBrush(Colors.Red)},
            new ItemModel() { CircleText ="N", MainText = "0.0V",Color=new SolidColorBrush(Colors.Red)},
            };
            // The window starts at 0 to 6400 with moveStep 25. The checks below step down to
            // narrower windows for shorter captures.
            MinValue = 0;
            MaxValue = 6400;
            _originalXRange = 6400;
            BarMaxValue = (double)inrushViewModel.mainViewModel.InrushObjects.AllT * 2;
            // The checks cascade, so the last one that matches wins. Example: AllT = 500 gives
            // 1000 samples, which is under both 6400 and 1280, so the window becomes 0 to 256 with
            // moveStep 1 and BarMaxValue 1000.
            if ((double)inrushViewModel.mainViewModel.InrushObjects.AllT * 2 < 6400)
            {
                MaxValue = 1280;
                moveStep = 5;
                BarMaxValue = (double)inrushViewModel.mainViewModel.InrushObjects.AllT * 2;
            }
            if ((double)inrushViewModel.mainViewModel.InrushObjects.AllT * 2 < 1280)
            {
                MaxValue = 256;
                moveStep = 1;
                BarMaxValue = (double)inrushViewModel.mainViewModel.InrushObjects.AllT * 2;
            }
            if ((double)inrushViewModel.mainViewModel.InrushObjects.AllT * 2 < 256)
            {
                // Captures shorter than 256 samples still get a full 256-sample window and bar
                // limit.
                MaxValue = 256;
                moveStep = 1;
                BarMaxValue = 256;
            }
            CustomPlotController = new PlotController();
            // Removes every default mouse and keyboard binding from this controller, so this
            // controller itself triggers no pan or zoom.
            CustomPlotController.UnbindAll();
            PlotModel = new PlotModel { PlotMargins = new OxyThickness(30, 20, 30, 30) };
            // Bottom axis with no ticks or labels; the time is shown only in the cursor readout.
            xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                MajorStep = double.NaN,
                MinorStep = double.NaN,
                MajorTickSize = 0,
                MinorTickSize = 0,
                TicklineColor = OxyColors.Transparent,
                Title = null,
                LabelFormatter = x => string.Empty,
                AxislineColor = OxyColors.Black,
                Minimum = 0,
                Maximum = BarMaxValue,
                FontSize = 0,
                TextColor = OxyColors.Transparent
            };
            // Limits stay NaN (automatic) until GenerateData sets them. Labels come from the
            // formatter installed there.
            yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                MinorStep = double.NaN,
                MajorTickSize = 0,
                MinorTickSize = 0,
                TicklineColor = OxyColors.Transparent,
                Title = null,
                AxislineColor = OxyColors.Black,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Key = "left",
                Minimum = double.NaN,
                Maximum = double.NaN,
                MajorStep = 1,
            };
            yAxis2 = new LinearAxis
            {
                Position = AxisPosition.Left,
                StartPosition = 0.1,
                EndPosition = 0.9,
                MinorStep = double.NaN,
                MajorTickSize = 0,
                MinorTickSize = 0,
                TicklineColor = OxyColors.Transparent,
                Title = null,
                AxislineColor = OxyColors.Black,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Minimum = double.NaN,
                Maximum = double.NaN,
                Key = "right",
                MajorStep = 1,
            };
            // This 10000 limit replaces the BarMaxValue set above. viewZoom and the auto-scroll in
            // getCurrentXYValue keep the window inside 0 to 10000.
            xAxis.Maximum = 10000;
            xAxis.Minimum = MinValue;
            PlotModel.Axes.Add(xAxis);
            PlotModel.Axes.Add(yAxis);
            PlotModel.Axes.Add(yAxis2);

            // Zoom sets the visible range, while Minimum and Maximum stay the hard limits.
            xAxis.Zoom(MinValue, MaxValue);
            // 添加水平辅助线（Y=0）
            var horizontalLine = new LineAnnotation
            {

                Type = LineAnnotationType.Horizontal,  // 水平类型
                Y = 0,                                 // 绑定Y轴0值
                Color = OxyColors.Black,
                StrokeThickness = 0.5,
                LineStyle = LineStyle.Solid,
                YAxisKey = "left"
            };
            // The zero line is annotation 0 and stays for the lifetime of the chart.
            PlotModel.Annotations.Add(horizontalLine);

            // 添加垂直辅助线（X=0）
            xCurrent = new LineAnnotation
            {

                Type = LineAnnotationType.Vertical,    // 垂直类型
                X = 0,                 // 绑定X轴0值
                Color = OxyColors.Gray,
                StrokeThickness = 1,
                LineStyle = LineStyle.Solid,
            };
            // The cursor is annotation 1. Anything added later, such as the dashed right-axis
            // bounds, is removed at the start of each GenerateData call.
            PlotModel.Annotations.Add(xCurrent);



            CurrentChartData = new ObservableCollection<string>();

            NavBackCommand = new RelayCommand(NavBack);
            LeftMoveCommand = new RelayCommand(() => LeftMove());
            RightMoveCommand = new RelayCommand(() => RightMove());
            // The big-move commands take their multiplier from the command parameter. The plain
            // moves use 1.
            LeftBigMoveCommand = new RelayCommand<int>(v => LeftMove(v));
            RightBigMoveCommand = new RelayCommand<int>(v => RightMove(v));
            ZoomOutCommand = new RelayCommand(ZoomOut);
            ZoomInCommand = new RelayCommand(ZoomIn);
            SaveDataCommand = new RelayCommand(SaveData);
            ExportExcelCommand = new RelayCommand(ExportExcel);

        }
        /// <summary>
        /// Only line series are touched. PEAK bar series keep their look. The plot is redrawn
        /// afterwards so the change shows without new data.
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
        /// Moves the cursor left by moveStep * multiply. It needs at least one series, because
        /// Series[0] is read, so GenerateData must have run first.
        /// </summary>
        private void LeftMove(int multiply = 1)
        {
            if (PlotModel.Series[0] is DataPointSeries)
            {
                if (xCurrent.X > xAxis.Minimum)
                {
                    // The cursor never goes below the left window edge. Example: X 12, moveStep 5,
                    // multiply 1 gives 7, or 10 if MinValue is 10.
                    xCurrent.X = xCurrent.X - moveStep * multiply < MinValue ? MinValue : xCurrent.X - moveStep * multiply;
                    getCurrentXYValue(xCurrent.X);
                }
            }
            // Bar series follow the same rule as line series.
            if (PlotModel.Series[0] is RectangleBarSeries)
            {
                if (xCurrent.X > xAxis.Minimum)
                {
                    xCurrent.X = xCurrent.X - moveStep * multiply < MinValue ? MinValue : xCurrent.X - moveStep * multiply;
                    getCurrentXYValue(xCurrent.X);
                }
            }

        }
        /// <summary>
        /// Moves the cursor right by moveStep * multiply, limited by the last plotted point or bar.
        /// It also needs Series[0] to exist.
        /// </summary>
        private void RightMove(int multiply = 1)
        {
            var series = PlotModel.Series[0] as DataPointSeries;
            if (series != null)
            {
                var count = series.Points.Count;
                if (xCurrent.X >= xAxis.Minimum)
                {
                    // Points are added every moveStep from MinValue, so the last point's x is
                    // MinValue + (count-1)*moveStep. Example: MinValue 0, 256 points and step 1
                    // give 255.
                    double maxAbsolut = MinValue + (count - 1) * moveStep;
                    // The cursor moves only when it is below both the bar limit and the last
                    // point. The new position is then capped at that point.
                    if (xCurrent.X < BarMaxValue - moveStep && xCurrent.X < maxAbsolut)
                    {
                        xCurrent.X = xCurrent.X + moveStep * multiply > maxAbsolut ? maxAbsolut : xCurrent.X + moveStep * multiply;
                        getCurrentXYValue(xCurrent.X);
                    }
                }
            }

            var series1 = PlotModel.Series[0] as RectangleBarSeries;
            if (series1 != null)
            {
                // For bars, the limit is the left edge X0 of the last bar.
                double maxAbsolut = series1.Items[series1.Items.Count - 1].X0;
                if (xCurrent.X >= xAxis.Minimum)
                {
                    if (xCurrent.X < BarMaxValue - moveStep && xCurrent.X < maxAbsolut)
                    {
                        xCurrent.X = xCurrent.X + moveStep * multiply > maxAbsolut ? maxAbsolut : xCurrent.X + moveStep * multiply;
                        getCurrentXYValue(xCurrent.X);
                    }
                }
            }
        }

        /// <summary>
        /// Widens the window. PEAK wave mode narrows its factor, and width 32 is the exit point
        /// back to bars.
        /// </summary>
        private void ZoomOut()
        {
            // At a 32-sample wave window, zooming out leaves wave mode, selects the first channel
            // option and asks for 8 times the width.
            if (checkType == "PEAK" && MaxValue - MinValue == 32 && showWave)
            {
                showWave = false;
                currentType = OptionType[0];
                Zoom(8);
                return ;
            }
            // Inside wave mode each step doubles the width. In every other view the width grows
            // fivefold, subject to Zoom's clamps.
            if (checkType == "PEAK" && showWave)
            {
                Zoom(2);
                return;
            }
            Zoom(5.0 );
        }           
        /// <summary>
        /// Narrows the window. In PEAK view a 256-wide bar window is the entry point to wave mode.
        /// </summary>
        private void ZoomIn()
        {
            // Entering wave mode switches currentType to a single channel, falling back to "L1"
            // when the option list is empty, before asking for an eighth of the width.
            if (checkType == "PEAK" && MaxValue - MinValue == 256 && !showWave)
            {
                showWave = true;
                if (OptionType.Count>0)
                {
                    currentType = OptionType[0];
                }
                else
                {
                    currentType = "L1";
                }
                Zoom(1.0 / 8);
                return;
            }
            // Inside wave mode each step halves the width. Otherwise the width shrinks to a fifth,
            // subject to Zoom's clamps.
            if (checkType == "PEAK" && showWave)
            {
                Zoom(0.5);
                return;
            }
            Zoom(0.2);
        }
        /// <summary>
        /// Scales the window width and moveStep by factor around the cursor, then rebuilds the
        /// series. Example: width 1280 with step 5 and factor 0.2 gives width 256 and step 1.
        /// </summary>
        private void Zoom(double factor)
        {
            if (xAxis != null)
            {
                double newWidth = (xAxis.ActualMaximum - xAxis.ActualMinimum) * factor;
                double minWidth = _originalXRange / MaxZoomFactor;
                var newStep = moveStep * factor;
                // The width is clamped to [originalXRange/MaxZoomFactor, originalXRange], and
                // moveStep is left unchanged when a clamp applies. With the defaults, 256 * 0.2 =
                // 51.2 is raised back to 256 and the step stays the same.
                if (newWidth < minWidth)
                {
                    newWidth = minWidth;
                    newStep = moveStep;
                }
                else if (newWidth > _originalXRange)
                {
                    newWidth = _originalXRange;
                    newStep = moveStep;

                }
                double minCur = xAxis.ActualMinimum;
                double maxCur = xAxis.ActualMaximum;

                // The cursor is pulled into the visible range first, so the new window is centered
                // on a point the user can see.
                double clampedX = Math.Max(minCur, Math.Min(maxCur, xCurrent.X));
                viewZoom(newWidth, clampedX);
                // moveStep is updated only after viewZoom has set MinValue and MaxValue, so
                // GenerateData reads both the new window and the new step.
                moveStep = newStep;
                // Invoke runs GenerateData synchronously on the UI thread, where the bound
                // collections and label properties are changed.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    GenerateData(currentType);
                });
                PlotModel.InvalidatePlot(true);
            }
        }
        /// <summary>
        /// Centers a window of width newRange on centerX and shifts it back inside the axis limits.
        /// Example: width 256 at center 50 gives -78 to 178, which is shifted to 0 to 256.
        /// </summary>
        private void viewZoom(double newRange, double centerX)
        {
            double half = newRange / 2;
            double min = centerX - half;
            double max = centerX + half;
            if (min < xAxis.Minimum)
            {
                double overflow = (xAxis.Minimum - min);
                min = xAxis.Minimum;
                max = max + overflow;
            }
            if (max > xAxis.Maximum)
            {
                double overflow = (max - xAxis.Maximum);
                max = xAxis.Maximum;
                min = min - overflow;
            }
            // Besides zooming the axis, this writes MinValue and MaxValue, which GenerateData
            // treats as its sample range.
            xAxis.Zoom(min, max);
            MinValue = min;
            MaxValue = max;
        }


        private void NavBack()
        {
            // Leaves this page through the shared navigation view model.
            inrushViewModel.mainViewModel.navigationViewModel.NavigateBack();
        }

        public ICommand NavBackCommand { get; }
        public ICommand LeftMoveCommand { get; }
        public ICommand RightMoveCommand { get; }
        public ICommand LeftBigMoveCommand { get; }
        public ICommand RightBigMoveCommand { get; }
        public ICommand ZoomInCommand { get; }
        public ICommand ZoomOutCommand { get; }
        public ICommand SaveDataCommand { get; }
        public ICommand ExportExcelCommand { get; }

        /// <summary>
        /// Packs the raw records, the capture object, the line colors and the settings bytes into
        /// one LoadData and writes it locally as "inrush" plus a yyyyMMdd_HHmmss timestamp with the
        /// ".pqaf" extension.
        /// </summary>
        private void SaveData()
        {
            LoadData loadData = new LoadData();
            loadData.type = "inrush";
            loadData.recodeDataInrush = inrushViewModel.recodeData;
            loadData.currentRecord = inrushViewModel.mainViewModel.InrushObjects;
            loadData.LineColors = inrushViewModel.mainViewModel.LineColors;
            loadData.byteData = inrushViewModel.mainViewModel.setByte;

            var newFileName = "inrush" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            DataService.SaveDataToLocalPqaf(
                loadData,
                "inrush",
                newFileName + ".pqaf",
                true);
        }


        /// <summary>
        /// Switches between RMS and PEAK and swaps the channel list. Only the RMS switch redraws
        /// here, and only when it leaves wave mode; otherwise the chart changes on the next
        /// GenerateData call.
        /// </summary>
        public void checkTypeChange(string selectedValue)
        {
            checkType = selectedValue;
            // Setting null first raises a change notification before the new list is assigned.
            OptionType = null;
            if (checkType == "RMS")
            {
                OptionType = rmsTypeOption[LType];
                // Leaving wave mode also divides MaxZoomFactor by 32, resets currentType to the
                // first RMS option and zooms back toward a 256-sample window.
                if (showWave)
                {
                    showWave = false;
                    MaxZoomFactor /= 32;
                    currentType = OptionType[0];
                    double currentRange = xAxis.ActualMaximum - xAxis.ActualMinimum;
                    // The factor is chosen so the width comes out as 256. Example: a 64-wide
                    // window gives factor 4 and 64 * 4 = 256, before Zoom's clamps.
                    Zoom(256.0 / currentRange);
                }
            }
            else if (checkType == "PEAK")
            {
                // Only the option list changes; the old series stay on the chart.
                OptionType = peakTypeOption[LType];
            }
        }

        /// <summary>
        /// The type that was last drawn. GenerateData compares it with the requested type to detect
        /// switches into and out of the Hz time scale.
        /// </summary>
        private string currentType;

        /// <summary>
        /// PEAK wave mode: when true, the raw waveform arrays are drawn as lines instead of
        /// half-cycle peak bars.
        /// </summary>
        public bool showWave = false;

        /// <summary>
        /// Rebuilds the chart for one channel or group: it clears series, legend and extra
        /// annotations, picks the data keys, draws the visible window decimated by moveStep, fits
        /// both y-axes, installs the axis labels, snaps the cursor and refreshes the readout.
        /// </summary>
        public void GenerateData(string type)
        {
            // One Hz sample spans 20 of the other samples, so the cursor is rescaled when the view
            // switches. Example: X 400 becomes 20 on entering Hz and 400 again on leaving it. The
            // window width is kept and recentered on the rescaled cursor.
            if (currentType != "Hz" && type == "Hz")
            {
                xCurrent.X = xCurrent.X / 20;
                double currentRange = xAxis.ActualMaximum - xAxis.ActualMinimum;
                double clampedX = Math.Max(xAxis.Minimum, Math.Min(xAxis.Maximum, xCurrent.X));
                viewZoom(currentRange, clampedX);
            }
            else if (currentType == "Hz" && type != "Hz")
            {
                xCurrent.X = xCurrent.X * 20;
                double currentRange = xAxis.ActualMaximum - xAxis.ActualMinimum;
                double clampedX = Math.Max(xAxis.Minimum, Math.Min(xAxis.Maximum, xCurrent.X));
                viewZoom(currentRange, clampedX);
            }
            // currentType is updated only after the comparison above, so every later reader sees
            // the type being drawn.
            currentType = type;
            PlotModel.Series.Clear();
            Items.Clear();
            // Keeps the zero line and the cursor; removes the dashed bounds from the previous
            // call.
            while (PlotModel.Annotations.Count > 2)
            {
                PlotModel.Annotations.RemoveAt(PlotModel.Annotations.Count - 1);
            }
            // NaN limits return the axes to automatic range until the fitting code below sets them
            // again.
            yAxis.Minimum = double.NaN;
            yAxis.Maximum = double.NaN;
            yAxis2.Minimum = double.NaN;
            yAxis2.Maximum = double.NaN;
            RightLabel1 = "V";
            RightLabel2 = string.Empty;
            MaxText = "MAX";
            string[] Datakey = new string[0];
            string[] Textkey = new string[0];
            Dictionary<string, float> minMax = new Dictionary<string, float>();

            // The PEAK bar view draws exactly the selected channel, with legend text equal to the
            // key without digits ("A1" becomes "A").
            if (checkType == "PEAK" && !showWave)
            {
                Datakey = new string[] { type };
                Textkey = new string[] { Regex.Replace(type, @"\d", "") };
                minMax = inrushViewModel.mainViewModel.InrushObjects.Peak_Max;
                if (type.IndexOf("A") != -1)
                {
                    RightLabel1 = "A";
                }
                else
                {
                    RightLabel1 = "V";
                }
            }
            else
            {
                // Group types map to several channels on the left axis. L1, L2, L3 and N map to a
                // voltage/current pair, and "Hz" to frequency. An unknown type leaves Datakey
                // empty and draws nothing.
                switch (type)
                {
                    case "3V":
                        Datakey = new string[] { "V1", "V2", "V3" };
                        Textkey = new string[] { "1", "2", "3" };
                        break;
                    case "4V":
                        Datakey = new string[] { "V1", "V2", "V3", "VN" };
                        Textkey = new string[] { "1", "2", "3", "N" };
                        break;
                    case "2V":
                        Datakey = new string[] { "V1", "V3" };
                        Textkey = new string[] { "1", "3" };
                        break;
                    case "3A":
                        Datakey = new string[] { "A1", "A2", "A3" };
                        Textkey = new string[] { "1", "2", "3" };
                        RightLabel1 = "A";
                        break;
                    case "4A":
                        Datakey = new string[] { "A1", "A2", "A3", "AN" };
                        Textkey = new string[] { "1", "2", "3", "N" };
                        RightLabel1 = "A";
                        break;
                    case "2A":
                        Datakey = new string[] { "A1", "A3" };
                        Textkey = new string[] { "1", "3" };
                        RightLabel1 = "A";
                        break;
                    case "L1":
                        Datakey = new string[] { "V1", "A1" };
                        Textkey = new string[] { "V", "A" };
                        break;
                    case "L2":
                        Datakey = new string[] { "V2", "A2" };
                        Textkey = new string[] { "V", "A" };
                        break;
                    case "L3":
                        Datakey = new string[] { "V3", "A3" };
                        Textkey = new string[] { "V", "A" };
                        break;
                    case "N":
                        Datakey = new string[] { "VN", "AN" };
                        Textkey = new string[] { "V", "A" };
                        break;
                    case "Hz":
                        Datakey = new string[] { "Hz" };
                        Textkey = new string[] { "" };
                        RightLabel1 = "Hz";
                        break;
                }
                // Legend maxima come from Rms_Max, or from Peak_Max in wave mode.
                minMax = inrushViewModel.mainViewModel.InrushObjects.Rms_Max;
                if (checkType == "PEAK" && showWave)
                {
                    minMax = inrushViewModel.mainViewModel.InrushObjects.Peak_Max;

                }
            }
            // max/min track the left-axis data and max1/min1 the right-axis current. NaN means
            // nothing has been seen yet.
            double max = double.NaN;
            double min = double.NaN;

            double max1 = double.NaN;
            double min1 = double.NaN;

            for (int i = 0; i < Datakey.Length; i++)
            {
                // The plain key holds the raw waveform (or the frequency series for "Hz"). A key
                // with a LineColors entry is redirected to its "rms" or "peak" half-cycle array
                // unless wave mode is on.
                float[] values = inrushViewModel.recodeData[Datakey[i]].ToArray();
                Color cColor = Colors.Blue;
                if (inrushViewModel.mainViewModel.LineColors.ContainsKey(Datakey[i]))
                {
                    cColor = inrushViewModel.mainViewModel.LineColors[Datakey[i]];
                    if (!showWave)
                    {
                        values = inrushViewModel.recodeData[Datakey[i] + checkType.ToLower()].ToArray();
                    }
                }
                SolidColorBrush sBrush = new SolidColorBrush(cColor);
                OxyColor oxyColor = OxyColor.FromArgb(cColor.A, cColor.R, cColor.G, cColor.B);
                string maxString = string.Empty;
                // Keys containing "A" are formatted as current and the rest as voltage, using the
                // matching precision table.
                if (Datakey[i] != "Hz")
                {
                    if (Datakey[i].IndexOf("A") >= 0)
                    {
                        maxString = PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[Datakey[i]], minMax[Datakey[i]], 1, 1, inrushViewModel.mainViewModel.InrushObjects.a_precision);
                    }
                    else
                    {
                        maxString = PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[Datakey[i]], minMax[Datakey[i]], 1, 1, inrushViewModel.mainViewModel.InrushObjects.v_precision);
                    }
                    Items.Add(new ItemModel() { CircleText = Textkey[i], MainText = maxString, Color = sBrush });
                }
                else
                {
                    // The Hz view expects minMax to hold "MIN", "AVG" and "MAX" entries.
                    MaxText = "MIN  " + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_FREQ, minMax["MIN"]) + "Hz     AVG  " + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_FREQ, minMax["AVG"]) + "HZ     MAX  " + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_FREQ, minMax["MAX"]) + "Hz";
                }
                // dynamic lets the same loop call Items.Add on bar series and Points.Add on line
                // series.
                dynamic series;
                if (checkType == "PEAK" && !showWave)
                {
                    series = new RectangleBarSeries
                    {
                        Title = Datakey[i],
                        FillColor = oxyColor,
                        StrokeThickness = 0,
                        YAxisKey = "left",
                    };
                }
                else
                {
                    series = new LineSeries
                    {
                        Title = Datakey[i],
                        Color = oxyColor,
                        StrokeThickness = LineThickness,
                        MarkerSize = ShowDataPoints ? 4 : 0,
                        MarkerType = ShowDataPoints ? MarkerType.Circle : MarkerType.None,
                        MarkerStroke = oxyColor,
                        MarkerFill = OxyColor.FromAColor(100, oxyColor),
                        YAxisKey = "left",
                    };
                }
                // Voltage keys, and current keys in group views, seed the left range with the
                // first sample of the array. Hz takes its range straight from the stored MIN/MAX.
                if (Datakey[i] != "Hz" && (Datakey[i].IndexOf("A") == -1 || (type.IndexOf("L") == -1 && type != "N")))
                {
                    max = double.IsNaN(max) ? values[0] : max;
                    min = double.IsNaN(min) ? values[0] : min;
                }
                else if (Datakey[i] == "Hz")
                {
                    max = minMax["MAX"];
                    min = minMax["MIN"];
                }
                else if (type.IndexOf("L") >= 0 || type == "N")
                {
                    if (Datakey[i].IndexOf("A") >= 0)
                    {
                        RightLabel2 = "A";
                        max1 = double.IsNaN(max1) ? values[0] : max1;
                        min1 = double.IsNaN(min1) ? values[0] : min1;
                        series.YAxisKey = "right";
                    }
                }
                // In wave mode x counts in moveStep units, so the window is divided by moveStep.
                // Example: window 0 to 32 with step 0.5 gives indices 0 to 64. Otherwise the
                // window bounds are sample indices directly.
                int end = checkType == "PEAK" && showWave ? (int)(MaxValue / moveStep) : (int)MaxValue;
                int start = checkType == "PEAK" && showWave ? (int)(MinValue / moveStep) : (int)MinValue;
                if (end > values.Length)
                {
                    end = values.Length;
                }
                for (int j = start; j < end; j++)
                {
                    double v = values[j];
                    // Only every moveStep-th sample becomes a point or bar. Example: step 5 keeps
                    // indices 0, 5, 10 and so on.
                    if (j % moveStep == 0)
                    {
                        // Each bar spans one step and is drawn from zero to the sample value,
                        // downward for negative values. A final partial step that would pass the
                        // array end gets no bar.
                        if (checkType == "PEAK" && !showWave && j + moveStep <= values.Length)
                        {
                            if (v > 0)
                            {
                                series.Items.Add(new RectangleBarItem { X0 = j, X1 = j + moveStep, Y0 = 0, Y1 = v });
                            }
                            else
                            {
                                series.Items.Add(new RectangleBarItem { X0 = j, X1 = j + moveStep, Y0 = v, Y1 = 0 });
                            }
                        }
                        else if (checkType == "RMS")
                        {
                            series.Points.Add(new DataPoint(j, v));
                        }
                    }
                    // Raw waveform index j*(int)(moveStep*32) is plotted at x = j*moveStep.
                    // Example: step 1 reads raw samples 0, 32, 64 at x 0, 1, 2.
                    if (checkType == "PEAK" && showWave && j * (int)(moveStep * 32) < values.Length)
                    {
                        v = values[j * (int)(moveStep * 32)];
                        series.Points.Add(new DataPoint(j * moveStep, v));
                    }
                    // Voltage, Hz, and every channel of a current-only type widen the left range.
                    // In L/N views current widens the right range. NaN samples are never counted,
                    // because comparisons with NaN are false.
                    if ((!double.IsNaN(v) && Datakey[i].IndexOf("A") == -1) || type.IndexOf("A") >= 0)
                    {
                        if (v < min)
                        {
                            min = v;
                        }
                        if (v > max)
                        {
                            max = v;
                        }
                    }
                    else if (!double.IsNaN(v))
                    {
                        if (type.IndexOf("L") >= 0 || type == "N")
                        {
                            if (Datakey[i].IndexOf("A") >= 0)
                            {
                                if (v < min1)
                                {
                                    min1 = v;
                                }
                                if (v > max1)
                                {
                                    max1 = v;
                                }
                            }
                        }
                    }
                }
                PlotModel.Series.Add(series);
            }

            // For line views, channelNo is the channel code and lineCount is 1. For group views,
            // channelNo is 0 and lineCount is the channel count.
            byte channelNo = type.IndexOf("L") != -1 || type == "N" ? PrecisionCalculator.lineIndex[type] : (byte)0;
            byte lineCount = type.IndexOf("L") != -1 || type == "N" ? (byte)1 : (byte)Datakey.Length;
            // The PEAK axis is symmetric around zero: 10% is added to the larger magnitude before
            // rounding. Example: max 100 and min -150 give 165, then ±GetVWavePeakY(165).
            if (checkType == "PEAK")
            {
                float maxRes = 0;
                float paddedPeak = 0;
                if (Math.Abs(max) > Math.Abs(min))
                {
                    paddedPeak = (float)(Math.Abs(max) * 1.1);
                }
                else
                {
                    paddedPeak = (float)(Math.Abs(min) * 1.1);
                }
                if (type.IndexOf("A") >= 0)
                {
                    maxRes = PrecisionCalculator.GetAWavePeakY(channelNo, lineCount, paddedPeak, inrushViewModel.mainViewModel.InrushObjects.a_precision);
                }
                else
                {
                    maxRes = PrecisionCalculator.GetVWavePeakY(channelNo, lineCount, paddedPeak, inrushViewModel.mainViewModel.InrushObjects.v_precision);
                }
                yAxis.Maximum = maxRes;
                yAxis.Minimum = -maxRes;

            }
            else
            {
                // va_flag marks a single-line view and a_flag a current type; together they choose
                // the precision table and the floor margin in GetInrushRmsYPeak.
                byte va_flag = type.IndexOf("L") >= 0 || type == "N" ? (byte)1 : (byte)0;
                byte a_flag = 0;
                if (type.IndexOf("A") >= 0)
                {
                    a_flag = 1;
                }
                float rmsMax = 0f;
                float rmsMin = 0f;
                GetInrushRmsYPeak(va_flag, lineCount, a_flag, (float)max, (float)min, inrushViewModel.mainViewModel.InrushObjects.a_precision, inrushViewModel.mainViewModel.InrushObjects.v_precision, channelNo, ref rmsMax, ref rmsMin);
                yAxis.Minimum = rmsMin;
                yAxis.Maximum = rmsMax;
            }
            // The range is split into 100 steps, and only two of those ticks get labels in the
            // formatter below.
            yAxis.MajorStep = (Math.Abs(yAxis.Maximum - yAxis.Minimum) / 100);
            // Single-line views fit the right axis the same way, from max1/min1, always with the
            // current rules.
            if (type.IndexOf("L") >= 0 || type == "N")
            {
                if (checkType == "PEAK")
                {
                    float maxRes1 = 0;
                    float paddedPeak1 = 0;
                    if (Math.Abs(max1) > Math.Abs(min1))
                    {
                        paddedPeak1 = (float)(Math.Abs(max1) * 1.1);
                    }
                    else
                    {
                        paddedPeak1 = (float)(Math.Abs(min1) * 1.1);
                    }

                    maxRes1 = PrecisionCalculator.GetAWavePeakY(channelNo, lineCount, paddedPeak1, inrushViewModel.mainViewModel.InrushObjects.a_precision);
                    yAxis2.Maximum = maxRes1;
                    yAxis2.Minimum = -maxRes1;
                }
                else
                {
                    byte va_flag = 1;
                    byte a_flag = 1;
                    float maxRes1 = 0;
                    float minRes1 = 0;
                    GetInrushRmsYPeak(va_flag, lineCount, a_flag, (float)max1, (float)min1, 
                        inrushViewModel.mainViewModel.InrushObjects.a_precision, 
                        inrushViewModel.mainViewModel.InrushObjects.v_precision, channelNo, ref maxRes1, ref minRes1);
                    yAxis2.Minimum = minRes1;
                    yAxis2.Maximum = maxRes1;
                }
                yAxis2.MajorStep = Math.Abs(yAxis2.Maximum - yAxis2.Minimum) / 100;

                // Dashed lines mark the right-axis limits. They become annotations 2 and 3 and are
                // removed by the next call's trim.
                AddLineAnnotation(yAxis2.Maximum, OxyColors.LightGray, LineStyle.Dash, "right");
                AddLineAnnotation(yAxis2.Minimum, OxyColors.LightGray, LineStyle.Dash, "right");
            }
            else
            {
                // Without a current pair the right axis goes back to automatic range and its
                // labels stay empty.
                yAxis2.Minimum = double.NaN;
                yAxis2.Maximum = double.NaN;
            }

            // Left-axis end labels default to voltage formatting, with current for types
            // containing "A" and frequency for Hz.
            string maxy = PrecisionCalculator.VoltageDataToStr(channelNo, (float)yAxis.Maximum, 0, lineCount, inrushViewModel.mainViewModel.InrushObjects.v_precision);
            string miny = PrecisionCalculator.VoltageDataToStr(channelNo, (float)yAxis.Minimum, 0, lineCount, inrushViewModel.mainViewModel.InrushObjects.v_precision);
            if (type.IndexOf("A") >= 0)
            {
                maxy = PrecisionCalculator.CurrentDataToStr(channelNo, (float)yAxis.Maximum, 0, lineCount, inrushViewModel.mainViewModel.InrushObjects.a_precision);
                miny = PrecisionCalculator.CurrentDataToStr(channelNo, (float)yAxis.Minimum, 0, lineCount, inrushViewModel.mainViewModel.InrushObjects.a_precision);
            }
            else if (type == "Hz")
            {
                maxy = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_FREQ, (float)yAxis.Maximum);
                miny = PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_FREQ, (float)yAxis.Minimum);
            }

            string maxy1 = "";
            string miny1 = "";
            // max1 stays NaN unless a single-line view fed the right axis, and only then does the
            // right axis get end labels.
            if (!double.IsNaN(max1))
            {
                maxy1 = PrecisionCalculator.CurrentDataToStr(channelNo, (float)yAxis2.Maximum, 0, lineCount, inrushViewModel.mainViewModel.InrushObjects.a_precision);
                miny1 = PrecisionCalculator.CurrentDataToStr(channelNo, (float)yAxis2.Minimum, 0, lineCount, inrushViewModel.mainViewModel.InrushObjects.a_precision);
            }
            double minLable = double.NaN;  // 记录首次出现的最小Y值
            // OxyPlot calls this once for each tick. The first value seen is taken as the bottom
            // tick, and each tick is numbered by how many MajorSteps it lies above that value.
            yAxis.LabelFormatter = value =>
            {
                if (double.IsNaN(minLable))
                {
                    minLable = value;
                }
                // Tick 0 shows the minimum label and tick 99 the maximum label; every other tick
                // is blank. Example: range -100 to 100 has step 2, so the tick at 98 is number 99.
                int cur = (int)Math.Round((value - minLable) / yAxis.MajorStep);
                if (cur == 0)
                {
                    return miny;
                }
                else if (cur == 99)
                {
                    return maxy;
                }
                else
                {
                    return string.Empty;
                }
            };
            double minLable2 = double.NaN;  // 记录首次出现的最小Y值
            // Same two-label scheme for the right axis, with its own first-value memory.
            yAxis2.LabelFormatter = value =>
            {
                if (double.IsNaN(minLable2))
                {
                    minLable2 = value;
                }
                int cur = (int)Math.Round((value - minLable2) / yAxis2.MajorStep);
                if (cur == 0)
                {
                    return miny1;
                }
                else if (cur == 99)
                {
                    return maxy1;
                }
                else
                {
                    return string.Empty;
                }
            };
            // Snaps the cursor down to a multiple of moveStep so it lands on a drawn point.
            // Example: X 37 with step 5 becomes 35.
            if (xCurrent.X % moveStep != 0)
            {
                xCurrent.X = xCurrent.X - xCurrent.X % moveStep;
            }
            getCurrentXYValue(xCurrent.X);
            PlotModel.InvalidatePlot(true);
        }    
        public PlotController CustomPlotController { get; set; }

        /// <summary>
        /// Builds the readout for cursor position v and auto-scrolls the window by half its width
        /// when the cursor reaches an edge.
        /// </summary>
        private void getCurrentXYValue(double v)
        {
            // Each index is 1/100 s. Example: v 250 gives t=2.500s, and in the Hz view 250*20/100
            // gives 50s.
            List<string> readout = new List<string>() { "t=" + (v / 100).ToStringTruncate(3) + "s" };
            if (currentType == "Hz") { readout[0] = "t=" + (v / 100 * 20).ToStringTruncate(3) + "s"; }
            // In wave mode the x position is converted back to a raw waveform index. Example: v 10
            // with step 0.5 gives 20 * 16 = 320.
            int sampleIndex = showWave ? (int)(v / moveStep * (int)(moveStep * 32)) : (int)v;
            for (int i = 0; i < PlotModel.Series.Count; i++)
            {
                var key = PlotModel.Series[i].Title;
                // The series title is the data key, so each series looks up its own array, with
                // the same suffix rule as GenerateData.
                float[] values = inrushViewModel.recodeData[key].ToArray();
                if (key != "Hz" && !showWave)
                {
                    values = inrushViewModel.recodeData[key + checkType.ToLower()].ToArray();
                }
                if (key.IndexOf("A") >= 0)
                {
                    // A series without a sample at that index is left out of the readout instead
                    // of failing.
                    if (sampleIndex < values.Length)
                    {
                        readout.Add(key + "=" + PrecisionCalculator.CurrentDataToStr(PrecisionCalculator.lineIndex[key], values[sampleIndex], 1, 1, inrushViewModel.mainViewModel.InrushObjects.a_precision));
                    }
                }
                else
                {
                    if (sampleIndex < values.Length)
                    {
                        if (key == "Hz")
                        {
                            readout.Add(key + "=" + PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_FREQ, values[sampleIndex]) + "Hz");
                        }
                        else
                        {
                            readout.Add(key + "=" + PrecisionCalculator.VoltageDataToStr(PrecisionCalculator.lineIndex[key], values[sampleIndex], 1, 1, inrushViewModel.mainViewModel.InrushObjects.v_precision));
                        }
                    }
                }

            }
            // BeginInvoke queues the update, so the readout can show after this method returns.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                CurrentChartData = new ObservableCollection<string>(readout);
            }));
            double min = xAxis.ActualMinimum;
            double max = xAxis.ActualMaximum;
            double offset = (max - min)  / 2;
            // Example: window 1280 to 2560 with step 5. A cursor at 1283 shifts the window to 640
            // to 1920, or to start at the axis minimum if half a width would pass it. GenerateData
            // then calls back here, and the cursor is no longer at the edge, so this branch does
            // not fire again.
            if (Math.Abs(xCurrent.X - min) < moveStep && min > xAxis.Minimum)
            {
                if (min - offset < xAxis.Minimum)
                {
                    MaxValue = max - (min - xAxis.Minimum);
                    MinValue = min - (min - xAxis.Minimum);
                }
                else
                {
                    MinValue = min - offset;
                    MaxValue = max - offset;
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    xAxis.Zoom(MinValue, MaxValue);
                    GenerateData(currentType);
                });
            }
            else if (Math.Abs(max - xCurrent.X) <= moveStep && max < xAxis.Maximum)
            {
                // Mirror of the left scroll: moving right by half the width, or stopping at the
                // axis maximum.
                if (max + offset > xAxis.Maximum)
                {
                    MaxValue = max + (xAxis.Maximum - max);
                    MinValue = min + (xAxis.Maximum - max);
                }
                else
                {
                    MinValue = min + offset;
                    MaxValue = max + offset;
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    xAxis.Zoom(MinValue, MaxValue);
                    GenerateData(currentType);
                });
            }
            PlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Adds a horizontal line on the given y-axis key. Clipping is off, so it can be drawn
        /// outside the plot area.
        /// </summary>
        private void AddLineAnnotation(double y, OxyColor color, LineStyle lineType, string key)
        {
            var lineAnnotation = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = y,
                Color = color,
                StrokeThickness = 1,
                LineStyle = lineType,
                ClipByXAxis = false,
                ClipByYAxis = false,
                YAxisKey = key
            };
            PlotModel.Annotations.Add(lineAnnotation);
        }

        /// <summary>
        /// Writes the capture to CSV: setting rows, five capture summary rows, then one row per raw
        /// waveform sample with half-cycle RMS/peak columns alongside. A progress dialog lets the
        /// user cancel the export.
        /// </summary>
        private void ExportExcel()
        {
            var newFileName = "inrush" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            byte[] aPrecision = inrushViewModel.mainViewModel.InrushObjects.a_precision;
            byte[] vPrecision = inrushViewModel.mainViewModel.InrushObjects.v_precision;
            ExcelExportService export = new ExcelExportService();
            LoadingDialog writingDialog = null;
            // A report with false closes the dialog. The first true report opens a modal dialog,
            // and closing that dialog with a false result cancels the export. Later true reports
            // only update its text.
            var progress = new Progress<(string, bool)>(
                (data) =>
                {
                    if (data.Item2 == false)
                    {
                        writingDialog?.Close();
                    }
                    else
                    {
                        if (writingDialog == null)
                        {
                            writingDialog = new LoadingDialog("正在保存请不要关闭", -1, data.Item1);
                            if (writingDialog.ShowDialog() == false)
                            {
                                export.CancelExport();
                            }
                        }
                        else
                        {
                            writingDialog.changeText(data.Item1);
                        }
                    }
                }
            );
            // The callback runs the writer loop and checks the token, so a cancellation stops it
            // at the next check.
            export.ExportDataTableToCSV(new WorksheetCSVProcessor((writer, token, progressEx) =>
            {

                writer.WriteLine("仪器当前设置信息,,");
                string recordTime = string.Format("{0:00}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}",
                PrecisionCalculator.macset_para.year,
                PrecisionCalculator.macset_para.month,
                PrecisionCalculator.macset_para.date,
                PrecisionCalculator.macset_para.hour,
                PrecisionCalculator.macset_para.min,
                PrecisionCalculator.macset_para.sec);
                writer.WriteLine("记录时间," + recordTime + ",");
                writer.WriteLine("无功值计算," + (PrecisionCalculator.macset_para.calmeth == 1 ? "带谐波校准" : "不带谐波校准") + ",");
                string connect_Type = GetConnectionType(PrecisionCalculator.macset_para.elecon);
                writer.WriteLine("电气连接方式," + connect_Type + ",");
                writer.WriteLine();
                writer.WriteLine("启动电流捕捉信息,,");

                // Expects TranData to hold at least five label/value entries.
                for (int i = 0; i < 5; i++)
                {
                    writer.WriteLine(inrushViewModel.TranData[i].Label + "," + inrushViewModel.TranData[i].Value + ",");
                }
                string connect_Type2 = GetConnectionType(inrushViewModel.mainViewModel.InrushObjects.LineType);
                writer.WriteLine("接线方式," + connect_Type2 + ",");
                writer.WriteLine();
                token.ThrowIfCancellationRequested();
                //row16
                writer.WriteLine(",启动电流RMS和peak值(半周期值),,,,,,,,,,,,,,,,,启动电流波形数据,每周期64点,");
                // Column order here must match the value order in the loop below: index, six RMS,
                // Hz, six PEAK, three spacers, waveform index, eight waveform channels.
                writer.WriteLine(",,V1RMS,V2RMS,V3RMS,A1RMS,A2RMS,A3RMS,Hz,V1PEAK,V2PEAK,V3PEAK,A1PEAK,A2PEAK,A3PEAK,,,,V1,V2,V3,VN,A1,A2,A3,AN");
                token.ThrowIfCancellationRequested();
                var lastReportTime = DateTime.Now;
                // One row per raw sample, 64 per AllT unit. The 64L literal keeps the product out
                // of 32-bit int arithmetic.
                for (int j = 0; j < inrushViewModel.mainViewModel.InrushObjects.AllT * 64L; j++)
                {
                    token.ThrowIfCancellationRequested();
                    // Progress is reported at most every 100 ms. The row label is offset by 16 to
                    // match the CSV row number.
                    if ((DateTime.Now - lastReportTime).TotalMilliseconds >= 100)
                    {
                        progressEx?.Report(($"正在处理第{j + 16}行", true));
                        lastReportTime = DateTime.Now; // 更新上次刷新时间
                    }
                    List<string> valueList = new List<string>();
                    valueList.Add("");
                    // Half-cycle data has only AllT*2 entries, so later rows leave those columns
                    // blank. The one-based <j+1> index differs from the zero-based waveform index.
                    if (j < inrushViewModel.mainViewModel.InrushObjects.AllT * 2)
                    {
                        valueList.Add(string.Format("<{0}>", j + 1));
                        valueList.Add(PrecisionCalculator.VoltageDataToStr(0, inrushViewModel.recodeData["V1rms"][j], 1, 1, vPrecision));
                        valueList.Add(PrecisionCalculator.VoltageDataToStr(1, inrushViewModel.recodeData["V2rms"][j], 1, 1, vPrecision));
                        valueList.Add(PrecisionCalculator.VoltageDataToStr(2, inrushViewModel.recodeData["V3rms"][j], 1, 1, vPrecision));
                        valueList.Add(PrecisionCalculator.CurrentDataToStr(0, inrushViewModel.recodeData["A1rms"][j], 1, 1, aPrecision));
                        valueList.Add(PrecisionCalculator.CurrentDataToStr(1, inrushViewModel.recodeData["A2rms"][j], 1, 1, aPrecision));
                        valueList.Add(PrecisionCalculator.CurrentDataToStr(2, inrushViewModel.recodeData["A3rms"][j], 1, 1, aPrecision));
                        // The frequency list can be shorter than the half-cycle arrays; missing
                        // entries are written as empty cells.
                        if (j < inrushViewModel.recodeData["Hz"].Count)
                        {
                            valueList.Add(PrecisionCalculator.TestDataToString(PrecisionCalculator.PARA_TYPE_FREQ, inrushViewModel.recodeData["Hz"][j]));
                        }
                        else
                        {
                            valueList.Add("");
                        }
                        valueList.Add(PrecisionCalculator.VoltageDataToStr(0, inrushViewModel.recodeData["V1peak"][j], 1, 1, vPrecision));
                        valueList.Add(PrecisionCalculator.VoltageDataToStr(1, inrushViewModel.recodeData["V2peak"][j], 1, 1, vPrecision));
                        valueList.Add(PrecisionCalculator.VoltageDataToStr(2, inrushViewModel.recodeData["V3peak"][j], 1, 1, vPrecision));
                        valueList.Add(PrecisionCalculator.CurrentDataToStr(0, inrushViewModel.recodeData["A1peak"][j], 1, 1, aPrecision));
                        valueList.Add(PrecisionCalculator.CurrentDataToStr(1, inrushViewModel.recodeData["A2peak"][j], 1, 1, aPrecision));
                        valueList.Add(PrecisionCalculator.CurrentDataToStr(2, inrushViewModel.recodeData["A3peak"][j], 1, 1, aPrecision));
                    }
                    else
                    {
                        // 14 blanks stand in for the index, six RMS, Hz and six PEAK cells.
                        valueList.AddRange(new string[] { "", "", "", "", "", "", "", "", "", "", "", "", "", "" });
                    }
                    valueList.Add("");
                    valueList.Add("");
                    valueList.Add("<" + j.ToString() + ">");
                    valueList.Add(PrecisionCalculator.VoltageDataToStr(0, inrushViewModel.recodeData["V1"][j], 1, 1, vPrecision));
                    valueList.Add(PrecisionCalculator.VoltageDataToStr(1, inrushViewModel.recodeData["V2"][j], 1, 1, vPrecision));
                    valueList.Add(PrecisionCalculator.VoltageDataToStr(2, inrushViewModel.recodeData["V3"][j], 1, 1, vPrecision));
                    valueList.Add(PrecisionCalculator.VoltageDataToStr(3, inrushViewModel.recodeData["VN"][j], 1, 1, vPrecision));
                    valueList.Add(PrecisionCalculator.CurrentDataToStr(0, inrushViewModel.recodeData["A1"][j], 1, 1, aPrecision));
                    valueList.Add(PrecisionCalculator.CurrentDataToStr(1, inrushViewModel.recodeData["A2"][j], 1, 1, aPrecision));
                    valueList.Add(PrecisionCalculator.CurrentDataToStr(2, inrushViewModel.recodeData["A3"][j], 1, 1, aPrecision));
                    valueList.Add(PrecisionCalculator.CurrentDataToStr(3, inrushViewModel.recodeData["AN"][j], 1, 1, aPrecision));
                    writer.WriteLine(string.Join(",", valueList));
                }
            }), "inrush", newFileName, progress);
        }

        /// <summary>
        /// Maps connection codes 0 to 3 to their labels, and any other value to the label for 0. It
        /// is used for both the device setting and the capture's LineType.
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
                    return "3相5线"; // 默认值
            }
        }

        //reset y axis max min
        private void GetInrushRmsYPeak(byte va_flag, byte line_num, byte a_flag, float max, float min, byte[] aprecision, byte[] vprecision, byte pro_l_no, ref float res_peak_max, ref float res_peak_min)
        {
            // Fits the RMS y-range. JudgeInrushRmsYpeak pads max/min, GetVWavePeakY or
            // GetAWavePeakY rounds the top, and the bottom is lowered by a margin set by the
            // coarsest channel precision and floored at 0.
            var peak_max = max;
            var peak_min = min;
            float peak_min_max_scale;
            byte pre_last;
            float remain_peak;
            // Voltage branch (a_flag 0).
            if (a_flag == 0)
            {
                // A single group channel keeps the padded range with no rounding or margin.
                if (line_num == 1 && va_flag == 0)
                {
                    JudgeInrushRmsYpeak(ref peak_max, ref peak_min);
                }
                else
                {
                    JudgeInrushRmsYpeak(ref peak_max, ref peak_min);
                    pre_last = 0;
                    // Group views take the highest precision among the shown channels, skipping
                    // index 1 when there are two lines (L1, L3). Single-line views use that line's
                    // own entry.
                    if (va_flag == 0)
                    {
                        for (int j = 0; j < line_num; j++)
                        {
                            if (line_num == 2 && j == 1)
                                j++;
                            if (vprecision[j] > pre_last)
                            {
                                pre_last = vprecision[j];
                            }
                        }
                    }
                    else
                    {
                        pre_last = vprecision[pro_l_no];
                    }
                    peak_max = PrecisionCalculator.GetVWavePeakY(0, line_num, peak_max, vprecision);
                    // The margin is 10^(precision-1) for precision 0 to 8, and 0 otherwise.
                    // Example: precision 2 turns a bottom of 230 into 220, while a bottom of 5
                    // drops to 0.
                    switch (pre_last)
                    {
                        case 0:
                            remain_peak = 0.1f;
                            break;
                        case 1:
                            remain_peak = 1;
                            break;
                        case 2:
                            remain_peak = 10;
                            break;
                        case 3:
                            remain_peak = 100;
                            break;
                        case 4:
                            remain_peak = 1000;
                            break;
                        case 5:
                            remain_peak = 10000;
                            break;
                        case 6:
                            remain_peak = 100000;
                            break;
                        case 7:
                            remain_peak = 1000000;
                            break;
                        case 8:
                            remain_peak = 10000000;
                            break;
                        default:
                            remain_peak = 0;
                            break;
                    }
                    if (peak_min >= remain_peak)
                    {
                        peak_min -= remain_peak;
                    }
                    else
                    {
                        peak_min = 0;
                    }
                }
            } //电压
            else
            {
                // Current branch: same steps, but the margin is 10^precision for precision 0 to 6.
                JudgeInrushRmsYpeak(ref peak_max, ref peak_min);
                pre_last = 0;
                if (va_flag == 0)
                {
                    for (int j = 0; j < line_num; j++)
                    {
                        // With two lines the channels are L1 and L3, as in the voltage branch.
                        if (line_num == 2 && j == 1)
                            j++;
                        if (aprecision[j] > pre_last)
                        {
                            pre_last = aprecision[j];
                        }
                    }
                }
                else
                {
                    pre_last = aprecision[pro_l_no];
                }

                peak_max = PrecisionCalculator.GetAWavePeakY(0, line_num, peak_max, aprecision);
                switch (pre_last)
                {
                    case 0:
                        peak_min_max_scale = 1;
                        break;
                    case 1:
                        peak_min_max_scale = 10;
                        break;
                    case 2:
                        peak_min_max_scale = 100;
                        break;
                    case 3:
                        peak_min_max_scale = 1000;
                        break;
                    case 4:
                        peak_min_max_scale = 10000;
                        break;
                    case 5:
                        peak_min_max_scale = 100000;
                        break;
                    case 6:
                        peak_min_max_scale = 1000000;
                        break;
                    default:
                        peak_min_max_scale = 0;
                        break;

                }
                if (peak_min >= peak_min_max_scale)
                {
                    peak_min -= peak_min_max_scale;
                }
                else
                {
                    peak_min = 0;
                }
            }
            // The results go back through ref parameters. The caller writes them straight into the
            // axis limits.
            res_peak_max = peak_max;
            res_peak_min = peak_min;
            }
        

       // resolve by the influence of the unit
        private void JudgeInrushRmsYpeak(ref float peak_max, ref float peak_min)
        {
            float up;
            float down;
            // Example: max 100 with min 60 (ratio above 0.5) gives 200 and 30. Max 100 with min 20
            // gives 120 and 16. Any max under 1 gives the range 0 to 1.
            if (peak_max < 1)
            {
                up = 1;
                down = 0;
            }
            else if ((peak_min / peak_max) > 0.5)
            {
                up = peak_max * 2;
                down = peak_min * 0.5f;
            }
            else
            {
                up = peak_max * 1.2f;
                down = peak_min * 0.8f;
            }

            peak_max = up;
            peak_min = down;
        }


        /// <summary>
        /// Empty; the chart objects and references are released by Cleanup.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Clears and nulls the collections and the plot. After this, any property setter or
        /// command that touches PlotModel or inrushViewModel would hit null.
        /// </summary>
        public void Cleanup()
        {
            inrushViewModel = null;
            CurrentChartData?.Clear();
            CurrentChartData = null;
            Items?.Clear();
            Items = null;
            if (PlotModel != null)
            {
                PlotModel.Series.Clear();
                PlotModel.Axes.Clear();
                PlotModel.Annotations.Clear();
                PlotModel = null;
            }
            OptionType?.Clear();
            OptionType = null;
            CustomPlotController = null;
        }
    }
}
