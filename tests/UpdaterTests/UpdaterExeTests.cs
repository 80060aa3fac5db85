/*
 * Runs updater.exe as a separate process inside a Sandbox and checks its exit code and the files
 * it leaves behind. Install builds the ten-argument command line for mode 1, which installs an
 * update file into the program folder; the download test builds the mode 2 arguments inline. Each
 * test checks a successful run, where exit code 0 rewrites only the first line of the version
 * file, and then a failing run, where exit code 1 leaves that file unchanged.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UpdaterTests
{
    // updater.exe mit seinen zehn Argumenten, wie Kommunikationstool.startUpdater / startDownloader sie baut
    public class UpdaterExeTests
    {
        /// <summary>
        /// The arguments are, in order: data folder, app name, mode 1, update file, program folder,
        /// app path, a 0 flag, the action, version file and the new version. Paths are quoted so
        /// that spaces survive, and the version uses a decimal comma such as "2,5000".
        /// </summary>
        private static int Install(Sandbox s, string updateFile, string action, string version)
        {
            return Sandbox.Run(Path.Combine(s.Prog, "updater.exe"), "\"" + s.Data + "\" \"MyApp\" 1 \"" + updateFile + "\" \"" + s.Prog + "\" \"" + s.App + "\" 0 " + action + " \"" + s.VersionDat + "\" " + version);
        }

        [Fact]
        public void Mode1_UnzipAndExecute_ExtractsIntoProgramFolder_RefusesEntriesOutsideIt()
        {
            using (Sandbox s = new Sandbox())
            {
                // The lines are captured before the first install so that later comparisons can
                // prove that only the first line ever changes.
                string[] others = File.ReadAllLines(s.VersionDat);
                Assert.Equal(0, Install(s, s.Archive(@".\readme.txt", "neu", @".\sub\d.txt", "tief"), "unzipandexecute", "2,5000"));
                Assert.Equal("neu", File.ReadAllText(Path.Combine(s.Prog, "readme.txt")));
                Assert.Equal("tief", File.ReadAllText(Path.Combine(s.Prog, "sub", "d.txt")));
                others[0] = "localVersionNr=2,5000";
                Assert.Equal(others, File.ReadAllLines(s.VersionDat));
                Assert.DoesNotContain(Sandbox.Password, s.Log("Updater.log"));
                // The Started marker is polled rather than asserted, since it need not exist yet
                // when updater.exe has returned.
                Sandbox.WaitFor(() => File.Exists(s.Started));

                // The entry ".\..\evil.txt" points one level above the extraction folder, so the
                // run must return 1, write nothing into the sandbox root and keep the version at
                // 2,5000.
                Assert.Equal(1, Install(s, s.Archive(@".\..\evil.txt", "böse"), "unzipandexecute", "3,0000"));
                Assert.False(File.Exists(Path.Combine(s.Root, "evil.txt")));
                Assert.Equal(others, File.ReadAllLines(s.VersionDat));

                // ein abgeschnittenes Archiv ueberschreibt nichts und gilt nicht als installiert
                Random r = new Random(1);
                // Seed 1 makes the 200000 random letters repeatable and poorly compressible, so
                // the archive stays large and cutting it in half lands inside entry data.
                string big = s.Archive(@".\readme.txt", new string(Enumerable.Range(0, 200000).Select(i => (char)('a' + r.Next(26))).ToArray()));
                // Only the first half of the archive's bytes is kept.
                File.WriteAllBytes(big, File.ReadAllBytes(big).Take((int)new FileInfo(big).Length / 2).ToArray());
                Assert.Equal(1, Install(s, big, "unzipandexecute", "3,0000"));
                // readme.txt still holds "neu" from the first successful install.
                Assert.Equal("neu", File.ReadAllText(Path.Combine(s.Prog, "readme.txt")));
                Assert.Equal(others, File.ReadAllLines(s.VersionDat));
            }
        }

        [Fact]
        public void Mode1_Execute_RunsInstaller_PatchesOnlyOnExitCodeZero()
        {
            using (Sandbox s = new Sandbox())
            {
                string ran = Path.Combine(s.Root, "installer-ran.txt");
                // The installer is a shell script, and ok.sh writes the marker file before it
                // exits with 0.
                Assert.Equal(0, Install(s, s.Script("ok.sh", "echo ran > '" + ran + "'; exit 0"), "execute", "2,5000"));
                Assert.True(File.Exists(ran));
                Assert.Equal("localVersionNr=2,5000", File.ReadAllLines(s.VersionDat)[0]);
                Sandbox.WaitFor(() => File.Exists(s.Started));

                // The marker is deleted so that the next wait proves the app is started again even
                // after a failed installer.
                File.Delete(s.Started);
                // Installer exit code 3 makes updater.exe return 1 and keep localVersionNr at
                // 2,5000.
                Assert.Equal(1, Install(s, s.Script("fail.sh", "exit 3"), "execute", "3,0000"));
                Assert.Equal("localVersionNr=2,5000", File.ReadAllLines(s.VersionDat)[0]);
                Sandbox.WaitFor(() => File.Exists(s.Started));
            }
        }

        [Fact]
        public void Mode2_Download_StoresFileUnderVersionName_WithoutPasswordInLog()
        {
            using (Sandbox s = new Sandbox())
            {
                s.StartServer();
                string archive = s.Archive(@".\readme.txt", "neu");
                s.Serve("2.5", archive);
                Directory.CreateDirectory(s.TempInet);

                // The mode 2 arguments are: data folder, app name, 2, version "2,5", download URL,
                // user, password, target folder, a 0 flag and the file extension.
                Assert.Equal(0, Sandbox.Run(Path.Combine(s.Prog, "updater.exe"), "\"" + s.Data + "\" \"MyApp\" 2 2,5 \"" + s.FtpUrl + "MyApp_2.5.zip\" \"" + Sandbox.User + "\" \"" + Sandbox.Password + "\" \"" + s.TempInet + "\" 0 .zip"));
                // The stored name comes from the version padded to four decimals, so "2,5" becomes
                // "ver2,5000.zip", and it must be the only file in the folder.
                Assert.Equal(new[] { Path.Combine(s.TempInet, "ver2,5000.zip") }, Directory.GetFiles(s.TempInet));
                Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(Path.Combine(s.TempInet, "ver2,5000.zip")));
                // The password appears on the command line but must never reach the log.
                Assert.DoesNotContain(Sandbox.Password, s.Log("Updater.log"));
            }
        }
    }
}
