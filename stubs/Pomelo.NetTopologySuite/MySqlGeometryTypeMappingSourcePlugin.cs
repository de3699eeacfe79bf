// Stand-in for Pomelo's NetTopologySuite plugin (Pomelo.EntityFrameworkCore.MySql.NetTopologySuite),
// written for this project: that package is not served by the NuGet registry here.

using Microsoft.EntityFrameworkCore.Storage;
using NetTopologySuite.Geometries;

namespace Pomelo.NetTopologySuite
{
    /// <summary>
    /// Supplies type mappings for NetTopologySuite geometry CLR types and for spatial store types.
    /// </summary>
    public sealed class MySqlGeometryTypeMappingSourcePlugin : IRelationalTypeMappingSourcePlugin
    {
        // Spatial store type names understood by MariaDB/MySQL, with the matching NTS CLR type.
        private static readonly Dictionary<string, Type> StoreTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["geometry"] = typeof(Geometry),
            ["point"] = typeof(Point),
            ["linestring"] = typeof(LineString),
            ["polygon"] = typeof(Polygon),
            ["multipoint"] = typeof(MultiPoint),
            ["multilinestring"] = typeof(MultiLineString),
            ["multipolygon"] = typeof(MultiPolygon),
            ["geometrycollection"] = typeof(GeometryCollection),
        };

        public RelationalTypeMapping? FindMapping(in RelationalTypeMappingInfo mappingInfo)
        {
            var clrType = mappingInfo.ClrType;
            var storeTypeBase = mappingInfo.StoreTypeNameBase;

            Type? storeClrType = null;
            if (storeTypeBase is not null && !StoreTypes.TryGetValue(storeTypeBase, out storeClrType))
            {
                // An explicit non-spatial column type: not ours.
                return null;
            }

            if (clrType is null)
            {
                if (storeClrType is null)
                {
                    return null;
                }

                clrType = storeClrType;
            }
            else if (!typeof(Geometry).IsAssignableFrom(clrType))
            {
                return null;
            }

            var storeType = mappingInfo.StoreTypeName ?? DefaultStoreType(clrType);

            var mappingType = typeof(MySqlGeometryTypeMapping<>).MakeGenericType(clrType);
            return (RelationalTypeMapping)Activator.CreateInstance(mappingType, storeType)!;
        }

        private static string DefaultStoreType(Type clrType)
        {
            // Most specific types first: MultiPoint etc. derive from GeometryCollection.
            if (typeof(Point).IsAssignableFrom(clrType)) return "point";
            if (typeof(LineString).IsAssignableFrom(clrType)) return "linestring";
            if (typeof(Polygon).IsAssignableFrom(clrType)) return "polygon";
            if (typeof(MultiPoint).IsAssignableFrom(clrType)) return "multipoint";
            if (typeof(MultiLineString).IsAssignableFrom(clrType)) return "multilinestring";
            if (typeof(MultiPolygon).IsAssignableFrom(clrType)) return "multipolygon";
            if (typeof(GeometryCollection).IsAssignableFrom(clrType)) return "geometrycollection";
            return "geometry";
        }
    }
}
