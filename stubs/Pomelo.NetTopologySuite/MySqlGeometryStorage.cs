// Stand-in for Pomelo's NetTopologySuite plugin (Pomelo.EntityFrameworkCore.MySql.NetTopologySuite),
// written for this project: that package is not served by the NuGet registry here.

using System.Buffers.Binary;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace Pomelo.NetTopologySuite
{
    /// <summary>
    /// MariaDB/MySQL internal geometry format: a 4-byte little-endian SRID followed by the
    /// geometry's WKB (2D).
    /// </summary>
    public static class MySqlGeometryStorage
    {
        public const int SridLength = 4;

        public static byte[] Write(Geometry geometry)
        {
            ArgumentNullException.ThrowIfNull(geometry);

            // WKBWriter is not documented as thread-safe, so use a fresh one per call.
            var wkb = new WKBWriter(ByteOrder.LittleEndian, handleSRID: false, emitZ: false, emitM: false)
                .Write(geometry);

            var result = new byte[SridLength + wkb.Length];
            BinaryPrimitives.WriteInt32LittleEndian(result, geometry.SRID);
            wkb.CopyTo(result, SridLength);
            return result;
        }

        public static Geometry Read(byte[] value)
        {
            ArgumentNullException.ThrowIfNull(value);
            if (value.Length < SridLength + 5)
            {
                throw new FormatException(
                    $"A spatial value needs at least {SridLength + 5} bytes (SRID + WKB header); got {value.Length}.");
            }

            var srid = ReadSrid(value);
            var geometry = new WKBReader().Read(value.AsSpan(SridLength).ToArray());
            geometry.SRID = srid;
            return geometry;
        }

        public static int ReadSrid(byte[] value)
            => BinaryPrimitives.ReadInt32LittleEndian(value);
    }
}
