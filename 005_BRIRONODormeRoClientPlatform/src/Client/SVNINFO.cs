/*
 * Build constants: a build timestamp, the build machine name, and the revision as string and
 * integer.
 */
namespace BRIRONO.DormeRo.Client.Platform.Client
{
    public class SVNINFO
    {
        public const string BuildTime = "6/10/2016 6:30:26 PM";
        public const string BuildMachine = "BUILD2";

        public const string RevisionString = "1595";
        public const int RevisionNumber = 1595;
        public const string RevisionNumberString = "1595";

    }
}
