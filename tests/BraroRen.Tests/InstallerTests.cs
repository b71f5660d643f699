/*
 * Calls the installer's DoInstall and DoUninstall on a fresh plugins folder from Root, and checks
 * the files left behind and the messages returned.
 */
using System;
using System.IO;
using Xunit;

namespace BraroRen.Tests
{
    /// <summary>The installer's own methods, reading this test assembly's bundle.zip (it holds an entry "../outside.txt").</summary>
    public class InstallerTests
    {
        static string Root()
        {
            string r = Path.Combine(Path.GetTempPath(), "brr-inst-" + Guid.NewGuid().ToString("N").Substring(0, 8), "plugins");
            Directory.CreateDirectory(r);
            return r;
        }

        /// <summary>
        /// An existing bundle folder holding old.dll is replaced, and the message counts two files.
        /// The ../outside.txt entry never lands beside the plugins folder.
        /// </summary>
        [Fact]
        public void InstallReplacesTheOldFolderAndSkipsEntriesOutsideTheRoot()
        {
            string root = Root();
            string bundle = Path.Combine(root, "BraroRen.bundle");
            Directory.CreateDirectory(bundle);
            File.WriteAllText(Path.Combine(bundle, "old.dll"), "old");

            string msg = Program.DoInstall(root);

            Assert.Equal("설치 완료: " + bundle + " (파일 2개)", msg);
            Assert.False(File.Exists(Path.Combine(bundle, "old.dll")));
            Assert.True(File.Exists(Path.Combine(bundle, "Contents", "net48_2022", "BraroRen.dll")));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root), "outside.txt")));
        }

        [Fact]
        public void UninstallRemovesTheBundleAndThenSaysNothingIsInstalled()
        {
            string root = Root();
            Program.DoInstall(root);
            Assert.Equal("제거했습니다.", Program.DoUninstall(root));
            Assert.False(Directory.Exists(Path.Combine(root, "BraroRen.bundle")));
            // The second call finds no bundle and reports that nothing is installed.
            Assert.Equal("설치되어 있지 않습니다.", Program.DoUninstall(root));
        }
    }
}
