/*
 * Runs as a self-extracting installer. A zip archive embedded in the executable is unpacked either
 * into a folder the user picks or names with -x=path, or into a fresh temp directory. In the temp
 * case, the first .msi found there is launched through msiexec with the caller's arguments
 * appended. Libraries such as Ionic.Zip are loaded on demand from embedded .dll resources by the
 * AssemblyResolve handler registered at startup. All work runs synchronously inside OnStartup,
 * after which the application shuts itself down and the temp directory is removed with retries and
 * a delete-at-reboot request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Ionic.Zip;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace caltevia.empower.Installer.Bundle
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Embedded assembly resources are named as this prefix, then the assembly's simple name,
        /// then the suffix; OnAssemblyResolve strips the prefix to match a request.
        /// </summary>
        private const string EMBEDDED_ASSEMBLIES_RESOURCE_PREFIX = "caltevia.empower.Installer.Bundle.Assemblies.";
        private const string EMBEDDED_ASSEMBLIES_RESOURCE_SUFFIX = ".dll";
        private const string BUNDLE_RESOURCE_NAME = "caltevia.empower.Installer.Bundle.Bundle.Bundle.zip";
        /// <summary>
        /// Number of attempts DeleteDirectory makes, 2.5 seconds apart, so up to about 25 seconds
        /// of waiting.
        /// </summary>
        private const int NUMBER_OF_DELETE_RETRIES = 10;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Registered before any branch runs, so that ExtractBundle can load Ionic.Zip from the
            // embedded resources when normal loading fails.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            // Only the first argument is inspected. A bare -x, or holding Ctrl+Alt at launch, asks
            // for a folder via a dialog; -x=path extracts straight to path; anything else goes to
            // msiexec.
            if ((e.Args.Length > 0 && e.Args[0].Equals("-x", StringComparison.InvariantCultureIgnoreCase))
                || Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Control))
            {
                ExtractInstall(null);
            }
            else if (e.Args.Length > 0 && e.Args[0].Length > 3 && e.Args[0].StartsWith("-x=", StringComparison.InvariantCultureIgnoreCase))
            {
                // The Length > 3 test above guarantees a non-empty path after the three-character
                // -x= prefix.
                ExtractInstall(e.Args[0].Substring(3));
            }
            else
            {
                RunBundledInstall(e.Args);
            }

            // Everything above blocks, so shutdown is only requested after extraction or msiexec
            // has finished.
            Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Send);
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            string[] resourceNames = executingAssembly
                .GetManifestResourceNames()
                .Where(x => x.StartsWith(EMBEDDED_ASSEMBLIES_RESOURCE_PREFIX, StringComparison.OrdinalIgnoreCase)
                    && x.EndsWith(EMBEDDED_ASSEMBLIES_RESOURCE_SUFFIX, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Keeps only the simple name from a full name such as "Ionic.Zip, Culture=neutral",
            // giving "Ionic.Zip".
            string requestedAssemblySimpleName = args.Name.Contains(',')
                ? args.Name.Substring(0, args.Name.IndexOf(','))
                : args.Name;

            // For example, "caltevia.empower.Installer.Bundle.Assemblies.Ionic.Zip.dll" becomes
            // "Ionic.Zip.dll" and is compared with "Ionic.Zip" + ".dll". This match is
            // case-sensitive, unlike the filter above.
            var resourceName = resourceNames
                .FirstOrDefault(x => x.Substring(EMBEDDED_ASSEMBLIES_RESOURCE_PREFIX.Length)
                    == requestedAssemblySimpleName + EMBEDDED_ASSEMBLIES_RESOURCE_SUFFIX);
            // Returning null leaves the load failure to the runtime as if no handler were
            // registered.
            if (resourceName == null)
            {
                return null;
            }

            // With Stream.Null the buffer is created with capacity 0 and nothing is copied.
            using (var stream = executingAssembly.GetManifestResourceStream(resourceName) ?? Stream.Null)
            {
                using (MemoryStream outputStream = new MemoryStream((int)stream.Length))
                {
                    stream.CopyTo(outputStream);

                    // The assembly is loaded from the copied bytes, so no file is written to disk
                    // for it.
                    return Assembly.Load(outputStream.ToArray());
                }
            }
        }

        private static void DeleteDirectory(string tempDir)
        {
            // Directory.Delete can fail while files are still in use. Each failure waits 2.5
            // seconds and tries again, and the first success leaves the loop.
            for (var i = 0; i < NUMBER_OF_DELETE_RETRIES; i++)
            {
                try
                {
                    Directory.Delete(tempDir, true);
                }
                catch
                {
                    System.Threading.Thread.Sleep(2500);
                    continue;
                }

                // Successfully deleted
                break;
            }

            // Reached whether or not the loop succeeded. MoveFileEx with a null target and
            // DelayUntilReboot queues the path for deletion at the next restart, and any exception
            // is ignored.
            try
            {
                // tell the os to delete after reboot. Will only works if there is sufficient rights
                MoveFileEx(tempDir, null, MoveFileFlags.DelayUntilReboot);
            }
            catch
            {
                // don't really care. Only a temp directory anyway
            }
        }

        /// <summary>
        /// Quotes an argument that holds white space as msiexec reads it: for PROPERTY=value only
        /// the value, as in INSTALLDIR="C:\Program Files\App", else the whole argument, with
        /// quotes inside doubled.
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            if (!argument.Any(char.IsWhiteSpace))
            {
                return argument;
            }

            // With no '=', IndexOf gives -1, so valueStart is 0 and the whole argument is quoted.
            // For INSTALLDIR=C:\Program Files\App, valueStart is 11, giving INSTALLDIR="C:\Program
            // Files\App".
            int valueStart = argument.IndexOf('=') + 1;
            return argument.Substring(0, valueStart) + "\"" + argument.Substring(valueStart).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Win32 MoveFileEx, used here only for its delete-at-reboot behaviour.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Flag values passed to MoveFileEx; only DelayUntilReboot is used.
        /// </summary>
        [Flags]
        enum MoveFileFlags
        {
            None = 0,
            ReplaceExisting = 1,
            CopyAllowed = 2,
            DelayUntilReboot = 4,
            WriteThrough = 8,
            CreateHardlink = 16,
            FailIfNotTrackable = 32,
        }

        private void ExtractBundle(string targetPath)
        {
            using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BUNDLE_RESOURCE_NAME))
            using (var zip = ZipFile.Read(resourceStream))
            {
                // Files already in the target are overwritten without prompting, so extracting
                // again to the same folder replaces earlier copies.
                zip.ExtractAll(targetPath, ExtractExistingFileAction.OverwriteSilently);
            }
        }

        private void ExtractInstall(string target)
        {
            try
            {
                // A null target comes from the bare -x or Ctrl+Alt launch. Cancelling the dialog
                // ends the method with no extraction and no message.
                if (target == null)
                {
                    var dialog = new FolderBrowserDialog();
                    dialog.Description = "Select the target folder to extract setup files to.";
                    dialog.ShowNewFolderButton = true;
                    if (dialog.ShowDialog() != DialogResult.OK)
                        return;

                    target = dialog.SelectedPath;
                }

                Directory.CreateDirectory(target);

                // The splash window stays visible while extraction blocks the UI thread.
                var view = new SplashView();
                view.Show();

                ExtractBundle(target);

                view.Close();

                System.Windows.MessageBox.Show("Setup files successfully extracted.",
                    "empower Suite Setup", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception e)
            {
                // Any failure, including dialog or extraction errors, is shown to the user rather
                // than rethrown.
                System.Windows.MessageBox.Show("An error occurred running the empower Suite setup. Please contact empower support and provide the following information: " + e.Message + ".",
                    "empower Suite Setup", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RunBundledInstall(string[] commandLineArguments)
        {
            string tempDirectory = null;

            try
            {
                // A GUID in N format is 32 hex digits with no separators, so each run gets its own
                // folder under TEMP.
                tempDirectory = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDirectory);

                var view = new SplashView();
                view.Show();

                // Step 1 Extract
                ExtractBundle(tempDirectory);

                var msiDirectory = new DirectoryInfo(tempDirectory);
                // The first .msi found in any subfolder is used. With none, msiFile is null, the
                // next line throws, and the catch below reports it.
                var msiFile = msiDirectory.GetFiles("*.msi", SearchOption.AllDirectories).FirstOrDefault();
                string executablePath = msiFile.FullName;

                // Step 2 Start MsiExec
                string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);

                // Caller arguments follow the quoted package name, for example /i "Setup.msi" /qn.
                // Windows has taken the quotes off a value such as INSTALLDIR="C:\Program Files\App",
                // so QuoteArgument puts them back.
                string joinedArguments = string.Join(" ", commandLineArguments.Select(QuoteArgument));

                // The working directory is the package's folder, so the bare file name in the
                // arguments resolves there.
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(systemFolder, "msiexec.exe"),
                    WorkingDirectory = Path.GetDirectoryName(executablePath),
                    Arguments = "/i \"" + Path.GetFileName(executablePath) + "\""
                    + " " + joinedArguments
                });

                if (process is null)
                {
                    throw new Exception("Failed to start main setup process.");
                }

                // The splash stays up until msiexec can take input. The method then waits for
                // msiexec to exit, so the finally block does not remove the temp files while they
                // are in use.
                process.WaitForInputIdle();
                view.Close();
                process.WaitForExit();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("An error occurred running the empower Suite setup. Please contact empower support and provide the following information: " + e.Message + ".",
                    "empower Suite Setup", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure. tempDirectory is still null if building the path
                // threw, and Directory.Exists returns false for null.
                if (Directory.Exists(tempDirectory))
                {
                    DeleteDirectory(tempDirectory);
                }
            }
        }
    }

}
