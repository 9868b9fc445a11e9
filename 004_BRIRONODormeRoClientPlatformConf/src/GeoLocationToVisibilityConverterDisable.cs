/*
 * Fixes the base converter's match to Disable, so its element shows only for that mode.
 */
namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class GeoLocationToVisibilityConverterDisable : GeoLocationToVisibilityConverterBase
    {
        public GeoLocationToVisibilityConverterDisable()
            : base(GeolocationModesCF.Disable)
        {
        }
    }
}
