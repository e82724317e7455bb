// Stand-in for the limits that the MAPS application takes from the microscope for a tile layer.
// They are set when made and do not change afterwards, so their change events are never raised.
using System;
using System.ComponentModel;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;

namespace MapsHost
{
    public class TileLayerLimits : ITileLayerLimits
    {
        public LengthValue TileHfwMin { get; set; }

        public LengthValue TileHfwMax { get; set; }

        public LengthValue OriginMin { get; set; }

        public LengthValue OriginMax { get; set; }

        public LengthValue OriginZMin { get; set; }

        public LengthValue OriginZMax { get; set; }

        public AngleValue OriginRMin { get; set; }

        public AngleValue OriginRMax { get; set; }

        public AngleValue OriginTiltMin { get; set; }

        public AngleValue OriginTiltMax { get; set; }

        public uint ColumnsMin { get; set; }

        public uint ColumnsMax { get; set; }

        public uint RowsMin { get; set; }

        public uint RowsMax { get; set; }

        public uint TilesMax { get; set; }

        public double OverlapMin { get; set; }

        public double OverlapMax { get; set; }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { }
            remove { }
        }

        public event EventHandler ColumnsLimitsChanged
        {
            add { }
            remove { }
        }

        public event EventHandler RowsLimitsChanged
        {
            add { }
            remove { }
        }
    }
}
