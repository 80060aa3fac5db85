/*
 * Runs VersionUpdater.exe through s.VersionUpdater with an action number, and optionally a local
 * version and a server URL, then checks its return code. Actions 1, 0 and 3 talk to a local FTP
 * server that the sandbox starts and fills through Serve. Actions 2 and 4 only read downloads
 * stored in TempInet as a ver<version>.zip file beside a .info file. The tests also wait for the
 * files and log lines that appear only after the call has returned.
 */
using System;
using System.IO;
using Xunit;

namespace UpdaterTests
{
    // VersionUpdater.exe, gestartet mit einer Eingabe-XML, gegen einen echten FTP-Server
    public class VersionUpdaterTests
    {
        [Fact]
        public void Action3_OnlineCheck_AnswersByServerVersion()
        {
            using (Sandbox s = new Sandbox())
            {
                s.StartServer();
                s.Serve("2.5", s.Archive(@".\a.txt", "a"));
                // With the server at 2.5, a local 2.0 gives 9 and an equal local version gives 0.
                Assert.Equal(9, s.VersionUpdater(3, "2.0"));
                Assert.Equal(0, s.VersionUpdater(3, "2.5"));

                // unter einer Kultur mit Dezimalpunkt gelten dieselben Versionen
                string lang = Environment.GetEnvironmentVariable("LANG");
                // Under LANG en_US the child process parses versions as decimals, so a local
                // "2.10" means 2.1, which is below 2.5 and gives 9. A served 2.10 is then below
                // the local 2.5, which gives 0.
                Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
                try
                {
                    Assert.Equal(9, s.VersionUpdater(3, "2.10"));
                    s.Serve("2.10", s.Archive(@".\a.txt", "a"));
                    Assert.Equal(0, s.VersionUpdater(3, "2.5"));
                }
                finally
                {
                    // LANG is restored even if an assertion throws, so later runs in this process
                    // see the original culture.
                    Environment.SetEnvironmentVariable("LANG", lang);
                }

                // After serving with lines: 9 the check returns 8, the same code as for an
                // unreachable server on the next line.
                s.Serve("2.5", s.Archive(@".\a.txt", "a"), lines: 9);
                Assert.Equal(8, s.VersionUpdater(3, "2.0"));
                // FreePort supplies a port with no server behind it, so the connection fails.
                Assert.Equal(8, s.VersionUpdater(3, "2.0", "ftp://127.0.0.1:" + Sandbox.FreePort() + "/"));
            }
        }

        [Fact]
        public void Action4_DiskCheck_CountsOnlyCompleteDownloads()
        {
            using (Sandbox s = new Sandbox())
            {
                // With nothing downloaded, the disk check returns 0.
                Assert.Equal(0, s.VersionUpdater(4, "2.0"));

                s.PutOnDisk(2.5, s.Archive(@".\a.txt", "a"));
                // After PutOnDisk, the zip is overwritten with a single byte, so this download is
                // incomplete and the check still returns 0.
                File.WriteAllBytes(Path.Combine(s.TempInet, "ver2,5000.zip"), new byte[] { 1 });
                Assert.Equal(0, s.VersionUpdater(4, "2.0"));

                s.PutOnDisk(2.5, s.Archive(@".\a.txt", "a"));
                // A complete 2.5 download gives 9 against a local 2.0 and 0 against a local 2.5.
                Assert.Equal(9, s.VersionUpdater(4, "2.0"));
                Assert.Equal(0, s.VersionUpdater(4, "2.5"));
            }
        }

        [Fact]
        public void Action1_Download_StoresArchiveAndInfo_AndTakesNextFTPData()
        {
            using (Sandbox s = new Sandbox())
            {
                s.StartServer();
                string archive = s.Archive(@".\readme.txt", "neu");
                s.Serve("2.5", archive, nextUser: "next");

                // The call returns 5 before the zip is written, so the test polls for the zip.
                Assert.Equal(5, s.VersionUpdater(1));
                string zip = Path.Combine(s.TempInet, "ver2,5000.zip");
                Sandbox.WaitFor(() => File.Exists(zip));
                Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(zip));
                Assert.True(File.Exists(Path.Combine(s.TempInet, "ver2,5000.info")));
                // Action 1 only downloads, so the version stays at 2,0000, while FTPUser takes the
                // "next" value from the served data.
                Assert.Equal(new[] { "localVersionNr=2,0000", "FTPServer=" + s.FtpUrl, "FTPUser=next", "FTPPassword=" + Sandbox.Password },
                    File.ReadAllLines(s.VersionDat));
                // Waiting for "Exit(0)" in Updater.log lets the download finish before the logs
                // are checked for the password.
                Sandbox.WaitFor(() => s.Log("Updater.log").Contains("Exit(0)"));
                Assert.DoesNotContain(Sandbox.Password, s.Log("VersionUpdater.log"));
                Assert.DoesNotContain(Sandbox.Password, s.Log("Updater.log"));
            }
        }

        [Fact]
        public void Action2_InstallFromDisk_UnpacksNewestCompleteDownload()
        {
            using (Sandbox s = new Sandbox())
            {
                // With no download on disk, installing returns 1.
                Assert.Equal(1, s.VersionUpdater(2));

                s.PutOnDisk(2.5, s.Archive(@".\readme.txt", "neu", @".\sub\d.txt", "tief"));
                // A complete 2.5 download is unpacked, the call returns 3, and the version becomes
                // 2,5000.
                Assert.Equal(3, s.VersionUpdater(2));
                Sandbox.WaitFor(() => File.Exists(s.Started));
                Assert.Equal("tief", File.ReadAllText(Path.Combine(s.Prog, "sub", "d.txt")));
                Assert.Equal("localVersionNr=2,5000", File.ReadAllLines(s.VersionDat)[0]);
            }
        }

        [Fact]
        public void Action0_Complete_DownloadsThenInstalls_AndFallsBackToDisk()
        {
            using (Sandbox s = new Sandbox())
            {
                s.StartServer();
                s.Serve("2.5", s.Archive(@".\readme.txt", "neu"));

                string zip = Path.Combine(s.TempInet, "ver2,5000.zip");
                Assert.Equal(5, s.VersionUpdater(0));
                Sandbox.WaitFor(() => File.Exists(zip));

                // ein abgebrochener Download (nur die .info) wird neu geladen, nicht installiert
                Sandbox.WaitFor(() => s.Log("Updater.log").Contains("Exit(0)"));
                // Deleting the zip leaves only the .info file, so the next run must download again
                // and return 5 rather than install.
                File.Delete(zip);
                Assert.Equal(5, s.VersionUpdater(0));
                Sandbox.WaitFor(() => File.Exists(zip));
                // The third run finds the complete zip and installs it, returning 3.
                Assert.Equal(3, s.VersionUpdater(0));
                Sandbox.WaitFor(() => File.Exists(s.Started));
                Assert.Equal("neu", File.ReadAllText(Path.Combine(s.Prog, "readme.txt")));

                // With the server unreachable and 2.5 already installed, the run returns 1.
                Assert.Equal(1, s.VersionUpdater(0, "2.5", "ftp://127.0.0.1:" + Sandbox.FreePort() + "/"));
            }
        }
    }
}
