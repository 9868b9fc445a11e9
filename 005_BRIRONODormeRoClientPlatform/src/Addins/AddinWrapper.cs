/*
 * Ties a loaded addin proxy to the domain it lives in and to its host.
 */
using System;

namespace BRIRONO.DormeRo.Client.Platform.Addins
{
    class AddinWrapper
    {
        public AppDomain Domain { get; set; }
        public DormeRoAddin Addin { get; set; }
        public DormeRoAddinHost Host { get; set; }
    }
}
