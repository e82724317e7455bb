// Stand-in for Rendario's Perseus libraries: base value types, configuration, plug-in controls and SAL data.
using System.Windows.Controls;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Length
    {
        private Length(double meters)
        {
            Meters = meters;
        }

        public static Length Empty => default(Length);

        public double Meters { get; }

        public static Length FromMeters(double meters) => new Length(meters);

        public static bool operator ==(Length left, Length right) => left.Meters == right.Meters;

        public static bool operator !=(Length left, Length right) => !(left == right);

        public override bool Equals(object obj) => obj is Length other && this == other;

        public override int GetHashCode() => Meters.GetHashCode();
    }

    public struct Angle
    {
        private Angle(double radians)
        {
            Radians = radians;
        }

        public static Angle Empty => default(Angle);

        public double Radians { get; }

        public double Degrees => Radians * 180 / System.Math.PI;

        public static Angle FromRadians(double radians) => new Angle(radians);
    }

    public struct Position
    {
        public Position(Length? x, Length? y, Length? z, Angle? r, Angle? at, Angle? bt)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
            BT = bt;
        }

        public Length? X { get; }

        public Length? Y { get; }

        public Length? Z { get; }

        public Angle? R { get; }

        public Angle? AT { get; }

        public Angle? BT { get; }
    }

    public struct ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        public static bool operator ==(ScanResolution left, ScanResolution right) => left.Width == right.Width && left.Height == right.Height;

        public static bool operator !=(ScanResolution left, ScanResolution right) => !(left == right);

        public override bool Equals(object obj) => obj is ScanResolution other && this == other;

        public override int GetHashCode() => Width * 397 ^ Height;
    }
}

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IConfigurationService
    {
        T GetSettings<T>();
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Controls
{
    public interface ISettingsTabControl
    {
        string Header { get; }

        Control Control { get; }
    }
}

namespace Rendario.Applications.SAL
{
    public interface IWdInterpolationData
    {
        PointD? Point1Position { get; }

        PointD? Point2Position { get; }

        PointD? Point3Position { get; }
    }
}
