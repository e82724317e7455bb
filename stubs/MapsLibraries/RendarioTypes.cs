// Stand-in for Rendario's value types (Rendario.Types): measured values with their units and arithmetic.
using System;

namespace Rendario.Types
{
    public enum LinearUnit
    {
        Meters,
        Millimeters,
        Micrometers,
        Nanometers
    }

    public enum AngleUnit
    {
        Degrees,
        Radians
    }

    /// <summary>
    /// A value held in its SI unit (metres, radians, fraction), compared by value. Null is "no value".
    /// </summary>
    public abstract class Quantity<T> : IEquatable<T> where T : Quantity<T>
    {
        internal Quantity(double siValue)
        {
            SiValue = siValue;
        }

        internal double SiValue { get; }

        public static bool operator <(Quantity<T> left, Quantity<T> right) => left is object && right is object && left.SiValue < right.SiValue;

        public static bool operator >(Quantity<T> left, Quantity<T> right) => left is object && right is object && left.SiValue > right.SiValue;

        public static bool operator <=(Quantity<T> left, Quantity<T> right) => left is object && right is object && left.SiValue <= right.SiValue;

        public static bool operator >=(Quantity<T> left, Quantity<T> right) => left is object && right is object && left.SiValue >= right.SiValue;

        public static bool operator ==(Quantity<T> left, Quantity<T> right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(Quantity<T> left, Quantity<T> right) => !(left == right);

        public bool Equals(T other) => other is object && other.SiValue == SiValue;

        public override bool Equals(object obj) => obj is T other && Equals(other);

        public override int GetHashCode() => SiValue.GetHashCode();
    }

    public class Length : Quantity<Length>
    {
        private static readonly double[] unitsPerMeter = { 1, 1e3, 1e6, 1e9 };
        private static readonly string[] symbols = { "m", "mm", "µm", "nm" };

        public Length(double value, LinearUnit unit)
            : base(value / unitsPerMeter[(int)unit])
        {
        }

        public static Length Zero { get; } = new Length(0, LinearUnit.Meters);

        public static Length operator *(Length length, double factor) => new Length(length.SiValue * factor, LinearUnit.Meters);

        public static Length operator /(Length length, double divisor) => new Length(length.SiValue / divisor, LinearUnit.Meters);

        /// <summary>
        /// Gives the value in the largest unit in which it is at least 0.1, with the unit's symbol, e.g. "0.25 mm" for 250 µm.
        /// </summary>
        public string ToString(string format)
        {
            int unit = 0;
            while (unit < unitsPerMeter.Length - 1 && SiValue != 0 && Math.Abs(SiValue * unitsPerMeter[unit]) < 0.1)
            {
                unit++;
            }
            return (SiValue * unitsPerMeter[unit]).ToString(format) + " " + symbols[unit];
        }
    }

    public class Angle : Quantity<Angle>
    {
        public Angle(double value, AngleUnit unit)
            : base(unit == AngleUnit.Degrees ? value * Math.PI / 180 : value)
        {
        }

        public static Angle Empty { get; } = new Angle(0, AngleUnit.Radians);

        public string ToString(string format)
        {
            return (SiValue * 180 / Math.PI).ToString(format) + " °";
        }
    }

    public class Percentage : Quantity<Percentage>
    {
        public Percentage(double percent)
            : base(percent / 100)
        {
        }

        /// <summary>
        /// Gives the fraction (0..1).
        /// </summary>
        public double ToDouble() => SiValue;
    }

    public struct PointD
    {
        public static readonly PointD NULL = new PointD(double.NaN, double.NaN);

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }
}
