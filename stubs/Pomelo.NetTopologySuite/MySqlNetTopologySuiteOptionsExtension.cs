// Stand-in for Pomelo's NetTopologySuite plugin (Pomelo.EntityFrameworkCore.MySql.NetTopologySuite),
// written for this project: that package is not served by the NuGet registry here.

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Pomelo.NetTopologySuite
{
    /// <summary>
    /// Options extension whose only job is to register the geometry type mapping plugin.
    /// </summary>
    public sealed class MySqlNetTopologySuiteOptionsExtension : IDbContextOptionsExtension
    {
        private DbContextOptionsExtensionInfo? _info;

        public DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

        public void ApplyServices(IServiceCollection services)
            => new EntityFrameworkRelationalServicesBuilder(services)
                .TryAdd<IRelationalTypeMappingSourcePlugin, MySqlGeometryTypeMappingSourcePlugin>();

        public void Validate(IDbContextOptions options)
        {
        }

        private sealed class ExtensionInfo : DbContextOptionsExtensionInfo
        {
            public ExtensionInfo(IDbContextOptionsExtension extension)
                : base(extension)
            {
            }

            public override bool IsDatabaseProvider => false;

            public override string LogFragment => "using NetTopologySuite (ALDENO stand-in) ";

            public override int GetServiceProviderHashCode() => 0;

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other)
                => other is ExtensionInfo;

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
                => debugInfo["MySql:UseNetTopologySuite"] = "1";
        }
    }
}
