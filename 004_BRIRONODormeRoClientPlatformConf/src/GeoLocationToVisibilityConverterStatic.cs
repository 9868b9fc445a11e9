/*
 * Fixes the base converter's match to Static, so its element shows only for that mode.
 */
namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class GeoLocationToVisibilityConverterStatic : GeoLocationToVisibilityConverterBase
    {
        public GeoLocationToVisibilityConverterStatic()
            : base(GeolocationModesCF.Static)
        {
        }
    }
}
