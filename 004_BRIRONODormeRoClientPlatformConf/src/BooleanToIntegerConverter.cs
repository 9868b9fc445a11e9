/*
 * Supplies 1 and 0, in that order, as the two values of the BooleanConverter base.
 */
namespace BRIRONO.DormeRo.Client.Platform.ConfigTool
{
    public sealed class BooleanToIntegerConverter : BooleanConverter<int>
    {
        public BooleanToIntegerConverter()
            : base(1, 0)
        {
        }
    }
}
