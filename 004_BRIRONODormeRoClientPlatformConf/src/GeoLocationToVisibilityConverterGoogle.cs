/*
 * Fixes the base converter's match to GoogleAPI, so its element shows only for that mode.
 */
namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class GeoLocationToVisibilityConverterGoogle : GeoLocationToVisibilityConverterBase
    {
        public GeoLocationToVisibilityConverterGoogle()
            : base(GeolocationModesCF.GoogleAPI)
        {
        }
    }
}
