using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

// Usage: RetargetEventing <assembly> <stand-in assembly>
// Every type reference of the assembly to a type that the stand-in defines (the event-log reader
// types of System.Core, the directory types of System.DirectoryServices) is taken from the
// stand-in instead. The assembly is rewritten in place.
static class Program
{
    static int Main(string[] args)
    {
        string target = args[0];
        var standInAssembly = AssemblyDefinition.ReadAssembly(args[1]);
        var standIn = AssemblyNameReference.Parse(standInAssembly.Name.FullName);
        var defined = new HashSet<string>(standInAssembly.MainModule.Types.Select(t => t.FullName));

        byte[] image = File.ReadAllBytes(target);
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
        using (var module = ModuleDefinition.ReadModule(new MemoryStream(image), new ReaderParameters { ReadSymbols = false, AssemblyResolver = resolver }))
        {
            var moved = module.GetTypeReferences()
                .Where(t => defined.Contains(t.FullName) && t.Scope is AssemblyNameReference scope && scope.Name != standIn.Name)
                .ToList();
            if (moved.Count == 0)
                return 0;

            var reference = module.AssemblyReferences.FirstOrDefault(r => r.Name == standIn.Name);
            if (reference == null)
            {
                reference = standIn;
                module.AssemblyReferences.Add(reference);
            }
            foreach (var type in moved)
                type.Scope = reference;

            var written = new MemoryStream();
            module.Write(written);
            File.WriteAllBytes(target, written.ToArray());
            Console.WriteLine("RetargetEventing: " + moved.Count + " type references of " + Path.GetFileName(target) + " now point at " + standIn.Name);
        }
        return 0;
    }
}
