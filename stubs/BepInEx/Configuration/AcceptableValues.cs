// Stands in for BepInEx.Configuration's AcceptableValueBase, AcceptableValueRange<T> and AcceptableValueList<T>.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract partial class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        /// <summary>
        /// This stub writes both bounds through TomlTypeConverter, while BepInEx's own
        /// AcceptableValueRange puts MinValue and MaxValue into the text with their plain ToString.
        /// </summary>
        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
                + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }

    public partial class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value)
        {
            return IsValid(value) ? value : AcceptableValues[0];
        }

        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(x => x.Equals(v));
        }

        /// <summary>
        /// Each value is written through TomlTypeConverter here, while BepInEx's own
        /// AcceptableValueList joins the values' plain ToString results.
        /// </summary>
        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
        }
    }
}
