/*
 * Holds one row of harmonic readings as text, with an order, a content ratio, a phase and an RMS
 * value for each of three numbered slots. Every property writes its own backing field through
 * SetProperty inherited from ViewModelBase. No property reads or depends on another, so they can
 * be set in any order.
 */
using Power_Quality_Analyser;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// 谐波数据模型类，用于存储谐波测量的相关数据。
    /// </summary>
    public class HarmData : ViewModelBase
    {
        /// <summary>
        /// 谐波次数。
        /// </summary>
        private string _p1Num;
        /// <summary>
        /// Values are strings, so any number formatting or units must be applied before assignment.
        /// Nothing here parses or range-checks them, and null is accepted.
        /// </summary>
        public string P1Num { get => _p1Num; set => SetProperty(ref _p1Num, value); }

        /// <summary>
        /// 谐波次数。
        /// </summary>
        private string _p2Num;
        public string P2Num { get => _p2Num; set => SetProperty(ref _p2Num, value); }

        /// <summary>
        /// 谐波次数。
        /// </summary>
        private string _p3Num;
        public string P3Num { get => _p3Num; set => SetProperty(ref _p3Num, value); }

        /// <summary>
        /// 谐波含有率。
        /// </summary>
        private string _p1Ratio;
        /// <summary>
        /// The digit in each name links a ratio to the Num, Phase and Rms of the same slot.
        /// </summary>
        public string P1Ratio { get => _p1Ratio; set => SetProperty(ref _p1Ratio, value); }

        /// <summary>
        /// 谐波含有率。
        /// </summary>
        private string _p2Ratio;
        public string P2Ratio { get => _p2Ratio; set => SetProperty(ref _p2Ratio, value); }

        /// <summary>
        /// 谐波含有率。
        /// </summary>
        private string _p3Ratio;
        public string P3Ratio { get => _p3Ratio; set => SetProperty(ref _p3Ratio, value); }

        /// <summary>
        /// 谐波相位。
        /// </summary>
        private string _p1Phase;
        public string P1Phase { get => _p1Phase; set => SetProperty(ref _p1Phase, value); }

        /// <summary>
        /// 谐波相位。
        /// </summary>
        private string _p2Phase;
        public string P2Phase { get => _p2Phase; set => SetProperty(ref _p2Phase, value); }

        /// <summary>
        /// 谐波相位。
        /// </summary>
        private string _p3Phase;
        public string P3Phase { get => _p3Phase; set => SetProperty(ref _p3Phase, value); }

        /// <summary>
        /// 谐波有效值。
        /// </summary>
        private string _p1Rms;
        /// <summary>
        /// Like the other fields, the RMS text is stored exactly as it is given.
        /// </summary>
        public string P1Rms { get => _p1Rms; set => SetProperty(ref _p1Rms, value); }

        /// <summary>
        /// 谐波有效值。
        /// </summary>
        private string _p2Rms;
        public string P2Rms { get => _p2Rms; set => SetProperty(ref _p2Rms, value); }

        /// <summary>
        /// 谐波有效值。
        /// </summary>
        private string _p3Rms;
        public string P3Rms { get => _p3Rms; set => SetProperty(ref _p3Rms, value); }
    }
}
