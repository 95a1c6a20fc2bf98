// Stand-in for the database value types of the Telvovio.General library (GString, GInt16, GInt32,
// GDateTime), which cannot be had here. A value is null when it holds no value, as a database NULL.
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Telvovio.General
{
    /// <summary>
    /// Marker of the library's objects.
    /// </summary>
    public interface IGObject
    {
    }

    /// <summary>
    /// A value that is passed to and read from the database.
    /// </summary>
    public interface IGDbType
    {
        /// <summary>The value for a parameter, DBNull when null.</summary>
        object DbValue { get; }

        /// <summary>Takes a value read from the database; DBNull or null makes it null.</summary>
        void SetDbValue(object value);
    }

    [JsonConverter(typeof(GDbTypeJsonConverter))]
    public class GString : IGDbType
    {
        private string m_Value;

        public GString()
        {
        }

        public GString(int length, bool isNull = false)
        {
            m_Value = isNull ? null : String.Empty;
        }

        public GString(string value)
        {
            m_Value = value;
        }

        public static GString Null
        {
            get { return new GString(); }
        }

        public bool IsNull
        {
            get { return m_Value == null; }
        }

        public bool IsNullOrEmpty
        {
            get { return String.IsNullOrEmpty(m_Value); }
        }

        public string BaseValueTrimmed
        {
            get { return m_Value == null ? null : m_Value.Trim(); }
        }

        public object DbValue
        {
            get { return (object)m_Value ?? DBNull.Value; }
        }

        public void SetDbValue(object value)
        {
            m_Value = (value == null || value is DBNull) ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static implicit operator string(GString value)
        {
            return value == null ? null : value.m_Value;
        }

        public static implicit operator GString(string value)
        {
            return new GString(value);
        }

        public static implicit operator GString(GInt32 value)
        {
            return new GString(value == null || value.IsNull ? null : value.BaseValue.ToString(CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return m_Value ?? String.Empty;
        }
    }

    [JsonConverter(typeof(GDbTypeJsonConverter))]
    public class GInt16 : IGDbType
    {
        private short? m_Value;

        public GInt16()
        {
        }

        public GInt16(int value)
        {
            m_Value = (short)value;
        }

        public static GInt16 Null
        {
            get { return new GInt16(); }
        }

        public bool IsNull
        {
            get { return !m_Value.HasValue; }
        }

        public object DbValue
        {
            get { return (object)m_Value ?? DBNull.Value; }
        }

        public void SetDbValue(object value)
        {
            m_Value = (value == null || value is DBNull) ? (short?)null : Convert.ToInt16(value, CultureInfo.InvariantCulture);
        }

        public static bool operator ==(GInt16 left, int right)
        {
            return !ReferenceEquals(left, null) && left.m_Value == right;
        }

        public static bool operator !=(GInt16 left, int right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return m_Value.HasValue ? m_Value.Value.ToString(CultureInfo.InvariantCulture) : String.Empty;
        }
    }

    [JsonConverter(typeof(GDbTypeJsonConverter))]
    public class GInt32 : IGDbType
    {
        private int? m_Value;

        public GInt32()
        {
        }

        public GInt32(int value)
        {
            m_Value = value;
        }

        public bool IsNull
        {
            get { return !m_Value.HasValue; }
        }

        public int BaseValue
        {
            get { return m_Value.Value; }
        }

        public object DbValue
        {
            get { return (object)m_Value ?? DBNull.Value; }
        }

        /// <summary>Ids stored as text (char columns) are taken by their digits.</summary>
        public void SetDbValue(object value)
        {
            m_Value = (value == null || value is DBNull) ? (int?)null : Convert.ToInt32(value is string text ? text.Trim() : value, CultureInfo.InvariantCulture);
        }

        public static implicit operator GInt32(int value)
        {
            return new GInt32(value);
        }

        public override string ToString()
        {
            return m_Value.HasValue ? m_Value.Value.ToString(CultureInfo.InvariantCulture) : String.Empty;
        }
    }

    [JsonConverter(typeof(GDbTypeJsonConverter))]
    public class GDateTime : IGDbType
    {
        private DateTime? m_Value;

        public GDateTime()
        {
        }

        public GDateTime(DateTime? value)
        {
            m_Value = value;
        }

        public bool IsNotNull
        {
            get { return m_Value.HasValue; }
        }

        public DateTime BaseValue
        {
            get { return m_Value.Value; }
        }

        public object DbValue
        {
            get { return (object)m_Value ?? DBNull.Value; }
        }

        public void SetDbValue(object value)
        {
            m_Value = (value == null || value is DBNull) ? (DateTime?)null : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        public static implicit operator GDateTime(DateTime value)
        {
            return new GDateTime(value);
        }

        public override string ToString()
        {
            return m_Value.HasValue ? m_Value.Value.ToString("s", CultureInfo.InvariantCulture) : String.Empty;
        }
    }

    public static class GExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return String.IsNullOrEmpty(value);
        }

        public static bool HasValue(this GDateTime value)
        {
            return value != null && value.IsNotNull;
        }
    }

    /// <summary>
    /// Writes a G-type as its plain value and reads it back from one.
    /// </summary>
    public class GDbTypeJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IGDbType).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            IGDbType value = (IGDbType)Activator.CreateInstance(objectType);
            value.SetDbValue(reader.Value);
            return value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            object dbValue = ((IGDbType)value).DbValue;
            writer.WriteValue(dbValue is DBNull ? null : dbValue);
        }
    }
}
