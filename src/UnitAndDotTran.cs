namespace Power_Quality_Analyser
{
    /// <summary>
    /// 适用电量单位转换
    /// </summary>
    public class UnitAndDotTran
    {
    }
}
