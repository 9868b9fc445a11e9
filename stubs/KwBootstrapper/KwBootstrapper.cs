// Stand-in for the outside installer bootstrapper (KwBootstrapper.exe) that KwElevatedSetup
// carries as an embedded resource: the real one is a third-party installer and is not part of
// this product. This one installs nothing; it reports the folder it was unpacked to and runs in.
using System;
using System.IO;
using System.Reflection;

static class KwBootstrapper
{
    static void Main()
    {
        Console.WriteLine("KwBootstrapper stand-in running from " + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
    }
}
