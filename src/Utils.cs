/*
 * Static helpers and lookup tables for the analyser: unit and decimal-place tables for voltage and
 * current, parameter sizes, and color and interval lists. Byte helpers turn payload slices into
 * floats, big-endian bit arrays and little-endian ushorts. The image helpers build a WPF bitmap
 * from 16-bit RGB565 pixels. JSON helpers read arrays and objects into lists, float arrays and
 * dictionaries, and the formatting helper truncates rather than rounds. The methods keep no state,
 * while the public static fields are mutable and shared; MainWindow can overwrite defaultPath from
 * user settings at startup.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// 提供电能质量分析仪相关的工具类方法和静态数据，包括数据转换、色彩映射和常量定义。
    /// </summary>
    internal class Utils
    {
        /// <summary>
        /// 默认数据存储路径。
        /// </summary>
        public static string defaultPath = @"C:\PowerQualityAnalyser";

        /// <summary>
        /// 图表颜色选项集合。
        /// </summary>
        public static System.Collections.ObjectModel.Collection<System.Windows.Media.Color> colors =
            new System.Collections.ObjectModel.Collection<System.Windows.Media.Color>(
                new List<Color>
                {
                Colors.Yellow,
                Colors.Orange,
                Colors.Red,
                Colors.IndianRed,
                Colors.DarkRed,
                Colors.Chartreuse,
                Colors.DarkGreen,
                Colors.Aqua,
                Colors.DodgerBlue,
                Colors.DarkBlue,
                Colors.LightGray,
                Colors.DimGray,
                Colors.White,
                Colors.Black,
                Colors.DimGray,
                });

        /// <summary>
        /// 电流数据字符串截取小数点位数选项。
        /// </summary>
        public static int[] ADotOpt = { 0, 2, 1, 0 };

        /// <summary>
        /// 电压数据字符串截取小数点位数选项，需要通过UIndex 索引 电压数组的范围为 2-8。
        /// </summary>
        public static int[] VDotOpt = { 1, 0, 2, 1, 1, 2, 1, 0, 2 };

        /// <summary>
        /// 电流单位选项。
        /// </summary>
        public static string[] AUnitOpt = { "mA", "A", "A", "A" };

        /// <summary>
        /// 电压单位选项，需要通过UIndex 索引 电压数组。
        /// </summary>
        public static string[] VUnitOpt = { "V", "V", "kV", "kV", "kV", "MV", "MV", "MV", "GV" };

        /// <summary>
        /// 谐波参数选项。
        /// </summary>
        public static string[] huiCha = new string[] {"0%", "1%", "2%", "5%", "10%", "20%", "50%", "100%" };

        /// <summary>
        /// 冲击电流记录名称。
        /// </summary>
        public static string[] inrushRecordName = { "Hz",
            "V1rms", "V2rms", "V3rms",
            "A1rms", "A2rms", "A3rms",
            "V1peak", "V2peak", "V3peak",
            "A1peak", "A2peak", "A3peak",
            "V1", "V2", "V3", "VN",
            "A1", "A2", "A3", "AN",
        };

        public static string[] photoTypes = new string[]
        {
            "WAVE",
            "HARM",
            "W",
            "TREND",
            "ALARM",
            "TRAN",
            "INRUSH",
            "CAPTRUE",
            "PHOTO",
            "SETUP",
            "HELP"
        };
        /// <summary>
        /// 趋势记录时间间隔（秒）。
        /// </summary>
        public static int[] timeInterval = new int[]
        {
            1,
            5,
            20,
            60,
            120,
            300,
            600,
            900,
            3600
        };

        /// <summary>
        /// 21 entries whose values CalculateGroupCount reads in enumeration order, pairing the
        /// first entry with bit 23 and the last with bit 3, so reordering the entries changes its
        /// results.
        /// </summary>
        public static Dictionary<string, int> paramsName = new Dictionary<string, int>
        {
            { "Urms", 3}, {"Uthd", 3}, {"Ucf", 3 }, { "Uunb",1 }, { "Hz",1 },
            {"Vrms", 4}, {"Vthd", 3}, { "Vcf",3 }, {"Vunb",1 }, {"PST",3 },
            {"Arms", 4}, {"Athd", 3}, { "Acf",3 }, {"Aunb",1 }, {"KF",3 },
            {"W", 4 }, {"VAR", 4}, { "VA",4 }, {"PF", 3 }, {"cosɸ",3 }, {"tanɸ",3 }
        };

        /// <summary>
        /// 快速转换字节数组到浮点数组。
        /// </summary>
        public static float[] ConvertBytesToFloatsFast(byte[] byteArray, int start, int length)
        {
            if (byteArray == null) throw new ArgumentNullException(nameof(byteArray));
            if (length < 0) throw new ArgumentException("长度不能为负数", nameof(length));
            // Checks run in this order: null, negative length, length not a multiple of 4, then an
            // early empty result. A length of 0 therefore returns an empty array even when start
            // is out of range.
            if (length % 4 != 0)
                throw new ArgumentException($"字节长度必须是4的倍数，当前长度: {length}", nameof(length));

            if (length == 0)
                return Array.Empty<float>();


            // start must point inside the array; for a 100-byte array, start 100 throws here even
            // though it is the end boundary.
            if (start < 0 || start >= byteArray.Length)
                throw new ArgumentException($"起始索引 {start} 超出范围 [0, {byteArray.Length - 1}]", nameof(start));

            // start 8 with length 16 needs at least 24 bytes and yields 4 floats from bytes 8 to
            // 23.
            if (start + length > byteArray.Length)
                throw new ArgumentException($"数据不足：需要从索引 {start} 开始读取 {length} 字节，" +
                                          $"但数组长度只有 {byteArray.Length}，可用字节: {byteArray.Length - start}", nameof(length));
            float[] floatArray = new float[length / 4];
            // BlockCopy copies raw bytes, so each float is read in the machine's byte order, which
            // is little-endian on x86 and x64.
            Buffer.BlockCopy(byteArray, start, floatArray, 0, length);

            return floatArray;
        }
        /// <summary>
        /// Bits run most significant first within each byte, unlike the BitArray(byte[])
        /// constructor. Byte 0x80 sets index 0, 0x01 sets index 7, and two bytes give 16 bits.
        /// </summary>
        public static BitArray CreateBigEndianBitArrayDirect(byte[] bytes)
        {
            BitArray bitArray = new BitArray(bytes.Length * 8);

            for (int byteIndex = 0; byteIndex < bytes.Length; byteIndex++)
            {
                byte currentByte = bytes[byteIndex];
                for (int bitIndex = 0; bitIndex < 8; bitIndex++)
                {
                    bool bit = (currentByte & (1 << (7 - bitIndex))) != 0;
                    bitArray[byteIndex * 8 + bitIndex] = bit;
                }
            }
            return bitArray;
        }
        /// <summary>
        /// Treats the three bytes as a 24-bit mask and adds the paramsName value for each set bit
        /// from 23 down to 3; bits 2 to 0 are ignored. b1 = 0xC0 sets bits 23 and 22, adding Urms 3
        /// and Uthd 3 for 6. b3 = 0x08 sets bit 3, which adds tanɸ 3.
        /// </summary>
        public static int CalculateGroupCount(byte b1, byte b2, byte b3)
        {
            // 将3个字节组合成24位数字（大端序）
            int combined = (b1 << 16) | (b2 << 8) | b3;
            int itemSum = 0;
            // Values is copied to an array once per call so each set bit can be matched to an
            // entry by position.
            int[] itemNum = paramsName.Values.ToArray();
            // 检查第23位到第3位
            for (int i = 0; i < 21; i++)
            {
                int bitPosition = 23 - i;
                if (((combined >> bitPosition) & 1) == 1)
                {
                    itemSum += itemNum[i];
                }
            }
            return itemSum;
        }
        /// <summary>
        /// Counts odd integers in the inclusive range, first raising an even start to the next odd
        /// number. From 2 to 9 the start becomes 3, and (9 - 3) / 2 + 1 = 4 counts 3, 5, 7 and 9. A
        /// start past end, or 4 to 4, gives 0. A negative odd start stays as it is, since -3 % 2 is
        /// -1.
        /// </summary>
        public static int CountOddNumbersMath(int start, int end)
        {
            // 确保start是奇数
            if (start % 2 == 0) start++;
            if (start > end) return 0;
            return (end - start) / 2 + 1;
        }
        /// <summary>
        /// 将字节数组转换为小端序的 ushort 数组。
        /// 每2个字节转换为一个 ushort，低位字节在前。
        /// </summary>
        /// <param name="byteArray">输入的字节数组，长度必须是偶数</param>
        /// <returns>转换后的 ushort 数组</returns>
        /// <exception cref="ArgumentException">当输入数组长度为奇数时抛出</exception>
        public static ushort[] ConvertBytesToUShortsLittleEndian(byte[] byteArray)
        {
            // An odd length throws; an empty array returns an empty result.
            if (byteArray.Length % 2 != 0)
            {
                throw new ArgumentException("字节数组长度必须是偶数");
            }

            ushort[] result = new ushort[byteArray.Length / 2];

            for (int i = 0; i < result.Length; i++)
            {
                // Bytes 0x34, 0x12 give 0x1234.
                int index = i * 2;
                // 小端序：低字节在前
                result[i] = (ushort)(byteArray[index] | (byteArray[index + 1] << 8));
            }

            return result;
        }
        /// <summary>
        /// The top 5 bits (red in RGB565) land at offset 2, the Bgra32 red slot, and the low 5 bits
        /// (blue) at offset 0. For example, 0xF800 gives pure red 0xF8.
        /// </summary>
        public static BitmapSource CreateColorImageFromRGB565(ushort[] pixelData, int width, int height)
        {
            // 将 RGB565 转换为 Bgra32 格式的字节数组（4 字节/像素）
            byte[] pixelBytes = new byte[width * height * 4]; // Bgra32 每像素 4 字节

            // Iterates over pixelData, not width * height. Shorter input leaves the remaining
            // pixels at zero, which is transparent black, and longer input runs past pixelBytes
            // and throws IndexOutOfRangeException.
            for (int i = 0; i < pixelData.Length; i++)
            {
                ushort rgb565 = pixelData[i];

                // 从 RGB565 提取各个分量
                byte red = (byte)((rgb565 & 0xF800) >> 8);  // 这是红色
                // The six green bits (5 to 10) shift into bits 2 to 7, so 0x07E0 gives 0xFC.
                byte green = (byte)((rgb565 & 0x07E0) >> 3); // 绿色
                // Blue's five bits move to the top of the byte, so full blue is 0xF8 and the low
                // three bits stay zero, as with red.
                byte blue = (byte)((rgb565 & 0x001F) << 3);   // 这是蓝色

                // 计算字节数组中的位置（每个像素4字节：BGRA）
                int byteIndex = i * 4;

                // Bgra32 格式的顺序是 Blue, Green, Red, Alpha
                pixelBytes[byteIndex] = blue;     // Blue
                pixelBytes[byteIndex + 1] = green;  // Green
                pixelBytes[byteIndex + 2] = red;    // Red
                pixelBytes[byteIndex + 3] = 255;    // Alpha (完全不透明)
            }

            // 创建并返回位图
            return BitmapSource.Create(
                width,
                height,
                96, 96,
                PixelFormats.Bgra32,  // 使用 Bgra32 格式
                null,
                pixelBytes,
                width * 4); // 每行字节数 = 宽度 * 4 (BGRA)
        }
        /// <summary>
        /// Requires exactly two bytes per pixel: 320 by 240 needs 153600 bytes, and any other
        /// length throws before conversion. An exact length also makes the pixel loop cover the
        /// whole image.
        /// </summary>
        public static BitmapSource CreateImageFrom16BitBytes(byte[] rawData, int width, int height)
        {
            // 计算期望的数据长度
            int expectedBytes = width * height * 2;

            if (rawData.Length != expectedBytes)
            {
                throw new ArgumentException($"数据长度不匹配。期望: {expectedBytes}, 实际: {rawData.Length}");
            }
            // 将像素数据按小端序转换
            ushort[] pixelData = Utils.ConvertBytesToUShortsLittleEndian(rawData);

            // 使用彩色版本方法
            return CreateColorImageFromRGB565(pixelData, width, height);
        }
        /// <summary>
        /// json must be an array, otherwise EnumerateArray throws InvalidOperationException. JSON
        /// null elements become null strings, and non-string elements make GetString throw.
        /// </summary>
        public static List<string> JsonToListString(JsonElement json)
        {
            List<string> list = new List<string>();
            // 遍历数组
            foreach (JsonElement element in json.EnumerateArray())
            {
                string value = element.GetString();
                list.Add(value);
            }
            return list;
        }
        /// <summary>
        /// Elements are indexed by position after the length is read, so json must be an array of
        /// numbers; an element that is not a number makes GetSingle throw.
        /// </summary>
        public static float[] JsonToFloatArray(JsonElement json)
        {
            int len = json.GetArrayLength();
            float[] array = new float[len];
            for (int i = 0; i < len; i++)
            {
                array[i] = json[i].GetSingle();
            }
            return array;
        }
        public static Dictionary<string, float> JsonToDictionaryF(JsonElement json)
        {
            Dictionary<string, float> dict = new Dictionary<string, float>();
            foreach (JsonProperty element in json.EnumerateObject())
            {
                string name = element.Name;
                JsonElement value = element.Value;
                // Each value is read as a double and narrowed to float, so it must be a JSON
                // number.
                float data = (float)value.GetDouble();
                // Add throws ArgumentException if the object repeats a property name.
                dict.Add(name, data);
            }
            return dict;
        }
        /// <summary>
        /// Truncates toward zero instead of rounding, then prints exactly decimalPlaces digits.
        /// With 2 places, -1.239 becomes 1.239; 123.9 truncates to 123; the result 1.23 is negated
        /// and prints as -1.23.
        /// </summary>
        public static string ToStringTruncate(float value, int decimalPlaces)
        {
            float multiplier = (float)Math.Pow(10, decimalPlaces);
            bool nonNegative = value >= 0;
            if (!nonNegative)
            {
                value = -value;
            }
            // The arithmetic is done in float, so the scaled value can carry float rounding before
            // it is truncated.
            float truncated = (float)Math.Truncate(value * multiplier) / multiplier;
            if (!nonNegative)
            {
                truncated = -truncated; 
            }
            string format = "F" + decimalPlaces;
            return truncated.ToString(format);
        }
        /// <summary>
        /// Ignores NaN and both infinities. Null or empty input throws ArgumentException, and an
        /// array with no finite value throws InvalidOperationException. {NaN, 3, -1, +Infinity}
        /// gives (-1, 3).
        /// </summary>
        public static (float min, float max) GetValidMinMax(float[] array)
        {
            if (array == null || array.Length == 0)
                throw new ArgumentException("数组不能为空");

            // Nullable, so the first finite element sets both bounds whatever its sign.
            float? min = null;
            float? max = null;

            foreach (var item in array)
            {
                // 检查是否是有效的数字（不是NaN和Infinity）
                if (!float.IsNaN(item) && !float.IsInfinity(item))
                {
                    if (!min.HasValue || item < min.Value)
                        min = item;

                    if (!max.HasValue || item > max.Value)
                        max = item;
                }
            }

            if (!min.HasValue)
                throw new InvalidOperationException("数组中没有有效值");

            return (min.Value, max.Value);
        }
    }
}
