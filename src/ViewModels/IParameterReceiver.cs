namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// 参数接受接口，供程序集的类型实现，接收参数
    /// </summary>
    public interface IParameterReceiver
    {
        /// <summary>
        /// 接受对方类型参数的接口,可用于父类向子类传递参数
        /// </summary>
        /// <param name="parameter">参数</param>
        void ReceiveParameter(object parameter);
    }
}
