// Stand-in for the Unity engine: JsonUtility (public fields of plain serialisable objects).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint }))
            {
                WriteValue(writer, obj, obj.GetType());
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            return ReadValue(document.RootElement, type, null);
        }

        /// <summary>
        /// Only public, writable fields count here. Unity's serializer also writes private fields
        /// marked [SerializeField], and it skips fields whose custom class or struct type is not
        /// marked [Serializable]. This stub checks neither attribute.
        /// </summary>
        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!field.IsDefined(typeof(NonSerializedAttribute), false) && !field.IsInitOnly) yield return field;
            }
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type)
        {
            switch (value)
            {
                case null when type == typeof(string):
                    writer.WriteStringValue("");
                    return;
                case null:
                    writer.WriteStartObject();
                    writer.WriteEndObject();
                    return;
                case string s:
                    writer.WriteStringValue(s);
                    return;
                case bool b:
                    writer.WriteBooleanValue(b);
                    return;
                case Enum e:
                    writer.WriteNumberValue(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                    return;
                case float f:
                    writer.WriteNumberValue(f);
                    return;
                case double d:
                    writer.WriteNumberValue(d);
                    return;
                case IConvertible c when type.IsPrimitive:
                    writer.WriteNumberValue(c.ToDecimal(CultureInfo.InvariantCulture));
                    return;
                case Object o:
                    writer.WriteStartObject();
                    writer.WriteNumber("instanceID", o.GetInstanceID());
                    writer.WriteEndObject();
                    return;
                case IList list:
                    Type element = ElementType(type);
                    writer.WriteStartArray();
                    foreach (object item in list) WriteValue(writer, item, element);
                    writer.WriteEndArray();
                    return;
            }
            writer.WriteStartObject();
            foreach (FieldInfo field in SerializedFields(value.GetType()))
            {
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.GetValue(value), field.FieldType);
            }
            writer.WriteEndObject();
        }

        private static Type ElementType(Type listType) =>
            listType.IsArray ? listType.GetElementType() : listType.IsGenericType ? listType.GetGenericArguments()[0] : typeof(object);

        private static object ReadValue(JsonElement element, Type type, object existing)
        {
            if (type == typeof(string)) return element.ValueKind == JsonValueKind.String ? element.GetString() : element.ToString();
            if (type == typeof(bool)) return element.ValueKind == JsonValueKind.True || (element.ValueKind == JsonValueKind.Number && element.GetDouble() != 0);
            if (type.IsEnum) return Enum.ToObject(type, element.ValueKind == JsonValueKind.Number ? element.GetInt64() : 0L);
            if (type.IsPrimitive || type == typeof(decimal))
            {
                double number = element.ValueKind == JsonValueKind.Number ? element.GetDouble() : 0d;
                return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            if (typeof(Object).IsAssignableFrom(type)) return existing;
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (element.ValueKind != JsonValueKind.Array) return existing;
                Type itemType = ElementType(type);
                var items = new List<object>();
                foreach (JsonElement item in element.EnumerateArray()) items.Add(ReadValue(item, itemType, null));
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(itemType, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            if (element.ValueKind != JsonValueKind.Object) return existing;
            object target = existing ?? Activator.CreateInstance(type, true);
            foreach (FieldInfo field in SerializedFields(type))
            {
                if (!element.TryGetProperty(field.Name, out JsonElement property)) continue;
                field.SetValue(target, ReadValue(property, field.FieldType, field.GetValue(target)));
            }
            return target;
        }
    }
}
