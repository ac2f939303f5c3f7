// Stand-in for BepInEx configuration: setting definitions, descriptions, acceptable ranges, entries and value conversion.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null is rejected here; BepInEx also throws ArgumentException for a section or
            // key that contains characters such as '=', '[' or ']'.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal minimum and maximum pass this check; BepInEx throws unless the minimum is
            // strictly lower than the maximum.
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("The maximum value is below the minimum value.", nameof(maxValue));
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        internal override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            File = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        internal ConfigFile File { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value))
                {
                    return;
                }
                _value = value;
                // A change only reaches File.OnEntryChanged; this stub has no SettingChanged event
                // on the entry, which BepInEx raises after the value changes.
                File.OnEntryChanged();
            }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        private T ClampValue(T value) =>
            Description.AcceptableValues != null && value != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only strings, booleans, enums, primitives and decimal convert; BepInEx also has
        /// converters for Unity types such as Color and Vector3 and lets callers register more
        /// through AddConverter.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type)) || type == typeof(decimal);

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType))
            {
                throw new InvalidOperationException("Cannot convert from type " + valueType);
            }
            if (valueType == typeof(string))
            {
                return Escape((string)value);
            }
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType))
            {
                throw new InvalidOperationException("Cannot convert to type " + valueType);
            }
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value.Trim());
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value.Trim(), true);
            }
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    builder.Append(c);
                    continue;
                }
                char next = text[++i];
                builder.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return builder.ToString();
        }
    }
}
