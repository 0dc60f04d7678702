/*
 * Holds what the view models write to and read back from .pqaf files. LoadData is a MessagePack
 * object with integer keys, and its type string tells which fields are filled, such as "alarm"
 * with alarmData and byteData. A single record of a changing class is kept in a RecordContainer,
 * which stores the class name plus that record's own MessagePack bytes and maps the name back to a
 * class when it is read. Line colours are stored as strings and turned back into Color values on
 * every read.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// The integer keys are the stored field positions, so renumbering or reusing a key breaks
    /// files that were already saved.
    /// </summary>
    [MessagePackObject]
    public class LoadData
    {
        [Key(0)]
        public string type { get; set; }
        [Key(1)]
        public Dictionary<string, float[]> recodeData { get; set; }
        [Key(2)]
        public Dictionary<string, List<float>> recodeDataInrush { get; set; }
        [Key(3)]
        public List<int> param0 { get; set; }
        [Key(4)]
        public List<int> param1 { get; set; }
        [Key(5)]
        public byte[] byteData { get; set; }
        [Key(6)]
        public List<ALarmItem> alarmData { get; set; } = new List<ALarmItem>();
        [Key(7)]
        public RecordContainer RecordContainer { get; set; }
        /// <summary>
        /// Each get deserializes a new object from RecordContainer. A set stores the value through
        /// RecordContainer.Create, and null clears it.
        /// </summary>
        [IgnoreMember]
        public object currentRecord
        {
            get => RecordContainer?.GetRecord();
            set => RecordContainer = value != null ? RecordContainer.Create(value) : null;
        }
        /// <summary>
        /// Returns null when there is no container, the type name is unknown, deserialization fails
        /// or the record isn't a T.
        /// </summary>
        public T GetCurrentRecord<T>() where T : class
        {
            return RecordContainer?.GetRecord<T>();
        }

        [Key(8)]
        public Dictionary<string, string> LineColorsSerialized { get; set; }

        [IgnoreMember]
        public Dictionary<string, Color> LineColors
        {
            // Each get builds a new dictionary, so changing the returned map stores nothing;
            // assign a dictionary to save it.
            get => DeserializeColors();
            set => SerializeColors(value);
        }

        /// <summary>
        /// Registers the same four classes the type map already lists, so these calls only rewrite
        /// identical entries.
        /// </summary>
        static LoadData()
        {
            RecordContainer.RegisterType<AsyncRecord>();
            RecordContainer.RegisterType<TranRecord>();
            RecordContainer.RegisterType<TrendRecord>();
            RecordContainer.RegisterType<InrushRecord>();
        }

        // 颜色反序列化（本地字符串）
        private Dictionary<string, Color> DeserializeColors()
        {
            // A missing map reads as an empty dictionary, not null.
            if (LineColorsSerialized == null)
                return new Dictionary<string, Color>();

            var dict = new Dictionary<string, Color>();
            foreach (var kvp in LineColorsSerialized)
            {
                // A string that ColorConverter can't parse drops only that entry.
                try
                {
                    dict[kvp.Key] = (Color)(System.Windows.Media.ColorConverter.ConvertFromString(kvp.Value));
                }
                catch { }
            }
            return dict;
        }
        // 颜色序列化
        private void SerializeColors(Dictionary<string, Color> colors)
        {
            if (colors == null)
            {
                LineColorsSerialized = null;
                return;
            }
            LineColorsSerialized = new Dictionary<string, string>();
            foreach (var kvp in colors)
            {
                // Color.ToString gives a "#AARRGGBB" string, which
                // ColorConverter.ConvertFromString can parse back.
                LineColorsSerialized[kvp.Key] = kvp.Value.ToString();
            }
        }
    }
    /// <summary>
    /// Lets different record classes share key 7 of LoadData by storing a class name next to the
    /// serialized bytes.
    /// </summary>
    [MessagePackObject]
    public class RecordContainer
    {
        /// <summary>
        /// Static map shared by all instances from the short class name to the class; GetRecord can
        /// only restore names listed here.
        /// </summary>
        private static readonly Dictionary<string, Type> _typeMap = new Dictionary<string, Type>
    {
        { "AsyncRecord", typeof(AsyncRecord) },
        { "TranRecord", typeof(TranRecord) },
        { "TrendRecord", typeof(TrendRecord) },
        { "InrushRecord", typeof(InrushRecord) }
    };

        public static void RegisterType<T>(string typeName = null) where T : class
        {
            // The key defaults to the short class name, matching the TypeName that Create writes.
            var key = typeName ?? typeof(T).Name;
            _typeMap[key] = typeof(T);
        }

        [Key(0)]
        public string TypeName { get; set; }      // e.g. "AsyncRecord"
        [Key(1)]
        public byte[] Data { get; set; }          // MessagePack.Serialize(record) 的结果

        /// <summary>
        /// Stores only the short class name, without its namespace, so two classes with the same
        /// name would share one map entry.
        /// </summary>
        public static RecordContainer Create(object record)
        {
            if (record == null) return null;
            var type = record.GetType();
            return new RecordContainer
            {
                TypeName = type.Name,
                Data = MessagePackSerializer.Serialize(type, record)
            };
        }

        public object GetRecord()
        {
            // A container without bytes or a name gives null, the same result as a failed read.
            if (this.Data == null || string.IsNullOrEmpty(this.TypeName))
                return null;

            try
            {
                // The exception for an unknown name is caught below, so callers always get null
                // instead of an error.
                if (!_typeMap.TryGetValue(TypeName, out var concreteType))
                    throw new InvalidOperationException($"未知类型: {TypeName}");

                // 直接按声明的具体类型反序列化
                return MessagePackSerializer.Deserialize(concreteType, Data);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The "as" cast gives null when the stored record is of another class.
        /// </summary>
        public T GetRecord<T>() where T : class
        {
            return GetRecord() as T;
        }
    }



    /// <summary>
    /// Record kept through RecordContainer; only the keyed properties are stored.
    /// </summary>
    [MessagePackObject]
    public class AsyncRecord
    {
        [Key(0)]
        public int currentTypeIndex { get; set; }
        [Key(1)]
        public float[] currentParmData { get; set; }
        [Key(2)]
        public string StartTime { get; set; }
        [Key(3)]
        public string EndTime { get; set; }



    }
    /// <summary>
    /// Record kept through RecordContainer; a_precision and v_precision are stored as raw bytes.
    /// </summary>
    [MessagePackObject]
    public class TranRecord
    {
        [Key(0)]
        public int No { get; set; }
        [Key(1)]
        public string FileName { get; set; }
        [Key(2)]
        public string Time { get; set; }
        [Key(3)]
        public int LineType { get; set; }
        [Key(4)]
        public byte[] a_precision { get; set; }
        [Key(5)]
        public byte[] v_precision { get; set; }
        [Key(6)]
        public int filter { get; set; }
        [Key(7)]
        public float freq { get; set; }
    }
    /// <summary>
    /// Record kept through RecordContainer; Xiebo0 and Xiebo1 start as empty objects so they are
    /// never null after construction.
    /// </summary>
    [MessagePackObject]
    public class TrendRecord
    {
        [Key(0)]
        public int No { get; set; }
        [Key(1)]
        public string FileName { get; set; }
        [Key(2)]
        public string StartTime { get; set; }
        [Key(3)]
        public string EndTime { get; set; }
        [Key(4)]
        public int Duration { get; set; }
        [Key(5)]
        public long AllDots { get; set; }
        [Key(6)]
        public List<string> ParamList { get; set; }
        [Key(7)]
        public int AllGroup { get; set; }
        [Key(8)]
        public long ParamsDots { get; set; }
        [Key(9)]
        public XieBoInfo Xiebo0 { get; set; } = new XieBoInfo();
        [Key(10)]
        public XieBoInfo Xiebo1 { get; set; } = new XieBoInfo();

        [Key(11)]
        public int LineType { get; set; }
        [Key(12)]
        public byte[] a_precision { get; set; }
        [Key(13)]
        public byte[] v_precision { get; set; }
    }
    /// <summary>
    /// Record kept through RecordContainer; the Rms_Max and Peak_Max maps store float values under
    /// string keys.
    /// </summary>
    [MessagePackObject]
    public class InrushRecord
    {
        [Key(0)]
        public int Threshold { get; set; }
        [Key(1)]
        public string TS_Unit { get; set; }
        [Key(2)]
        public string TriggerChannel { get; set; }
        [Key(3)]
        public string HuiCha { get; set; }
        [Key(4)]
        public string BeginTime { get; set; }
        [Key(5)]
        public long DurationTime { get; set; }
        [Key(6)]
        public int AllT { get; set; }
        [Key(7)]
        public int LineType { get; set; }
        [Key(8)]
        public Dictionary<string, float> Rms_Max { get; set; }
        [Key(9)]
        public Dictionary<string, float> Peak_Max { get; set; }

        [Key(10)]
        public byte[] a_precision { get; set; }
        [Key(11)]
        public byte[] v_precision { get; set; }

    }
    /// <summary>
    /// 截图列表（0x22/0x08）中的一项；No 为列表序号，只用于保存的文件名，下载请求用表格行号。
    /// </summary>
    public class PhotoRecord
    {
        public int No { get; set; }
        public int Id { get; set; }
        public string PhotoType { get; set; }
        public string Time { get; set; }
    }
    /// <summary>
    /// Nested in TrendRecord under keys 9 and 10; as a MessagePack object of its own, it is stored
    /// with its own integer keys.
    /// </summary>
    [MessagePackObject]
    public class XieBoInfo
    {
        [Key(0)]
        public string Name { get; set; }
        [Key(1)]
        public int startCount { get; set; }
        [Key(2)]
        public int endCount { get; set; }

        [Key(3)]
        public bool IsSingle { get; set; }

        [Key(4)]
        public int GroupNum { get; set; }
    }
}
