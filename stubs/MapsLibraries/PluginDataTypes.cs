// Stand-in for the MAPS plug-in API's value types (Maps.Plugins.DataTypes) and its tile helpers.
using CSharpFunctionalExtensions;
using Maps.Plugins.Interfaces;
using Rendario.Types;

namespace Maps.Plugins.DataTypes
{
    public struct LengthValue
    {
        public LengthValue(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
    }

    public struct AngleValue
    {
        public AngleValue(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }
    }

    public struct PositionValue
    {
        public PositionValue(LengthValue? x, LengthValue? y, LengthValue? z, AngleValue? r, AngleValue? at, AngleValue? bt)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            AT = at;
            BT = bt;
        }

        public LengthValue? X { get; }

        public LengthValue? Y { get; }

        public LengthValue? Z { get; }

        public AngleValue? R { get; }

        public AngleValue? AT { get; }

        public AngleValue? BT { get; }
    }
}

namespace Maps.Plugins.Data.Helpers.Tile
{
    /// <summary>
    /// An overlap of tiles that lies within a tile layer's limits.
    /// </summary>
    public class TileOverlap
    {
        private TileOverlap()
        {
        }

        public static Result<TileOverlap> Create(Percentage overlap, ITileLayerLimits limits)
        {
            if (overlap == null)
            {
                return Result.Failure<TileOverlap>("The overlap must have a value.");
            }
            if (limits != null && (overlap.ToDouble() < limits.OverlapMin || overlap.ToDouble() > limits.OverlapMax))
            {
                return Result.Failure<TileOverlap>($"The overlap must be between {limits.OverlapMin * 100:0.##} % and {limits.OverlapMax * 100:0.##} %.");
            }
            return Result.Success(new TileOverlap());
        }
    }
}
