// Stand-in for Pomelo's NetTopologySuite plugin (Pomelo.EntityFrameworkCore.MySql.NetTopologySuite),
// written for this project: that package is not served by the NuGet registry here.

using Microsoft.EntityFrameworkCore.Infrastructure;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;
using Pomelo.NetTopologySuite;

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>
    /// Entry point used as <c>UseMySql(..., options =&gt; options.UseNetTopologySuite())</c>.
    /// </summary>
    public static class MySqlNetTopologySuiteDbContextOptionsBuilderExtensions
    {
        /// <summary>
        /// Lets NetTopologySuite geometry properties (Point, Geometry, ...) map to MariaDB/MySQL
        /// spatial columns. Values are stored in the server's internal geometry format
        /// (4-byte little-endian SRID followed by WKB).
        /// </summary>
        public static MySqlDbContextOptionsBuilder UseNetTopologySuite(this MySqlDbContextOptionsBuilder builder)
        {
            ArgumentNullException.ThrowIfNull(builder);

            var optionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)builder).OptionsBuilder;
            var extension = optionsBuilder.Options.FindExtension<MySqlNetTopologySuiteOptionsExtension>()
                            ?? new MySqlNetTopologySuiteOptionsExtension();
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);

            return builder;
        }
    }
}
