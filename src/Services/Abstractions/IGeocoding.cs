/*
 * Turns a location into a short address, given either latitude and longitude or a NetTopologySuite
 * Coordinate, in the requested language.
 */
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Implementation;

namespace ALDENO.Services.Abstractions;

public interface IGeocoding
{
    Task<string> GetShortAddressAsync(double latitude, double longitude, string language);

    Task<string> GetShortAddressAsync(Coordinate coordinate, string languageCode);
}
