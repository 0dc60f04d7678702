#if !NOWAVECHART
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Power_Quality_Analyser.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Power_Quality_Analyser.ViewModels
{
    public class HarmViewModel : ViewModelBase,ICleanable
    {
        ISerialPortService _serialPortService;
        public MainViewModel mainViewModel { get; set; }
        private PlotModel _plotModel;
        public PlotModel PlotModel
        {
            get { return _plotModel; }
            set { _plotModel = value; OnPropertyChanged(nameof(PlotModel)); }
        }
        private CategoryAxis xAxis;
        private LinearAxis yAxis;
        private LineAnnotation xCurrent;

        private double _lineThickness=1;

        public double LineThickness
        {
            get { return _lineThickness; }
            set { _lineThickness = value; UpdateSeriesAppearance(); OnPropertyChanged(nameof(LineThickness)); }
        }

        // 数据显示方式切换
        public Visibility WaveChartShow
        {
            get
            {
                if (IsShowTable) return Visibility.Collapsed;
                else return Visibility.Visible;
            }
        }
        public Visibility TableDataShow
        {
            get
            {
                if (IsShowTable) return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }


        public PlotController CustomPlotController { get; set; }

        public ObservableCollection<HarmData> TabelData { get; set; }

        private ObservableCollection<string> _optionType;

        public ObservableCollection<string> OptionType
        {
            get { return _optionType; }
            set { _optionType = value; OnPropertyChanged(); }
        }

        private bool _isShowTable = false;

        public bool IsShowTable
        {
            get { return _isShowTable; }
            set { 
                SetProperty(ref _isShowTable, value);
                OnPropertyChanged(nameof(WaveChartShow));
                OnPropertyChanged(nameof(TableDataShow));
            }
        }


        public Dictionary<string, float[]> harmData { get; set; }


        public ICommand LeftMoveCommand { get; }
        public ICommand RightMoveCommand { get; }
        public ICommand LeftBigMoveCommand { get; }
        public ICommand RightBigMoveCommand { get; }

        public ICommand StartGetCommand { get; }
        public ICommand StopGetCommand { get; }

        public ICommand SaveDataCommand { get; }

        public ICommand ExportExcelCommand { get; }

        public bool exportDataEnable { set; get; } = true;
        // 设置项
        public bool ShowCheckU { get; set; }
        public readonly List<ObservableCollection<string>> LineTypeOption = new List<ObservableCollection<string>>()
        {
            new ObservableCollection<string>(){ "3L", "L1", "L2", "L3"},
            new ObservableCollection<string>(){ "3L", "L1", "L2", "L3"},
            new ObservableCollection<string>(){ "2L", "L1", "L3"},
            new ObservableCollection<string>()
        };

        private bool IsGet = true;
        private string CurrentRedioType = "1";

        private string currentType;

        private byte[] setBytes;

        public HarmViewModel(ISerialPortService serialPortService, MainViewModel mainView)
        {
            exportDataEnable = true;
            this._serialPortService = serialPortService;
            mainViewModel = mainView;

            harmData = new Dictionary<string, float[]>();
            TabelData = new ObservableCollection<HarmData>();
            OptionType = LineTypeOption[mainViewModel.lintype];
            if (mainViewModel.lintype < 2)
                ShowCheckU = true;
            else
                ShowCheckU = false;

            CustomPlotController = new PlotController();
            CustomPlotController.UnbindAll();

            PlotModel = new PlotModel
            {
                PlotMargins = new OxyThickness(40, 20, 30, 25)
            };

            // X轴：分类轴
            xAxis = new CategoryAxis
            {
                Position = AxisPosition.Bottom,
                Title = null,
                Key = "xAxis",
                GapWidth = 0.1,
                MajorStep = 1,  // 确保包含所有整数标签
                MinorStep = 0,
                StartPosition = 0,
                IsTickCentered = true,       // 居中显示
                Minimum = 0,
                Maximum = 50
            };
            string[] lables = new string[51];
            for (int i = 0; i < lables.Length; i++)
            {
                lables[i] = i.ToString();
            }
            lables[0] = "DC";
            xAxis.Labels.AddRange(lables);

            xAxis.LabelFormatter = (double index) =>
            {
                if (index % 2 == 0)
                {
                    return index != 0 ? string.Empty : lables[(int)index];
                }
                else
                {
                    return lables[(int)index];
                }
            };

            // Y轴：数值轴
            yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorStep = 50,
                MinorStep = double.NaN,
                MinorTickSize = 0,
                Title = "%",
                TitlePosition = 1,
                TitleFontWeight = 700,
                AxislineColor = OxyColors.Black,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Maximum = 105,
                Minimum = 0,
                Key = "left"
            };

            PlotModel.Axes.Add(xAxis);
            PlotModel.Axes.Add(yAxis);

            LineAnnotation line = new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal, // 水平线
                Y = 0, // 在Y=0处绘制
                Color = OxyColors.Black,
                StrokeThickness = 1,
                LineStyle = LineStyle.Solid,
            };

            PlotModel.Annotations.Add(line);

            xCurrent = new LineAnnotation
            {
                Type = LineAnnotationType.Vertical,
                X = 0,
                Color = OxyColors.Black,
                StrokeThickness = 1,
                LineStyle = LineStyle.Dash
            };

            PlotModel.Annotations.Add(xCurrent);

            xAxis.Zoom(xAxis.Minimum, 25); // X轴显示0到25，Y轴自动

            StartGetCommand = new RelayCommand(StartGet);
            StopGetCommand = new RelayCommand(StopGet);
            LeftMoveCommand = new RelayCommand(() => LeftMove());
            RightMoveCommand = new RelayCommand(() => RightMove());
            LeftBigMoveCommand = new RelayCommand<int>(v => LeftMove(v));
            RightBigMoveCommand = new RelayCommand<int>(v => RightMove(v));

            //表格
            initTable();
            SaveDataCommand = new RelayCommand(SaveData);

            ExportExcelCommand = new RelayCommand(ExportExcel);

            _serialPortService.DataReceived += OnWaveDataReceived;

            // 无握手
            if (mainViewModel.NoHandshake)
            {
                loadImport();
            }
        }

        // 表格初始化
        void initTable()
        {
            // 12列，215行
            for (int i = 0; i < 215; i++)
            {
                TabelData.Add(new HarmData
                {
                    P1Num = "",
                    P1Ratio = "",
                    P1Rms = "",
                    P1Phase = "",

                    P2Num = "",
                    P2Ratio = "",
                    P2Rms = "",
                    P2Phase = "",

                    P3Num = "",
                    P3Ratio = "",
                    P3Rms = "",
                    P3Phase = ""
                });
            }
        }

        #region 操作命令执行
        void StopGet()
        {
            if (IsGet)
            {
                mainViewModel.otherViewChangeSend(null, -1, 0x0A);
                IsGet = false;
            }
        }
        void StartGet()
        {
            if (!IsGet)
            {
                mainViewModel.otherViewChangeSend(null, 1000, 0x0A);
                IsGet = true;
                GenerateData(currentType);
            }
        }
        void LeftMove(int multiply = 1)
        {
            if (xCurrent.X > xAxis.Minimum && xCurrent.X <= xAxis.Maximum)
            {
                xCurrent.X = xCurrent.X - multiply < xAxis.ActualMinimum ? xAxis.ActualMinimum : xCurrent.X - multiply;
                getCurrentXYValue(xCurrent.X);
            }

        }
        void RightMove(int multiply = 1)
        {
            if (xCurrent.X >= xAxis.Minimum && xCurrent.X < xAxis.Maximum)
            {
                xCurrent.X = xCurrent.X + multiply > xAxis.ActualMaximum ? xAxis.ActualMaximum : xCurrent.X + multiply;
                getCurrentXYValue(xCurrent.X);
            }
        }

        void SaveData()
        {
            LoadData loadData = new LoadData();
            loadData.type = "harm";

            loadData.recodeData = harmData;
            loadData.byteData = setBytes;
            loadData.LineColors = mainViewModel.LineColors;

            string fileName = "harm" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            DataService.SaveDataToLocalPqaf(loadData, "harm", fileName + ".pqaf",true);
        }

        public void loadImport()
        {
            if (mainViewModel.actualLoadData.type == "harm")
            {
                exportDataEnable = false;
                harmData = mainViewModel.actualLoadData.recodeData;
                setBytes = mainViewModel.actualLoadData.byteData;
                PrecisionCalculator.UpdatePrecision(setBytes);
            }
        }
        #endregion

        private void OnWaveDataReceived(object sender, byte[] data)
        {
            if (data[0] == 0x11 && data[1] == 0x01 && data[2] == 0)
            {
                // 新数据填入新字典，填完再替换，界面线程绘制时不会读到半空的字典
                var harmData = new Dictionary<string, float[]>();
                for (int j = 0; j < 4; j++)
                {
                    float[] floats;
                    if (j == 3)
                    {
                        floats = Utils.ConvertBytesToFloatsFast(data, 3 + 1836 * j, 1224);
                    }
                    else
                    {
                        floats = Utils.ConvertBytesToFloatsFast(data, 3 + 1836 * j, 1836);
                    }

                    List<float> l1Ratio = new List<float>();
                    List<float> l2Ratio = new List<float>();
                    List<float> l3Ratio = new List<float>();

                    List<float> l1Rms = new List<float>();
                    List<float> l2Rms = new List<float>();
                    List<float> l3Rms = new List<float>();

                    List<float> l1Phase = new List<float>();//相角
                    List<float> l2Phase = new List<float>();//相角
                    List<float> l3Phase = new List<float>();//相角

                    for (int order = 0; order < 51; order++)
                    {
                        if (j == 3)
                        {
                            l1Ratio.Add(floats[6 * order + 0]);
                            l1Phase.Add(floats[6 * order + 1]);
                            l2Ratio.Add(floats[6 * order + 2]);

                            l2Phase.Add(floats[6 * order + 3]);
                            l3Ratio.Add(floats[6 * order + 4]);
                            l3Phase.Add(floats[6 * order + 5]);
                        }
                        else
                        {
                            l1Ratio.Add(floats[9 * order + 0]);
                            l1Rms.Add(floats[9 * order + 1]);
                            l1Phase.Add(floats[9 * order + 2]);

                            l2Ratio.Add(floats[9 * order + 3]);
                            l2Rms.Add(floats[9 * order + 4]);
                            l2Phase.Add(floats[9 * order + 5]);

                            l3Ratio.Add(floats[9 * order + 6]);
                            l3Rms.Add(floats[9 * order + 7]);
                            l3Phase.Add(floats[9 * order + 8]);
                        }
                    }

                    harmData.Add(string.Format("{0}l1ratio", j), l1Ratio.ToArray());
                    harmData.Add(string.Format("{0}l1phase", j), l1Phase.ToArray());

                    harmData.Add(string.Format("{0}l2ratio", j), l2Ratio.ToArray());
                    harmData.Add(string.Format("{0}l2phase", j), l2Phase.ToArray());

                    harmData.Add(string.Format("{0}l3ratio", j), l3Ratio.ToArray());
                    harmData.Add(string.Format("{0}l3phase", j), l3Phase.ToArray());

                    if (j != 3)
                    {
                        harmData.Add(string.Format("{0}l1rms", j), l1Rms.ToArray());
                        harmData.Add(string.Format("{0}l2rms", j), l2Rms.ToArray());
                        harmData.Add(string.Format("{0}l3rms", j), l3Rms.ToArray());
                    }
                }
                for (int j = 0; j < 3; j++)
                {
                    var floats = Utils.ConvertBytesToFloatsFast(data, 6735 + 12 * j, 12);
                    harmData.Add(string.Format("{0}thd", j), floats);
                }
                this.harmData = harmData;

                setBytes = new byte[111];
                Array.Copy(data, 6801, setBytes, 0, 111);

                PrecisionCalculator.UpdatePrecision(setBytes);

                mainViewModel.UpdateDeviceInfo(setBytes);

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DrawTable();
                    initChart();
                }));
            }
        }


        public void checkTypeChange(string selectedValue)
        {
            CurrentRedioType = selectedValue;

            if (selectedValue == "3")
            {
                yAxis.Minimum = -105;
                yAxis.MajorStep = 100;
                yAxis.LabelFormatter = v =>
                {
                    return v == -100 ? "100" : v.ToString();
                };
            }
            else
            {
                yAxis.Minimum = 0;
                yAxis.MajorStep = 50;
                yAxis.LabelFormatter = v =>
                {
                    return v.ToString();
                };
            }

            // 无握手
            if (mainViewModel.NoHandshake && harmData.Count > 0)
            {
                DrawTable();
                initChart();
            }
        }

        void initChart()
        {
            PlotModel.Series.Clear();
            string[] keys = new string[] { "1l1ratio", };
            if (currentType == "2L")
            {
                keys = new string[] { CurrentRedioType + "l1ratio", CurrentRedioType + "l3ratio" };
            }
            else if (currentType == "3L")
            {
                keys = new string[] { CurrentRedioType + "l1ratio", CurrentRedioType + "l2ratio", CurrentRedioType + "l3ratio" };
            }
            else if (currentType == "L1" || currentType == "L2" || currentType == "L3")
            {
                keys = new string[] { CurrentRedioType + currentType.ToLowerInvariant() + "ratio" };
            }

            DrawLineChart(currentType, keys);
        }

        void DrawTable()
        {
            for (int i = 0; i < 51; i++)
            {
                TabelData[i] = new HarmData
                {
                    P1Num = "V1h" + i.ToString(),
                    P1Ratio = PrecisionCalculator.TestDataToString(2,harmData["1l1ratio"][i])+"%",
                    P1Rms=PrecisionCalculator.VoltageDataToStr(0,harmData["1l1rms"][i], 1, 1, PrecisionCalculator.v_precision),
                    P1Phase= PrecisionCalculator.TestDataToString(4,harmData["1l1phase"][i])+ "°",

                    P2Num="",
                    P2Ratio="",
                    P2Rms="",
                    P2Phase="",
                    P3Num="",
                    P3Ratio="",
                    P3Rms="",
                    P3Phase=""
                };

                TabelData[i + 51] = new HarmData
                {
                    P1Num = "A1h" + i.ToString(),
                    P1Ratio = PrecisionCalculator.TestDataToString(2,harmData["2l1ratio"][i]) +"%",
                    P1Rms = PrecisionCalculator.CurrentDataToStr(0, harmData["2l1rms"][i],1,1,PrecisionCalculator.g_a_precision),
                    P1Phase= PrecisionCalculator.TestDataToString(4,harmData["2l1phase"][i])+"°",

                    P2Num="",
                    P2Ratio="",
                    P2Rms="",
                    P2Phase="",
                    P3Num="",
                    P3Ratio="",
                    P3Rms="",
                    P3Phase=""
                };

                TabelData[i + 102] = new HarmData
                {
                    P1Num = "U1h" + i.ToString(),
                    P1Ratio = PrecisionCalculator.TestDataToString(2,harmData["0l1ratio"][i])+"%",
                    P1Rms = PrecisionCalculator.VoltageDataToStr(0, harmData["0l1rms"][i], 1, 1, PrecisionCalculator.v_precision),
                    P1Phase= PrecisionCalculator.TestDataToString(4,harmData["0l1phase"][i])+"°",
                    
                    P2Num="",
                    P2Ratio="",
                    P2Rms="",
                    P2Phase="",
                    P3Num="",
                    P3Ratio="",
                    P3Rms="",
                    P3Phase=""
                };

                TabelData[153 + i] = new HarmData
                {
                    P1Num = "VA1h" + i.ToString(),
                    P1Ratio = PrecisionCalculator.TestDataToString(2,harmData["3l1ratio"][i])+"%",
                    P1Rms="",
                    P1Phase= PrecisionCalculator.TestDataToString(4,harmData["3l1phase"][i])+"°",
                    
                    P2Num="",
                    P2Ratio="",
                    P2Rms="",
                    P2Phase="",

                    P3Num="",
                    P3Ratio="",
                    P3Rms="",
                    P3Phase=""
                };

                TabelData[206].P1Num = "V1THD";
                TabelData[206].P1Ratio = PrecisionCalculator.TestDataToString(2, harmData["1thd"][0]) + "%";
                TabelData[206].P1Rms = "";
                TabelData[206].P1Phase = "";
                TabelData[206].P2Num = "";
                TabelData[206].P2Ratio = "";

                TabelData[207].P1Num = "A1THD";
                TabelData[207].P1Ratio = PrecisionCalculator.TestDataToString(2, harmData["2thd"][0]) + "%";
                TabelData[207].P1Rms = "";
                TabelData[207].P1Phase = "";
                TabelData[207].P2Num = "";
                TabelData[207].P2Ratio = "";

                TabelData[208].P1Num = "U1THD";
                TabelData[208].P1Ratio = PrecisionCalculator.TestDataToString(2, harmData["0thd"][0]) + "%";
                TabelData[208].P1Rms = "";
                TabelData[208].P1Phase = "";
                TabelData[208].P2Num = "";
                TabelData[208].P2Ratio = "";


                if (OptionType.Count > 0)
                {
                    TabelData[i].P3Num = "V3h" + i.ToString();
                    TabelData[i].P3Ratio = PrecisionCalculator.TestDataToString(2,harmData["1l3ratio"][i])+"%";
                    TabelData[i].P3Rms = PrecisionCalculator.VoltageDataToStr(2, harmData["1l3rms"][i], 1, 1, PrecisionCalculator.v_precision);
                    TabelData[i].P3Phase = PrecisionCalculator.TestDataToString(4,harmData["1l3phase"][i])+"°";


                    TabelData[i + 51].P3Num = "A3h" + i.ToString();
                    TabelData[i + 51].P3Ratio = PrecisionCalculator.TestDataToString(2,harmData["2l3ratio"][i])+"%";
                    TabelData[i + 51].P3Rms = PrecisionCalculator.CurrentDataToStr(2, harmData["2l3rms"][i],1,1, PrecisionCalculator.g_a_precision);
                    TabelData[i + 51].P3Phase= PrecisionCalculator.TestDataToString(4, harmData["2l3phase"][i])+"°";

                    TabelData[i + 102].P3Num = "U3h" + i.ToString();
                    TabelData[i + 102].P3Ratio = PrecisionCalculator.TestDataToString(2,harmData["0l3ratio"][i])+"%";
                    TabelData[i + 102].P3Rms = PrecisionCalculator.VoltageDataToStr(2, harmData["0l3rms"][i], 1, 1, PrecisionCalculator.v_precision);
                    TabelData[i + 102].P3Phase = PrecisionCalculator.TestDataToString(4,harmData["0l3phase"][i])+"°";


                    TabelData[i + 153].P3Num = "VA3h" + i.ToString();
                    TabelData[i + 153].P3Ratio = PrecisionCalculator.TestDataToString(2,harmData["3l3ratio"][i])+"%";
                    TabelData[i + 153].P3Phase = PrecisionCalculator.TestDataToString(4,harmData["3l3phase"][i])+"°";

                    TabelData[206].P2Num = "V3THD";
                    TabelData[206].P2Ratio = PrecisionCalculator.TestDataToString(2, harmData["1thd"][2]) + "%";

                    TabelData[207].P2Num = "A3THD";
                    TabelData[207].P2Ratio = PrecisionCalculator.TestDataToString(2, harmData["2thd"][2]) + "%";

                    TabelData[208].P2Num = "U3THD";
                    TabelData[208].P2Ratio = PrecisionCalculator.TestDataToString(2, harmData["0thd"][2]) + "%";


                }
                if (OptionType.Count > 3)
                {
                    TabelData[i].P2Num = "V2h" + i.ToString();
                    TabelData[i].P2Ratio = PrecisionCalculator.TestDataToString(2,harmData["1l2ratio"][i])+"%";
                    TabelData[i].P2Rms = PrecisionCalculator.VoltageDataToStr(1, harmData["1l2rms"][i], 1, 1, PrecisionCalculator.v_precision);
                    TabelData[i].P2Phase = PrecisionCalculator.TestDataToString(4,harmData["1l2phase"][i])+"°";


                    TabelData[i + 51].P2Num = "A2h" + i.ToString();
                    TabelData[i + 51].P2Ratio = PrecisionCalculator.TestDataToString(2,harmData["2l2ratio"][i])+"%";
                    TabelData[i + 51].P2Rms = PrecisionCalculator.CurrentDataToStr(1, harmData["2l2rms"][i], 1, 1, PrecisionCalculator.g_a_precision);
                    TabelData[i + 51].P2Phase = PrecisionCalculator.TestDataToString(4,harmData["2l2phase"][i])+"°";

                    TabelData[i + 102].P2Num = "U2h" + i.ToString();
                    TabelData[i + 102].P2Ratio = PrecisionCalculator.TestDataToString(2,harmData["0l2ratio"][i])+"%";
                    TabelData[i + 102].P2Rms = PrecisionCalculator.VoltageDataToStr(1, harmData["0l2rms"][i], 1, 1, PrecisionCalculator.v_precision);
                    TabelData[i + 102].P2Phase = PrecisionCalculator.TestDataToString(4,harmData["0l2phase"][i])+"°";

                    TabelData[i + 153].P2Num = "VA2h" + i.ToString();
                    TabelData[i + 153].P2Ratio = PrecisionCalculator.TestDataToString(2,harmData["3l2ratio"][i])+"%";
                    TabelData[i + 153].P2Phase = PrecisionCalculator.TestDataToString(4,harmData["3l2phase"][i])+"°";

                    TabelData[206].P1Rms = "V2THD";
                    TabelData[206].P1Phase = PrecisionCalculator.TestDataToString(2, harmData["1thd"][1]) + "%";

                    TabelData[207].P1Rms = "A2THD";
                    TabelData[207].P1Phase = PrecisionCalculator.TestDataToString(2, harmData["2thd"][1]) + "%";

                    TabelData[208].P1Rms = "U2THD";
                    TabelData[208].P1Phase = PrecisionCalculator.TestDataToString(2, harmData["0thd"][1]) + "%";
                }
            }
        }

        private void DrawLineChart(string type, string[] Titles)
        {
            for (int j = 0; j < Titles.Length; j++)
            {
                var channelColor = Color.FromRgb(255, 255, 255);
                var phase = Titles[j][2];

                if (CurrentRedioType != "2")
                {
                    channelColor = mainViewModel.LineColors["V" + phase];
                }
                else
                {
                    channelColor = mainViewModel.LineColors["A" + phase];
                }

                var brush = new SolidColorBrush(channelColor);

                var color = OxyColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);

                var values = harmData[Titles[j]];
                var barSeries = new BarSeries()
                {
                    Title = Titles[j],
                    XAxisKey = "left",
                    YAxisKey = "xAxis",
                    FillColor = color,
                };

                for (int i = 0; i < values.Length; i++)
                {
                    barSeries.Items.Add(new BarItem
                    {
                        CategoryIndex = i,
                        Value = values[i]
                    });
                }

                PlotModel.Series.Add(barSeries);
            }

            
            PlotModel.InvalidatePlot(true);
        }


        public void GenerateData(string type)
        {

            currentType = type;
            // 无握手
            if (mainViewModel.NoHandshake && harmData.Count > 0)
            {
                DrawTable();
                initChart();
            }
        }

        void getCurrentXYValue(double v)
        {
            double cMin = xAxis.ActualMinimum; // 可见区域最小值
            double cMax = xAxis.ActualMaximum; // 可见区域最大值
            double cMid = Math.Ceiling((cMax - cMin) / 2); // 中间值

            double newMin = xAxis.ActualMinimum;
            double newMax = xAxis.ActualMaximum;

            if (Math.Abs(xCurrent.X - cMin) <= 0.1 && xCurrent.X > xAxis.Minimum) //加减0.1才行，否则会闪现
            {
                if (cMin - cMid < xAxis.Minimum)
                {
                    newMax = cMax - (cMin - xAxis.Minimum);
                    newMin = cMin - (cMin - xAxis.Minimum);
                }
                else
                {
                    newMin = cMin - cMid;
                    newMax = cMax - cMid;
                }

                xAxis.Zoom(newMin, newMax);
            }
            else if (Math.Abs(cMax - xCurrent.X) <= 0.1 && xCurrent.X < xAxis.Maximum)
            {
                if (cMax + cMid > xAxis.Maximum)
                {
                    newMax = cMax + (xAxis.Maximum - cMax);
                    newMin = cMin + (xAxis.Maximum - cMax);
                }
                else
                {
                    newMin = cMin + cMid;
                    newMax = cMax + cMid;
                }

                xAxis.Zoom(newMin, newMax);
            }

            PlotModel.InvalidatePlot(true);
        }

        private void UpdateSeriesAppearance()
        {
            foreach (var series in PlotModel.Series.OfType<LineSeries>()) 
            {
                series.StrokeThickness = LineThickness; 
                series.MarkerSize = 0;
                series.MarkerType = MarkerType.None; 
            }
            PlotModel.InvalidatePlot(true);
        }

        void ExportExcel()
        {
            string fileName = "harm" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var export = new ExcelExportService();
            LoadingDialog load = null;
            var progress = new Progress<(string item1, bool item2)>(data =>
            {
                if (data.item2)
                {
                    if (load == null)
                    {
                        load = new LoadingDialog("正在保存请不要关闭", -1, data.item1);
                        if (!(bool)load.ShowDialog())
                        {
                            export.CancelExport();
                            return;
                        }
                    }
                    else
                    {
                        load.changeText(data.item1, -1);
                    }
                }
                else
                {
                    load?.Close();
                }
            });
            export.ExportDataTableToCSV(new WorksheetCSVProcessor((writer, token, progressEx) =>
            {
                writer.WriteLine("仪器当前设置信息,,");
                string tDateTime = String.Format("{0:00}/{1:00}/{2:00} {3:00}:{4:00}:{5:00}", PrecisionCalculator.macset_para.year, PrecisionCalculator.macset_para.month, PrecisionCalculator.macset_para.date, PrecisionCalculator.macset_para.hour, PrecisionCalculator.macset_para.min, PrecisionCalculator.macset_para.sec);
                writer.WriteLine("记录时间,"+tDateTime+",");
                writer.WriteLine("无功值计算," + (PrecisionCalculator.macset_para.calmeth == 1 ? "带谐波校准" : "不带谐波校准") + ",");
                string conMode = GetConnectionType(PrecisionCalculator.macset_para.elecon);
                writer.WriteLine("电气连接方式,"+ conMode + ",");

                writer.WriteLine();
                writer.WriteLine();

                writer.WriteLine("谐波次数,含有率,有效值,相移,谐波次数,含有率,有效值,相移,谐波次数,含有率,有效值,相移");

                token.ThrowIfCancellationRequested();
                
                DateTime lastReportTime = DateTime.Now;
                for (int i = 0; i < TabelData.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    if ((DateTime.Now - lastReportTime).TotalMilliseconds >= 100)
                    {
                        progressEx?.Report(($"正在处理第{8 + i}行", true));
                        lastReportTime = DateTime.Now;
                    }
                    string line = TabelData[i].P1Num + "," + TabelData[i].P1Ratio + "," + TabelData[i].P1Rms + "," + TabelData[i].P1Phase
                    + "," + TabelData[i].P2Num + "," + TabelData[i].P2Ratio + "," + TabelData[i].P2Rms + "," + TabelData[i].P2Phase
                    + "," + TabelData[i].P3Num + "," + TabelData[i].P3Ratio + "," + TabelData[i].P3Rms + "," + TabelData[i].P3Phase;

                    writer.WriteLine(line);
                }

            }), "harm", fileName, progress);

        }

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

        public void Dispose()
        {
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnWaveDataReceived;
            }
        }

        public void Cleanup()
        {
            // 取消事件订阅，防止内存泄漏
            if (_serialPortService != null)
            {
                _serialPortService.DataReceived -= OnWaveDataReceived;
                _serialPortService = null;
            }
            
            // 清除引用
            mainViewModel = null;
            
            // 清理OxyPlot资源
            if (PlotModel != null)
            {
                PlotModel.Series.Clear();
                PlotModel.Axes.Clear();
                PlotModel.Annotations.Clear();
                PlotModel = null;
            }
            
            // 清理控制器
            CustomPlotController = null;
            
            // 清理数据集合
            TabelData?.Clear();
            TabelData = null;
            OptionType?.Clear();
            OptionType = null;
            harmData?.Clear();
            harmData = null;
        }
    }
}
#endif 
