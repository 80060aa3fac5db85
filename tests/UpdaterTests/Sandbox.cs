using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdaterTests
{
    // Eigene Ordner je Test (ProgramDataFolder, Programmordner, Serverordner),
    // ein pyftpdlib-Server auf einem freien Loopback-Port und die gebauten Programme.
    public class Sandbox : IDisposable
    {
        public const string User = "upd";
        public const string Password = "Geheim-4711";
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        public readonly string Root, Data, Prog, Served, App, Started, VersionDat, TempInet;
        public int Port;
        private Process ftp;

        public string FtpUrl { get { return "ftp://127.0.0.1:" + Port + "/"; } }

        public Sandbox()
        {
            Root = Path.Combine(Path.GetTempPath(), "updtest-" + Guid.NewGuid().ToString("N"));
            Data = Dir("data");
            Prog = Dir("prog");
            Served = Dir("served");
            TempInet = Path.Combine(Data, "tempInetDir");
            Started = Path.Combine(Prog, "started.txt");
            App = Script("app.sh", "echo started >> '" + Started + "'");
            VersionDat = Path.Combine(Prog, "version.dat");
            File.WriteAllText(VersionDat, "localVersionNr=2,0000\nFTPServer=ftp://old/\nFTPUser=" + User + "\nFTPPassword=" + Password + "\n");
            File.Copy(Path.Combine(BinDir, "updater.exe"), Path.Combine(Prog, "updater.exe"));
        }

        public string Dir(string name)
        {
            string d = Path.Combine(Root, name);
            Directory.CreateDirectory(d);
            return d;
        }

        // ein Shell-Skript mit Ausfuehrungsrecht steht fuer die Anwendung oder einen Installer
        public string Script(string name, string body)
        {
            string f = Path.Combine(Prog, name);
            File.WriteAllText(f, "#!/bin/sh\n" + body + "\n");
            Assert.Equal(0, Run("/bin/chmod", "+x \"" + f + "\""));
            return f;
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void StartServer()
        {
            Port = FreePort();
            ftp = new Process();
            ftp.StartInfo = new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + Port + " -d \"" + Served + "\" -u " + User + " -P " + Password)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            ftp.Start();
            ftp.BeginOutputReadLine();
            ftp.BeginErrorReadLine();
            WaitFor(() =>
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", Port)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        // legt die Update-Datei und <ProgramName>_<Language>.FTPInfo (die ersten 'lines' Zeilen) auf den Server
        public void Serve(string version, string update, int lines = 10, string nextUser = User)
        {
            string file = "MyApp_" + version + ".zip";
            File.Copy(update, Path.Combine(Served, file), true);
            string[] info =
            {
                "NextFTPServer=" + FtpUrl, "NextFTPUser=" + nextUser, "NextFTPPassword=" + Password,
                "Version=" + version, "FTPFile=" + FtpUrl + file, "FTPUser=" + User, "FTPPassword=" + Password,
                "ActionAfterDownload=unzipandexecute", "FileSizeBytes=" + new FileInfo(update).Length, "InfoHTTPSite=http://localhost/info"
            };
            File.WriteAllLines(Path.Combine(Served, "MyApp_de.FTPInfo"), info.Take(lines));
        }

        // wie ein vollstaendiger Download: ver<version N4>.zip und seine .info in tempInetDir
        public void PutOnDisk(double version, string update)
        {
            Directory.CreateDirectory(TempInet);
            string name = Path.Combine(TempInet, "ver" + version.ToString("N4"));
            File.Copy(update, name + ".zip", true);
            File.WriteAllLines(name + ".info", new[] { "unzipandexecute", ".zip", new FileInfo(update).Length.ToString() }, Encoding.Unicode);
        }

        // startet VersionUpdater.exe mit einer Eingabe-XML, wie die Anwendung es tut
        public int VersionUpdater(int action, string localVersion = "2.0", string server = null, string display = null, bool ftpDialog = false, bool updateDialog = false)
        {
            string input = Path.Combine(Root, "input.xml");
            File.WriteAllText(input,
                "<VersionUpdater><InputArguments>" +
                "<ProgramDataFolder>" + Data + "</ProgramDataFolder><ProgramName>MyApp</ProgramName>" +
                "<localVersionNr>" + localVersion + "</localVersionNr><ProgramfilesFolder>" + Prog + "</ProgramfilesFolder>" +
                "<ApplicationExeName>" + App + "</ApplicationExeName><Timeout>2000</Timeout>" +
                "<showFTPDialog>" + (ftpDialog ? 1 : 0) + "</showFTPDialog><showFileUpdateDialog>" + (updateDialog ? 1 : 0) + "</showFileUpdateDialog>" +
                "<Language>de</Language><ProgramfilesFolderIconFile>" + Path.Combine(Prog, "none.ico") + "</ProgramfilesFolderIconFile>" +
                "<ProgramnameToShow>My App</ProgramnameToShow><FTPServer>" + (server ?? FtpUrl) + "</FTPServer>" +
                "<FTPUser>" + User + "</FTPUser><FTPPassword>" + Password + "</FTPPassword>" +
                "<VersionDat>" + VersionDat + "</VersionDat><Action>" + action + "</Action>" +
                "</InputArguments></VersionUpdater>");
            return Run(Path.Combine(BinDir, "VersionUpdater.exe"), "\"" + input + "\"", display);
        }

        public static Process Start(string exe, string args, string display = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args) { UseShellExecute = false };
            if (display != null)
                psi.EnvironmentVariables["DISPLAY"] = display;
            return Process.Start(psi);
        }

        public static int Run(string exe, string args, string display = null)
        {
            using (Process p = Start(exe, args, display))
            {
                Assert.True(p.WaitForExit(60000), exe + " did not end");
                return p.ExitCode;
            }
        }

        // was updater.exe nach dem Ende von VersionUpdater tut, wird mit Zeitgrenze abgewartet
        public static void WaitFor(Func<bool> done, int ms = 30000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public string Log(string name)
        {
            string f = Path.Combine(Data, name);
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        // ein Archiv im Format von ZipClass, mit ZipClass selbst erzeugt
        public string Archive(params string[] namesAndTexts)
        {
            string src = Dir("src" + Guid.NewGuid().ToString("N"));
            string archive = Path.Combine(src, "archive.zip");
            UnzipZipFile.ZipClass zipper = new UnzipZipFile.ZipClass(Data, "MyApp");
            Assert.True(zipper.createArchive(archive));
            for (int i = 0; i < namesAndTexts.Length; i += 2)
            {
                string f = Path.Combine(src, "f" + i);
                File.WriteAllText(f, namesAndTexts[i + 1]);
                Assert.True(zipper.AddFile(f, namesAndTexts[i]));
            }
            Assert.True(zipper.closeFile());
            return archive;
        }

        public void Dispose()
        {
            if (ftp != null && !ftp.HasExited)
                ftp.Kill();
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
