// Working replacement of BepInEx's acceptable values: the base class and the inclusive range that clamps a setting.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value.</summary>
        public abstract object Clamp(object value);

        /// <summary>The line written to the config file under the setting's description.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue is smaller than minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }

        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }
}
