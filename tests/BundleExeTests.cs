using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace caltevia.empower.Installer.Bundle.Tests
{
    /// <summary>
    /// Reads the built exe without touching its WPF types, which don't load here.
    /// </summary>
    public class BundleExeTests
    {
        private static readonly string ExePath = typeof(BundleExeTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BundleExe").Value!;

        private static readonly Assembly Exe = Assembly.LoadFile(Path.GetFullPath(ExePath));

        private static byte[] ReadResource(string name)
        {
            using var stream = Exe.GetManifestResourceStream(name);
            Assert.NotNull(stream);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        // The name that OnAssemblyResolve computes for the library, loaded as it loads it.
        private static Assembly LoadZipLibrary(AssemblyName reference) =>
            Assembly.Load(ReadResource("caltevia.empower.Installer.Bundle.Assemblies." + reference.Name + ".dll"));

        private static AssemblyName ZipLibraryReference =>
            Exe.GetReferencedAssemblies().Single(r => r.Name == "DotNetZip");

        [Fact]
        public void ZipLibraryIsEmbeddedUnderItsResolvedNameAndNotBesideTheExe()
        {
            Assert.Equal(ZipLibraryReference.FullName, LoadZipLibrary(ZipLibraryReference).GetName().FullName);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(ExePath)!, "DotNetZip.dll")));
        }
    }
}
