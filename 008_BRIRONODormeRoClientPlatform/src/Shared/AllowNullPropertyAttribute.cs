using System;

namespace BRIRONO.DormeRo.Client.Platform.Shared
{
    /// <summary>Marks a settings property whose null value is kept as it is.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class AllowNullPropertyAttribute : Attribute
    {
    }
}
