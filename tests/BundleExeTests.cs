/*
 * Checks that a built installer exe carries its zip library only as an embedded resource, and that
 * this library can unpack the exe's embedded bundle into a tree holding an msi. The exe path comes
 * from the test assembly's metadata, the exe is loaded once into a static field, and embedded
 * resources are read through ReadResource. The zip library's types are reached only by reflection.
 * Static fields initialize top to bottom, so ExePath, Exe and ZipLibraryReference must stay in
 * that order.
 */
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
        /// <summary>
        /// Single throws if the "BundleExe" metadata key is missing or repeated, so every test
        /// fails at type initialization.
        /// </summary>
        private static readonly string ExePath = typeof(BundleExeTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BundleExe").Value!;

        /// <summary>
        /// LoadFile needs an absolute path, hence GetFullPath.
        /// </summary>
        private static readonly Assembly Exe = Assembly.LoadFile(Path.GetFullPath(ExePath));

        private static byte[] ReadResource(string name)
        {
            // Returns null for an unknown resource name, which the assert turns into a clear test
            // failure.
            using var stream = Exe.GetManifestResourceStream(name);
            Assert.NotNull(stream);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        private static readonly AssemblyName ZipLibraryReference =
            Exe.GetReferencedAssemblies().Single(r => r.Name == "DotNetZip");

        // The name that OnAssemblyResolve computes for the library, loaded as it loads it.
        private static Assembly LoadZipLibrary() =>
            Assembly.Load(ReadResource("caltevia.empower.Installer.Bundle.Assemblies." + ZipLibraryReference.Name + ".dll"));

        [Fact]
        public void ZipLibraryIsEmbeddedUnderItsResolvedNameAndNotBesideTheExe()
        {
            Assert.Equal(ZipLibraryReference.FullName, LoadZipLibrary().GetName().FullName);
            // With no copy beside the exe, the library can only come from the embedded resource.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(ExePath)!, "DotNetZip.dll")));
        }

        [Fact]
        public void BundleExtractsWithTheEmbeddedLibraryToATreeHoldingAnMsi()
        {
            // IBM437, the library's default entry name encoding, is built into .NET Framework but
            // must be registered on this test host.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            Assembly zipLibrary = LoadZipLibrary();
            Type zipFile = zipLibrary.GetType("Ionic.Zip.ZipFile", true)!;
            Type actionType = zipLibrary.GetType("Ionic.Zip.ExtractExistingFileAction", true)!;
            // A fresh GUID folder per run keeps runs from sharing extracted files.
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                // As ExtractBundle does: ZipFile.Read(stream), then ExtractAll(target, OverwriteSilently).
                using var bundle = new MemoryStream(ReadResource("caltevia.empower.Installer.Bundle.Bundle.Bundle.zip"));
                // The Stream overload is picked by its parameter types, and the result is cast so
                // that using disposes it.
                using var zip = (IDisposable)zipFile.GetMethod("Read", new[] { typeof(Stream) })!.Invoke(null, new object[] { bundle })!;
                zipFile.GetMethod("ExtractAll", new[] { typeof(string), actionType })!
                    .Invoke(zip, new[] { target, Enum.Parse(actionType, "OverwriteSilently") });

                Assert.NotEmpty(Directory.GetFiles(target, "*.msi", SearchOption.AllDirectories));
            }
            finally
            {
                // Runs even when extraction or the assert fails, removing the whole extracted
                // tree.
                if (Directory.Exists(target))
                    Directory.Delete(target, true);
            }
        }
    }
}
