namespace Power_Quality_Analyser.Views
{
    /// <summary>
    /// 下拉框选项：Text 显示在 ComboBox 中，Value 保留调用者传入的类型（串口名为 string，波特率为 int）。
    /// </summary>
    public class SelectItem
    {
        public string Text { get; set; }
        public object Value { get; set; }

        public SelectItem(string text, object value)
        {
            Text = text;
            Value = value;
        }
    }
}
