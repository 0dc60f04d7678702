/*
 * Computes the Modbus CRC-16 (initial value 0xFFFF, reflected polynomial 0xA001) over a frame
 * whose last two bytes hold the checksum, low byte first. AddCRC returns those two bytes for a
 * chosen start index, and CheckedCRC recomputes them from index 4 and compares them with the
 * frame's tail.
 */
namespace Power_Quality_Analyser
{
    /// <summary>
    /// CRC16
    /// 提供带CRC校验的协议类数据发送和读取的功能。
    /// </summary>
    internal class CRC16
    {
        /// <summary>
        /// 计算数据的CRC16校验码。
        /// </summary>
        /// <param name="data">待校验的字节数组</param>
        /// <param name="begin">校验起始索引</param>
        /// <returns>校验码的低字节和高字节</returns>
        public static byte[] AddCRC(byte[] data, int begin)
        {
            ushort crc = 0xffff;
            // The last two bytes are left out because they hold the checksum; when the range is
            // empty the value stays 0xFFFF and is returned as { 0xFF, 0xFF }.
            for (int i = begin; i < data.Length - 2; i++)
            {
                crc = (ushort)(crc ^ data[i]);
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc = (ushort)(crc >> 1);
                }
            }
            byte lowByte = (byte)(crc & 0xFF);
            byte highByte = (byte)((crc >> 8) & 0xff);
            return new byte[] { lowByte, highByte };

        }

        /// <summary>
        /// 校验数据的CRC是否匹配。
        /// </summary>
        /// <param name="data">待校验的字节数组</param>
        /// <returns>若CRC校验正确返回true</returns>
        public static bool CheckedCRC(byte[] data)
        {
            // Starting at 4 skips the four header bytes of the frames that
            // SerialPortService.ProcessBuffer passes in.
            byte[] check = CRC16.AddCRC(data, 4);
            if (check != null && check[0] == data[data.Length - 2] && check[1] == data[data.Length - 1])
            {
                return true;
            }
            return false;
            
        }
    }
}
