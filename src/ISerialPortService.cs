using System;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// 串口服务接口，两端设备都要实现，以便兼容
    /// </summary>
    public interface ISerialPortService
    {
        /// <summary>
        /// 是否已连接
        /// </summary>
        bool IsConnected { get; }
        /// <summary>
        /// 接收数据处理
        /// </summary>
        event EventHandler<byte[]> DataReceived;

        /// <summary>
        /// 打开串口
        /// </summary>
        /// <returns>连接状态</returns>
        bool Connect(string name,int rate);
        /// <summary>
        /// 重新打开串口
        /// </summary>
        /// <returns>连接状态</returns>
        bool Connect();
        /// <summary>
        /// 断开串口
        /// </summary>
        void Disconnect();
        /// <summary>
        /// 获取串口列表
        /// </summary>
        /// <returns>端口列表</returns>
        string[] GetPorts();
        /// <summary>
        /// 连接成功后使用此方法发送数据
        /// </summary>
        /// <param name="data">发送的数据</param>
        /// <returns>发送状态</returns>
        bool SendData(byte[] data);

        /// <summary>
        /// 获得当前串口的端口名
        /// </summary>
        string GetPortName();

        /// <summary>
        /// 获得当前的串口波特率
        /// </summary>
        int GetPortRate();

        /// <summary>
        /// 重设接受缓冲区大小
        /// </summary>
        void ResetBufferLength(int kilobytes);

        /// <summary>
        /// 获得缓冲区大小
        /// </summary>
        int GetBufferLength();
    }
}
