/*
 * Opens a serial port, sends outgoing frames with a CRC-16 written into their last two bytes, and
 * reassembles incoming bytes into frames. Bytes from the port's DataReceived event are appended to
 * a growable array under _bufferLock. ProcessBuffer then repeatedly finds the A5 C3 C3 A5 header,
 * reads a big-endian length, checks the CRC and raises DataReceived with the payload. Junk before
 * a header and frames that fail the check are dropped, and partial frames stay buffered until more
 * bytes arrive. A successful Connect must come before SendData, GetPortName or GetPortRate.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;

namespace Power_Quality_Analyser
{
    public class SerialPortService : ISerialPortService
    {
        /// <summary>
        /// Null until a Connect creates it and again after Disconnect; IsConnected treats null as
        /// not connected.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// Guards _buffer and _bufferIndex, so an append from one receive event cannot interleave
        /// with parsing from another.
        /// </summary>
        private readonly object _bufferLock = new object();
        /// <summary>
        /// Count of valid bytes at the front of _buffer; parsing always moves leftover bytes back
        /// to index 0.
        /// </summary>
        private int _bufferIndex = 0;
        /// <summary>
        /// A kilobyte setting stored in bytes (the default 48 KB is 49152). It is read only by
        /// GetBufferLength and set only by ResetBufferLength, apart from the receive array _buffer.
        /// </summary>
        private int _bufferLength = 48 * 1024;
        /// <summary>
        /// Receive array, initially 200 KB (204800 bytes); it only ever grows, through
        /// Array.Resize, when an incoming read would not fit.
        /// </summary>
        private byte[] _buffer = new byte[200 * 1024];

        private readonly byte[] FrameHeader = new byte[] { 0xA5, 0xC3, 0xC3, 0xA5 };
        private const int HeaderSize = 4;

        private const int LengthFieldSize = 2;
        private const int ChecksumSize = 2;
        /// <summary>
        /// Nine bytes: header, length field, checksum and one content byte. ProcessBuffer keeps
        /// looping only while at least this many bytes remain.
        /// </summary>
        private const int MinFrameSize = HeaderSize + LengthFieldSize + ChecksumSize + 1;

        public bool IsConnected => _serialPort?.IsOpen == true;
        public event EventHandler<byte[]> DataReceived;

        /// <summary>
        /// Opens whichever name GetPortNames lists first, so the choice follows system order.
        /// Returns false when no ports exist.
        /// </summary>
        public bool Connect()
        {
            try
            {
                var availablePorts = SerialPort.GetPortNames();
                if (availablePorts == null || availablePorts.Length == 0)
                {
                    return false;
                }
                // 921600 baud, 8 data bits, no parity, one stop bit and no handshake, with a 64 KB
                // driver read buffer.
                _serialPort = new SerialPort
                {
                    PortName = availablePorts[0],
                    BaudRate = 921600,
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    ReadBufferSize = 65536,
                    WriteBufferSize = 8192
                };

                // The handler is attached before Open, so it is already in place when the first
                // bytes arrive.
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.Open();

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as the port being in use, returns false with no message,
                // unlike the named overload.
                return false;
            }
        }
        /// <summary>
        /// Opens a named port at a baud rate the caller chooses, with the same other settings as
        /// Connect(), and reports problems in message boxes.
        /// </summary>
        public bool Connect(string name, int rate)
        {
            try
            {
                var availablePorts = SerialPort.GetPortNames();
                // A name missing from the current system list is rejected before any open attempt,
                // and the message box is shown from the calling thread.
                if (availablePorts == null || !availablePorts.Contains(name))
                {
                    MessageBox.Show("串口错误！");
                    return false;
                }
                _serialPort = new SerialPort
                {
                    PortName = name,
                    BaudRate = rate,
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    ReadBufferSize = 65536,
                    WriteBufferSize = 8192
                };
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.Open();

                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // An UnauthorizedAccessException from Open is reported as the port being occupied;
                // other exceptions return false silently.
                MessageBox.Show("串口被占用！");
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public string[] GetPorts()
        {
            return SerialPort.GetPortNames();
        }

        public void Disconnect()
        {
            // Acts only on an open port; a port that was created but is closed stays in
            // _serialPort.
            if (_serialPort != null && _serialPort.IsOpen)
            {
                // The handler is detached before Close and Dispose, and clearing the field makes
                // IsConnected false.
                _serialPort.DataReceived -= SerialPort_DataReceived;
                _serialPort.Close();
                _serialPort.Dispose();
                _serialPort = null;
            }
        }

        public bool SendData(byte[] data)
        {
            if (!IsConnected)
                return false;

            try
            {
                // AddCRC covers data[1] up to the byte before the last two, and the result
                // overwrites those last two bytes in place, low byte first. Callers must therefore
                // reserve two trailing bytes, and their array is modified. For a 10-byte array,
                // bytes 1 to 7 are checksummed and the result goes into indexes 8 and 9.
                byte[] check = CRC16.AddCRC(data, 1);
                data[data.Length - 2] = check[0];
                data[data.Length - 1] = check[1];
                // Any exception from Write returns false instead of propagating.
                _serialPort.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The field is copied to a local, so the null check and the later reads use the same
            // instance even if Disconnect clears the field in between.
            SerialPort port = _serialPort;
            if (port != null && port.IsOpen)
            {
                // BytesToRead is a snapshot; bytes that arrive afterwards are handled by a later
                // event.
                int bytesToRead = port.BytesToRead;
                if (bytesToRead == 0) return;
                lock (_bufferLock)
                {
                    //如果当前总大小超之前申请过的资源 且 剩余空间小于要读类型值
                    if (_bufferIndex + bytesToRead > _buffer.Length &&
                        _buffer.Length - _bufferIndex < bytesToRead)
                    {
                        // Grows to exactly the size needed. With 204800 bytes allocated, 204500 in
                        // use and 1000 arriving, the array becomes 205500 bytes.
                        System.Array.Resize(ref _buffer, _bufferIndex + bytesToRead);
                    }
                    // Read can return fewer bytes than requested, so the index advances by the
                    // count actually read.
                    int bytesRead = port.Read(_buffer, _bufferIndex, bytesToRead);
                    _bufferIndex += bytesRead;
                }
                // Parsing runs after the append lock is released and takes the lock again itself,
                // so frames are extracted on the serial event thread.
                ProcessBuffer();
            }
        }
        /// <summary>
        /// Loops over the buffer while at least MinFrameSize bytes remain. Each pass either emits
        /// one verified frame, drops bytes after a failed check, or stops to wait for more data.
        /// </summary>
        private void ProcessBuffer()
        {
            lock (_bufferLock)
            {
                bool foundFrame;
                do
                {
                    foundFrame = false;

                    // 查找帧头
                    int headerPos = FindFrameHeader();
                    if (headerPos == -1)
                    {
                        // 没有找到帧头，保留最后3个字节可能是帧头的前缀字节
                        if (_bufferIndex >= HeaderSize)
                        {

                            // With no header found, the last three bytes are kept because they may
                            // be the start of a header split across reads; 10 junk bytes shrink to
                            // their last 3. Buffers of fewer than 4 bytes are left untouched.
                            int bytesToKeep = Math.Min(HeaderSize - 1, _bufferIndex);
                            Array.Copy(_buffer, _bufferIndex - bytesToKeep, _buffer, 0, bytesToKeep);
                            _bufferIndex = bytesToKeep;
                        }
                        break;
                    }
                    // 检查是否有足够的数据读取长度字段
                    if (headerPos + HeaderSize + LengthFieldSize > _bufferIndex)
                    {
                        // 数据不足，等待更多数据
                        break;
                    }

                    // 读取长度字段（大端序，紧跟在帧头后的2个字节）
                    int contentLength = ToUInt16BigEndian(_buffer, headerPos + HeaderSize);

                    // 计算完整帧长度：帧头(4) + 内容长度 + 校验和(2)
                    int frameLength = HeaderSize + contentLength + ChecksumSize;

                    // 检查是否有足够的数据构成完整帧
                    if (headerPos + frameLength > _bufferIndex)
                    {
                        // 数据不足，等待更多数据
                        break;
                    }

                    // 提取完整帧
                    byte[] frameData = new byte[frameLength];
                    // frameLength counts header, contentLength and checksum. Length bytes 00 0A
                    // give contentLength 10 and frameLength 16, so 16 bytes from headerPos must be
                    // buffered. The copy includes the header, which CheckedCRC's start at index 4
                    // skips.
                    Array.Copy(_buffer, headerPos, frameData, 0, frameLength);

                    // 校验帧（除了帧头和校验和本身）
                    if (CRC16.CheckedCRC(frameData))
                    {
                        // 提取数据部分（从长度字段之后开始）
                        byte[] dataPayload = new byte[contentLength];
                        // The payload is the contentLength bytes that begin right after the length
                        // field and run to the end of the frame.
                        Array.Copy(frameData, HeaderSize + LengthFieldSize, dataPayload, 0, contentLength);
                        // Subscribers run on the serial event thread while _bufferLock is held, so
                        // a slow handler delays further appends.
                        DataReceived?.Invoke(this, dataPayload);
                        foundFrame = true;
                    }
                    else
                    {
                        // 校验失败，继续查找可能的其他帧
                        headerPos += 1;
                    }

                    // 从缓冲区移除已处理的数据（校验成功移除整帧，失败只跳过1个字节）
                    int bytesToRemove = (foundFrame == true) ? frameLength : 1;
                    // On success everything up to the frame's end is discarded, including any junk
                    // before the header. On failure headerPos has already been advanced, so
                    // everything before the original header start plus two is dropped and the
                    // search resumes inside the rejected header.
                    int remainingBytes = _bufferIndex - (headerPos + bytesToRemove);

                    if (remainingBytes > 0)
                    {
                        // Leftover bytes move to the front, so FindFrameHeader always scans from
                        // 0.
                        Array.Copy(_buffer, headerPos + bytesToRemove, _buffer, 0, remainingBytes);
                    }
                    // remainingBytes cannot be negative here, since both paths stay within
                    // _bufferIndex; zero empties the buffer.
                    _bufferIndex = remainingBytes;

                } while (_bufferIndex >= MinFrameSize);
            }
        }
        /// <summary>
        /// Returns the first offset where all four header bytes match, checking only positions that
        /// still have four bytes after them, or -1 if none match. With fewer than four buffered
        /// bytes the loop never runs.
        /// </summary>
        private int FindFrameHeader()
        {
            for (int i = 0; i <= (_bufferIndex - HeaderSize); i++)
            {
                bool match = true;
                for (int j = 0; j < HeaderSize; j++)
                {
                    if (_buffer[i + j] != FrameHeader[j])
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Reads two bytes with the high byte first: 0x01, 0x02 give 258.
        /// </summary>
        public static ushort ToUInt16BigEndian(byte[] data, int startIndex)
        {
            return (ushort)((data[startIndex] << 8) | data[startIndex + 1]);
        }
        /// <summary>
        /// Both getters dereference _serialPort, so they need a prior successful Connect and throw
        /// NullReferenceException after Disconnect.
        /// </summary>
        public string GetPortName()
        {
            return _serialPort.PortName;
        }
        public int GetPortRate()
        {
            return _serialPort.BaudRate;
        }
        /// <summary>
        /// Only stores the size in bytes (64 gives 65536); the receive array _buffer is sized on
        /// its own.
        /// </summary>
        public void ResetBufferLength(int kilobytes)
        {
            _bufferLength = kilobytes * 1024;
        }
        public int GetBufferLength()
        {
            return _bufferLength;
        }
    }
}
