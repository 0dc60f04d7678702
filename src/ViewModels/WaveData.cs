/*
 * Holds one labelled wave sample of four text values, each stored in a private field and set
 * through the inherited SetProperty helper.
 */
namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// 波形数据包
    /// </summary>
    public class WaveData : ViewModelBase
    {
        /// <summary>
        /// Backing fields, read and written by the matching properties below.
        /// </summary>
        private string _label;
        private string _p1;
        private string _p2;
        private string _p3;
        private string _p4;

        public string Label { get => _label; set => SetProperty(ref _label, value); }
        public string P1 { get => _p1; set => SetProperty(ref _p1, value); }
        public string P2 { get => _p2; set => SetProperty(ref _p2, value); }
        public string P3 { get => _p3; set => SetProperty(ref _p3, value); }
        public string P4 { get => _p4; set => SetProperty(ref _p4, value); }
    }
}
