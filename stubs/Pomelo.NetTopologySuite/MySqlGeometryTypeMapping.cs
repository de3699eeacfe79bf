// Stand-in for Pomelo's NetTopologySuite plugin (Pomelo.EntityFrameworkCore.MySql.NetTopologySuite),
// written for this project: that package is not served by the NuGet registry here.

using System.Data;
using System.Text;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NetTopologySuite.Geometries;

namespace Pomelo.NetTopologySuite
{
    /// <summary>
    /// Maps a NetTopologySuite geometry type to a spatial column. The value travels as a byte[]
    /// in the server's internal geometry format, which MariaDB/MySQL accept when assigning to a
    /// spatial column and return when reading one.
    /// </summary>
    public class MySqlGeometryTypeMapping<TGeometry> : RelationalTypeMapping
        where TGeometry : Geometry
    {
        public MySqlGeometryTypeMapping(string storeType)
            : base(new RelationalTypeMappingParameters(
                new CoreTypeMappingParameters(
                    typeof(TGeometry),
                    new GeometryValueConverter<TGeometry>(),
                    new GeometryValueComparer<TGeometry>()),
                storeType,
                StoreTypePostfix.None,
                System.Data.DbType.Binary))
        {
        }

        protected MySqlGeometryTypeMapping(RelationalTypeMappingParameters parameters)
            : base(parameters)
        {
        }

        protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parameters)
            => new MySqlGeometryTypeMapping<TGeometry>(parameters);

        /// <summary>
        /// <paramref name="value"/> is already converted to the internal format (byte[]).
        /// Emitted as ST_GeomFromWKB(X'...', srid) so the literal is a real geometry.
        /// </summary>
        protected override string GenerateNonNullSqlLiteral(object value)
        {
            var bytes = (byte[])value;
            var srid = MySqlGeometryStorage.ReadSrid(bytes);

            var builder = new StringBuilder("ST_GeomFromWKB(X'");
            for (var i = MySqlGeometryStorage.SridLength; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("X2"));
            }

            return builder.Append("', ").Append(srid).Append(')').ToString();
        }
    }

    /// <summary>Converts between NTS geometries and the internal geometry format.</summary>
    public class GeometryValueConverter<TGeometry> : ValueConverter<TGeometry, byte[]>
        where TGeometry : Geometry
    {
        public GeometryValueConverter()
            : base(
                g => MySqlGeometryStorage.Write(g),
                b => (TGeometry)MySqlGeometryStorage.Read(b))
        {
        }
    }

    /// <summary>
    /// Compares geometries by exact coordinates and SRID; snapshots by deep copy so in-place
    /// changes to a tracked geometry are detected.
    /// </summary>
    public class GeometryValueComparer<TGeometry> : ValueComparer<TGeometry>
        where TGeometry : Geometry
    {
        public GeometryValueComparer()
            : base(
                (a, b) => AreEqual(a, b),
                g => g.GetHashCode(),
                g => (TGeometry)g.Copy())
        {
        }

        public static bool AreEqual(TGeometry? a, TGeometry? b)
            => a is null
                ? b is null
                : b is not null && a.SRID == b.SRID && a.EqualsExact(b);
    }
}
