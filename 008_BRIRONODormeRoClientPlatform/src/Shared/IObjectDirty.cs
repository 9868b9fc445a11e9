/*
 * Exposes a settable Dirty flag for implementers to report changes.
 */
namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    interface IObjectDirty
    {

        bool Dirty { get; set; }

    }


}
