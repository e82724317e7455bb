// Stand-in for MAPS's common libraries (Maps.Common.*, Maps.LoggingService, Maps.Licensing.Interfaces):
// the value conversions, tiling geometry and helpers do the real work; the rest are declarations.
using System;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Rendario.Types;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Maps.Common
{
    public class LockChangedEventArgs : EventArgs
    {
    }
}

namespace Maps.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}

namespace Maps.Common.Extensions
{
    /// <summary>
    /// Conversions from the Perseus base types.
    /// </summary>
    public static class BaseTypesConversions
    {
        public static Length ToRendarioType(this BaseLength length) => new Length(length.Meters, LinearUnit.Meters);

        public static Angle ToRendarioType(this BaseAngle angle) => new Angle(angle.Radians, AngleUnit.Radians);

        public static LengthValue ToPluginType(this BaseLength length) => new LengthValue(length.Meters);

        public static PositionValue ToPluginType(this Position position)
        {
            return new PositionValue(position.X?.ToPluginType(), position.Y?.ToPluginType(), position.Z?.ToPluginType(),
                ToAngleValue(position.R), ToAngleValue(position.AT), ToAngleValue(position.BT));
        }

        private static AngleValue? ToAngleValue(BaseAngle? angle) => angle.HasValue ? new AngleValue(angle.Value.Radians) : (AngleValue?)null;
    }

    /// <summary>
    /// Conversions from the Rendario and plug-in types.
    /// </summary>
    public static class RendarioTypesConversions
    {
        public static BaseLength ToBaseType(this Length length) => BaseLength.FromMeters(length.SiValue);

        public static BaseAngle ToBaseType(this Angle angle) => BaseAngle.FromRadians(angle.SiValue);

        public static Length ToRendarioType(this LengthValue length) => new Length(length.Meters, LinearUnit.Meters);

        public static Angle ToRendarioType(this AngleValue angle) => new Angle(angle.Radians, AngleUnit.Radians);

        public static Percentage ToRendarioType(this double fraction) => new Percentage(fraction * 100);

        public static Position ToBaseType(this PositionValue position)
        {
            return new Position(ToBaseLength(position.X), ToBaseLength(position.Y), ToBaseLength(position.Z),
                ToBaseAngle(position.R), ToBaseAngle(position.AT), ToBaseAngle(position.BT));
        }

        private static BaseLength? ToBaseLength(LengthValue? length) => length.HasValue ? BaseLength.FromMeters(length.Value.Meters) : (BaseLength?)null;

        private static BaseAngle? ToBaseAngle(AngleValue? angle) => angle.HasValue ? BaseAngle.FromRadians(angle.Value.Radians) : (BaseAngle?)null;
    }
}

namespace Maps.Common.TilingMath
{
    /// <summary>
    /// Geometry of a row of tiles: n tiles of size t that overlap by the fraction o cover t * (n - (n - 1) * o).
    /// </summary>
    public static class StagePositioning
    {
        public static Length GetTotalSize(uint count, Length tileSize, Percentage overlap) => tileSize * Coverage(count, overlap);

        public static Length GetTileSize(uint count, Length totalSize, Percentage overlap) => totalSize / Coverage(count, overlap);

        /// <summary>
        /// Gets the fewest tiles that cover the total size.
        /// </summary>
        public static uint GetTileCount(Length tileSize, Length totalSize, Percentage overlap)
        {
            double o = overlap.ToDouble();
            double count = Math.Ceiling((totalSize.SiValue / tileSize.SiValue - o) / (1 - o) - 1e-9);
            return (uint)Math.Max(1, count);
        }

        private static double Coverage(uint count, Percentage overlap) => count - (count - 1.0) * overlap.ToDouble();
    }
}

namespace Maps.Common.Types
{
    public static class Decimal
    {
        public static bool DoubleEqualsWithDelta(double a, double b) => Math.Abs(a - b) < 1e-10;
    }
}

namespace Maps.Common.Various
{
    public static class ColorUtilities
    {
        public static System.Windows.Media.Color ToMediaColor(System.Drawing.Color color) => System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

        public static System.Drawing.Color ToDrawingColor(System.Windows.Media.Color color) => System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
    }
}

namespace Maps.Common.Services
{
    /// <summary>
    /// The application's services, for code that is not handed a service locator.
    /// </summary>
    public static class MapsServices
    {
        private static IServiceLocator serviceLocator;

        /// <summary>
        /// Called by the application when it starts, with the locator of its services.
        /// </summary>
        public static void Register(IServiceLocator locator)
        {
            serviceLocator = locator;
        }

        public static T GetService<T>() => serviceLocator.GetService<T>();
    }

    public static class UiLog
    {
        public static void LogUiAction(string message, string source) => LoggingService.Log.Trace(source, message);
    }
}

namespace Maps.Common.PerseusBase.Settings
{
    public interface IHistogramSettings
    {
        double BlackTailPercent { get; }

        double WhiteTailPercent { get; }
    }
}

namespace Maps.LoggingService
{
    /// <summary>
    /// Writes the log to the console.
    /// </summary>
    public static class Log
    {
        public static void Trace(object sender, string message) => Console.WriteLine($"TRACE [{sender}] {message}");

        public static void Warning(string message) => Console.WriteLine($"WARNING {message}");

        public static void Error(string message, Exception e) => Console.WriteLine($"ERROR {message} {e}");

        public static void Error(object sender, string message, Exception e) => Error($"[{sender}] {message}", e);
    }
}

namespace Maps.Licensing.Interfaces
{
    public enum LicenseOptionName
    {
        MultipleImages,
        OpticalTileAcquisition
    }

    public interface ILicense
    {
        bool IsActivated { get; }
    }

    public interface ILicenseService
    {
        ILicense GetLicense(LicenseOptionName option);
    }
}
