/*
 * Reads update settings from an XML file named by the single command-line argument. It then checks
 * an FTP server and a local download folder for a newer program version, and hands the actual
 * download or installation to updater.exe in a separate process. Main builds one instance, stores
 * it in the static comm field and calls start, which dispatches on the Action value; several
 * instance methods read state back through comm, so it must be set first. FTPAnfrage fills
 * FTPInfoDaten from a remote key=value file, and the download folder pairs each payload with a
 * three-line .info file giving after-download action, extension and expected size. Every outcome
 * ends in a numbered call to Utilities.Exit, and every step is logged to VersionUpdater.log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using System.Net;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Windows;
using Updater;

namespace VersionUpdater
{
    class Kommunikationstool
    {
        #region Variablen
        /// <summary>
        /// Values accepted from the XML Action element. start switches on them, and any other
        /// value, including the default -1 set in Main, matches no case, so nothing is checked or
        /// launched.
        /// </summary>
        private const long Action_Complete = 0;
        private const long Action_OnlyFTPDownload = 1;
        private const long Action_OnlyUpdate = 2;
        private const long Action_VersionCheck = 3;
        private const long Action_onlyVersionCheckHDD = 4;

        private string Progname;
        /// <summary>
        /// Local version. start and the check methods compare it with the remote Version and with
        /// versions parsed from download file names.
        /// </summary>
        private double ProgVersion;
        private string ProgDir;
        private string exeFile;
        /// <summary>
        /// Used for both FTP timeouts, which FtpWebRequest reads as milliseconds, and passed
        /// unchanged to updater.exe. A value beyond int range makes Convert.ToInt32 throw, which
        /// FTPAnfrage turns into a false result.
        /// </summary>
        private long WarteZeit;
        private bool showFTPDialog;
        private bool showUpdateDialog;
        private string Programmname2show;
        /// <summary>
        /// Language code that selects the remote file Progname_Sprache.FTPInfo. It is also stripped
        /// as "_" + Sprache from download file names before they are parsed as versions.
        /// </summary>
        private string Sprache;
        /// <summary>
        /// Base folder for the log file and for the tempInetDir download folder. It is passed to
        /// every static helper, so logging works before an instance exists.
        /// </summary>
        private string ProgramDataFolder;
        /// <summary>
        /// Stays null when the image at Iconpath cannot be loaded; both dialogs then get a null
        /// Icon.
        /// </summary>
        private System.Drawing.Icon FormsIcon;
        #endregion Variablen

        #region Get / Set
        /// <summary>
        /// Credentials this run uses, as stored in the VersionDat file. updateNewFTPData compares
        /// them with the next values announced by the server and rewrites that file when they
        /// differ.
        /// </summary>
        private string FTPServer;
        private string FTPUser;
        private string FTPPassword;
        /// <summary>
        /// Path of the ASCII settings file whose FTPServer, FTPUser and FTPPassword lines
        /// updateNewFTPData rewrites; it is also passed to updater.exe.
        /// </summary>
        private string VersionDat;
        private long Action;
        /// <summary>
        /// FTPAnfrage writes into this object line by line. The callers in start read its Version
        /// only after FTPAnfrage returned true.
        /// </summary>
        public FTPInfoData FTPInfoDaten = new FTPInfoData();
        #endregion Get / Set

        #region constructor
        /// <summary>
        /// Only stores the settings and loads the icon; no network or file work happens until start
        /// is called.
        /// </summary>
        public Kommunikationstool(string ProgramDataFolder, string Progname, double ProgVersion, string ProgDir, string exeFile, long WarteZeit, bool showFTPDialog, bool showUpdateDialog, string Sprache, string Iconpath, string Programmname2show, string FTPServer, string FTPUser, string FTPPassword, string VersionDat, long Action)
        {
            // Debug is static and takes the parameter, so logging works before the fields below
            // are assigned. The password is logged only as asterisks.
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Start");
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "ProgramDataFolder = " + ProgramDataFolder);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Progname = " + Progname);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "ProgVersion = " + ProgVersion);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "ProgDir = " + ProgDir);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "exeFile = " + exeFile);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "WarteZeit = " + WarteZeit);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "showFTPDialog = " + showFTPDialog);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "showUpdateDialog = " + showUpdateDialog);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Sprache = " + Sprache);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Iconpath = " + Iconpath);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Programmname2show = " + Programmname2show);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "FTPServer = " + FTPServer);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "FTPUser = " + FTPUser);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "FTPPassword = ****");
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "VersionDat = " + VersionDat);
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Action = " + Action);
            
            this.ProgramDataFolder = ProgramDataFolder;
            this.Progname = Progname;
            this.ProgVersion = ProgVersion;
            this.ProgDir = ProgDir;
            this.exeFile = exeFile;
            this.WarteZeit = WarteZeit;
            this.showFTPDialog =showFTPDialog;
            this.showUpdateDialog = showUpdateDialog;
            this.Sprache = Sprache;
            this.Programmname2show = Programmname2show;
            this.FTPServer = FTPServer;
            this.FTPUser = FTPUser;
            this.FTPPassword = FTPPassword;
            this.VersionDat = VersionDat;
            this.Action = Action;

            try
            {
                // The image at Iconpath is read as a Bitmap and turned into an icon through a GDI
                // icon handle, so any format Bitmap can open works. A missing or unreadable file
                // throws, is only logged, and leaves FormsIcon null.
                Bitmap bitmap = new Bitmap(Iconpath);
                FormsIcon = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
                VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "this.FormsIcon = " + FormsIcon.ToString());
            }
            catch (Exception ex)
            {
                VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Catch");
                VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Exception = " + ex.ToString());
            }

            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Ende");
        }
        #endregion constructor

        #region Methoden
        /// <summary>
        /// Dispatches on Action. Complete tries the server first and falls back to finished
        /// downloads on disk if the request fails. OnlyFTPDownload stops when the request fails,
        /// and OnlyUpdate never contacts the server. The two check actions only report a result
        /// through exit codes: 9 when a newer version exists, 0 when not, and 8 when the server
        /// could not be read.
        /// </summary>
        public void start()
        {
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Start");
            switch (Action)
            {
                case Action_Complete:
                    VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Action = Action_Complete");
                    // FTPAnfrage also fills FTPInfoDaten and may rewrite the stored credentials,
                    // so CheckIfNewVersionAvailable sees the freshly parsed remote data.
                    if (FTPAnfrage(FTPServer,FTPUser,FTPPassword,WarteZeit))
                    {
                        VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "FTPAnfrage()=true");
                        CheckIfNewVersionAvailable();
                    }
                    else
                    {
                        VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "FTPAnfrage()=false");
                        // A failed request, such as a timeout, a login error or an info file
                        // without all ten keys, still allows installing a download completed in an
                        // earlier run.
                        CheckIfNewVersionOnHDDAvailable();
                    }
                    break;
                case Action_OnlyFTPDownload:
                    VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Action = Action_OnlyFTPDownload");
                    if (FTPAnfrage(FTPServer,FTPUser,FTPPassword,WarteZeit))
                    {
                        VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "FTPAnfrage()=true");
                        CheckIfNewVersionAvailable();
                    }
                    else VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "FTPAnfrage()=false");
                    break;
                case Action_OnlyUpdate:
                    VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Action = Action_OnlyUpdate");
                    CheckIfNewVersionOnHDDAvailable();
                    break;
                case Action_VersionCheck:
                    VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Action = Action_VersionCheck");
                    if (FTPAnfrage(FTPServer, FTPUser, FTPPassword, WarteZeit))
                    {
                        // Example: ProgVersion 1.2 and a remote Version of 1.3 give exit code 9; a
                        // remote 1.2 gives 0.
                        if (FTPInfoDaten.Version > ProgVersion) Utilities.Exit(ProgramDataFolder, 9);
                        else Utilities.Exit(ProgramDataFolder, 0);
                    }
                    else Utilities.Exit(ProgramDataFolder, 8);
                    break;
                case Action_onlyVersionCheckHDD:
                    // getMaxVersionOnHDDVersion counts only downloads whose payload exists with
                    // the size recorded in its .info file, and returns 0 when there is none. An
                    // empty folder therefore yields exit code 0 for any ProgVersion of 0 or more.
                    if (getMaxVersionOnHDDVersion() > ProgVersion) Utilities.Exit(ProgramDataFolder, 9);
                    else Utilities.Exit(ProgramDataFolder, 0);
                    break;
            }
            VersionUpdater.Kommunikationstool.Debug(ProgramDataFolder, "Ende");
        }

        /// <summary>
        /// Deletes the log so each run starts a fresh one, and the two entries written before the
        /// delete are lost with the file. If deletion fails, the error is logged to the still
        /// existing file and exit code 2 is reported.
        /// </summary>
        public static void cleanUpLog(string ProgramDataFolder)
        {
            Debug(ProgramDataFolder, "Start");
            try
            {
                Debug(ProgramDataFolder, "cleanUpLog");
                if (System.IO.File.Exists(Utilities.glue(ProgramDataFolder, "VersionUpdater.log")))
                {
                    Debug(ProgramDataFolder, "File exists : " + Utilities.glue(ProgramDataFolder, "VersionUpdater.log"));
                    System.IO.File.Delete(Utilities.glue(ProgramDataFolder, "VersionUpdater.log"));
                }
                else Debug(ProgramDataFolder, "File does not exist : " + Utilities.glue(ProgramDataFolder, "VersionUpdater.log"));
            }
            catch (System.Exception ex)
            {
                Debug(ProgramDataFolder, "Catch");
                Debug(ProgramDataFolder, "Exception = " + ex.ToString());
                Utilities.Exit(ProgramDataFolder, 2);
            }
            Debug(ProgramDataFolder, "Ende");
        }

        /// <summary>
        /// Single logging entry point: every message of the class goes to VersionUpdater.log inside
        /// the given folder through Utilities.debug.
        /// </summary>
        public static void Debug(string ProgramDataFolder, string what)
        {
            Utilities.debug(ProgramDataFolder, "VersionUpdater.log", what, 2);
        }

        /// <summary>
        /// Wraps a value in double quotes for a Windows command line so the receiving program's
        /// argument parser gets it back unchanged. Example: C:\dir\ becomes "C:\dir\\", and a"b
        /// becomes "a\"b"; null is treated as an empty value and gives "".
        /// </summary>
        private static string quoteArgument(string value)
        {
            if (value == null) value = "";
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                // Backslashes are held back and counted, because their meaning depends on the
                // character that follows them.
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Before a quote, 2n backslashes stand for n literal ones and the extra one
                // escapes the quote itself; before any other character, the backslashes are copied
                // as they are.
                if (ch == '"') sb.Append('\\', backslashes * 2 + 1);
                else sb.Append('\\', backslashes);
                sb.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote appended
            // next.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Writes the .info file that describes a download before updater.exe starts it. Line one
        /// is the after-download action, line two the payload extension, and line three the
        /// expected size in bytes. The HDD scans later rely on this line order and on the size to
        /// decide whether a download is complete. All values come from comm.FTPInfoDaten, and a
        /// write failure reports exit code 7.
        /// </summary>
        private void writeDownloadFTPFileInfoFile(FTPInfoData FTPDaten)
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "FTPDaten = " + FTPDaten);
            string res = getTempInetFilesDirectory() + "\\ver" + comm.FTPInfoDaten.Version.ToString("N4") + ".info";
            Debug(ProgramDataFolder, "res = " + res);
            try
            {
                // Encoding.Unicode writes UTF-16 with a byte order mark. getVersionExtension reads
                // it with the same encoding, and the plain StreamReader in the max-version scans
                // detects it from that mark.
                StreamWriter sw = new StreamWriter(res, false, Encoding.Unicode);
                Debug(ProgramDataFolder, "comm.FTPInfoDaten.AfterDownloadActionToString(comm.FTPInfoDaten.ActionAfterDownload) = " + comm.FTPInfoDaten.AfterDownloadActionToString(comm.FTPInfoDaten.ActionAfterDownload));
                sw.WriteLine(comm.FTPInfoDaten.AfterDownloadActionToString(comm.FTPInfoDaten.ActionAfterDownload));
                Debug(ProgramDataFolder, "comm.FTPInfoDaten.ftpFile = " + comm.FTPInfoDaten.ftpFile);
                // Only the text after the last dot is kept as the extension: for setup.v2.exe the
                // second line becomes .exe. A name without a dot gives the whole name with a dot
                // before it.
                string[] words = comm.FTPInfoDaten.ftpFile.Split('.');
                Debug(ProgramDataFolder, "words.length = " + words.Length);
                for (int i = 0; i < words.Length; i++) Debug(ProgramDataFolder, "words["+i+"] = " + words[i]);
                Debug(ProgramDataFolder, "words[words.Length-1] = " + words[words.Length - 1]);
                sw.WriteLine("." + words[words.Length-1]);
                Debug(ProgramDataFolder, "comm.FTPInfoDaten.FileSize = " + comm.FTPInfoDaten.FileSize);
                sw.WriteLine(comm.FTPInfoDaten.FileSize);
                sw.Close();
            }
            catch (Exception ex)
            {
                Debug(ProgramDataFolder, "Catch");
                Debug(ProgramDataFolder, "Exception = " + ex.ToString());
                Utilities.Exit(ProgramDataFolder, 7);
            }
            Debug(ProgramDataFolder, "Ende");
        }

        /// <summary>
        /// Looks up the .info file for this version and returns its first line. When no such file
        /// exists, the empty name falls through to the Execute default of the string overload.
        /// </summary>
        private string getVersionAction(double version)
        {
            Debug(ProgramDataFolder, "Start");
            string res = getVersionAction(getVersionInfoFilename(version));
            Debug(ProgramDataFolder, "Ende");
            Debug(ProgramDataFolder, "res = " + res);
            return res;
        }

        /// <summary>
        /// A file name that does not end in .info, including the empty string returned when no info
        /// file matched, yields the string form of AfterDownloadAction.Execute. For an .info file
        /// the first line is returned; if reading fails, the result is an empty string, which
        /// callers still pass to StringToAfterDownloadAction.
        /// </summary>
        private string getVersionAction(string fname)
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "System.IO.Path.GetExtension(fname).ToLower() = " + Path.GetExtension(fname).ToLower());
            if (Path.GetExtension(fname).ToLower() == ".info")
            {
                Debug(ProgramDataFolder, "fname = " + fname);
                string act = "";
                try
                {
                    StreamReader sr = new StreamReader(fname, Encoding.Unicode);
                    act = sr.ReadLine();
                    Debug(ProgramDataFolder, "Action = " + act);
                    // The second line is read only for the log.
                    string ext = sr.ReadLine();
                    Debug(ProgramDataFolder, "Extension = " + ext);
                    sr.Close();
                }
                catch (Exception ex)
                {
                    Debug(ProgramDataFolder, "Catch");
                    Debug(ProgramDataFolder, "Exception = " + ex.ToString());
                }
                Debug(ProgramDataFolder, "Ende");
                Debug(ProgramDataFolder, "Action = " + act);
                return act;
            }
            else
            {
                Debug(ProgramDataFolder, "Ende");
                Debug(ProgramDataFolder, "Action = " + FTPInfoDaten.AfterDownloadActionToString(AfterDownloadAction.Execute));
                return FTPInfoDaten.AfterDownloadActionToString(AfterDownloadAction.Execute);
            }
        }

        /// <summary>
        /// Extension of the payload for this version, read from its .info file; an empty string
        /// when no matching info file exists.
        /// </summary>
        private string getVersionExtension(double version)
        {
            Debug(ProgramDataFolder, "Start");
            string res = getVersionExtension(getVersionInfoFilename(version));
            Debug(ProgramDataFolder, "Ende");
            Debug(ProgramDataFolder, "res = " + res);
            return res;
        }

        /// <summary>
        /// Returns the second .info line, which carries the leading dot, such as .exe. Any read
        /// error, including an empty or missing path, is logged and gives an empty string, so
        /// callers that append the result build a name without extension.
        /// </summary>
        private string getVersionExtension(string fname)
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "fname = " + fname);
            string ext = "";
            try
            {
                StreamReader sr = new StreamReader(fname, Encoding.Unicode);
                string act = sr.ReadLine();
                Debug(ProgramDataFolder, "Action = " + act);
                ext = sr.ReadLine();
                Debug(ProgramDataFolder, "Extension = " + ext);
                sr.Close();
            }
            catch (Exception ex)
            {
                Debug(ProgramDataFolder, "Catch");
                Debug(ProgramDataFolder, "Exception = " + ex.ToString());
            }
            Debug(ProgramDataFolder, "Ende");
            Debug(ProgramDataFolder, "Extension = " + ext);
            return ext;
        }

        /// <summary>
        /// Finds the .info file whose name encodes the given version and returns its full path, or
        /// an empty string. The extension test is case-sensitive, so only files ending exactly in
        /// lowercase .info are considered.
        /// </summary>
        private string getVersionInfoFilename(double version)
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "version = " + version.ToString("N4"));
            string[] files = Directory.GetFiles(getTempInetFilesDirectory());
            Debug(ProgramDataFolder, "files.length = " + files.Length);
            for (int i = 0; i < files.Length; i++)
            {
                Debug(ProgramDataFolder, "files[i] = " + files[i]);
                if (Path.GetExtension(files[i]).Equals(".info"))
                {
                    Debug(ProgramDataFolder, "files[i] = " + files[i]);
                    // Example with Sprache de: ver1.5000_de.info becomes 1.5000_de, then 1.5000,
                    // which converts to 1.5 in a culture with a dot as decimal mark. Files written
                    // by writeDownloadFTPFileInfoFile carry no language part, so the last
                    // replacement leaves their names unchanged.
                    string fname = Path.GetFileName(files[i]).ToLower();
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("ver", "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace(".info", "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("_" + Sprache, "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    if (Convert.ToDouble(fname) == version)
                    {
                        Debug(ProgramDataFolder, "Ende, return = true");
                        return files[i];
                    }
                }
            }
            Debug(ProgramDataFolder, "Ende");
            Debug(ProgramDataFolder, "return \"\"");
            return "";
        }

        /// <summary>
        /// Returns the full path of the payload for the highest version whose download is complete,
        /// or an empty string. A version only wins when its payload exists and has exactly the byte
        /// count on the third .info line, so a partly downloaded newer version is passed over for
        /// an older complete one. The order of files from Directory.GetFiles does not matter,
        /// because only a strictly greater version replaces the current best.
        /// </summary>
        private string getMaxVersionOnHDDFilename()
        {
            Debug(ProgramDataFolder, "Start");
            string[] files = Directory.GetFiles(getTempInetFilesDirectory());
            string res = "";
            double maxVersion = 0;
            Debug(ProgramDataFolder, "files.Length = " + files.Length);
            for (int i = 0; i < files.Length; i++)
            {
                Debug(ProgramDataFolder, "files[i] = " + files[i]);
                if (Path.GetExtension(files[i]).Equals(".info"))
                {
                    Debug(ProgramDataFolder, "files[i] = " + files[i]);
                    // The version is parsed from the payload name rather than the info name. For
                    // ver1.5000.info with extension .exe the steps give ver1.5000.exe, then
                    // 1.5000.exe, then 1.5000 after removing the extension, which parses as 1.5.
                    string fname = files[i].Replace(".info", getVersionExtension(files[i])).ToLower();
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = new FileInfo(fname).Name;
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("ver", "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace(new FileInfo(fname).Extension, "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("_" + Sprache, "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    if (Convert.ToDouble(fname) > maxVersion)
                    {
                        Debug(ProgramDataFolder, "files[i] = " + files[i]);
                        // The plain StreamReader picks up the UTF-16 byte order mark written by
                        // writeDownloadFTPFileInfoFile. A missing third line gives size 0, because
                        // Convert.ToInt64 returns 0 for null, while text that is not a number
                        // throws.
                        StreamReader sr = new StreamReader(files[i]);
                        string ActionAfterDownLoad = sr.ReadLine();
                        Debug(ProgramDataFolder, "ActionAfterDownLoad = " + ActionAfterDownLoad);
                        string ext = sr.ReadLine();
                        Debug(ProgramDataFolder, "ext = " + ext);
                        long size = Convert.ToInt64(sr.ReadLine());
                        Debug(ProgramDataFolder, "size = " + size);
                        sr.Close();

                        Debug(ProgramDataFolder, "System.IO.Path.GetExtension(files[i]) = " + Path.GetExtension(files[i]));
                        Debug(ProgramDataFolder, "new FileInfo(files[i]).Length = " + new FileInfo(files[i]).Length);
                        string aFile = files[i].Replace(".info", getVersionExtension(files[i]));
                        Debug(ProgramDataFolder, "aFile = " + aFile);
                        if (File.Exists(aFile))
                        {
                            Debug(ProgramDataFolder, "System.IO.File.Exists(aFile)");
                            // Comparing the file length with the announced size is the only
                            // completeness test. A download still in progress or aborted has fewer
                            // bytes and is skipped.
                            if (new FileInfo(aFile).Length == size)
                            {
                                Debug(ProgramDataFolder, "(new FileInfo(aFile).Length == size)");
                                maxVersion = Convert.ToDouble(fname);
                                Debug(ProgramDataFolder, "maxVersion = " + maxVersion);
                                res = files[i].Replace(".info", getVersionExtension(files[i]));
                                Debug(ProgramDataFolder, "res = " + res);
                            }
                            else Debug(ProgramDataFolder, "(new FileInfo(aFile).Length != size)");
                        }
                        else Debug(ProgramDataFolder, "!System.IO.File.Exists(aFile)");
                    }
                }
            }
            Debug(ProgramDataFolder, "Ende");
            Debug(ProgramDataFolder, "res = " + res);
            return res;
        }

        /// <summary>
        /// Runs the same scan and completeness test as getMaxVersionOnHDDFilename, but returns the
        /// version number itself, 0 when no complete download exists. start and
        /// CheckIfNewVersionOnHDDAvailable call both methods and expect them to select the same
        /// download.
        /// </summary>
        private double getMaxVersionOnHDDVersion()
        {
            Debug(ProgramDataFolder, "Start");
            string[] files = Directory.GetFiles(getTempInetFilesDirectory());
            string res = "";
            double maxVersion = 0;
            Debug(ProgramDataFolder, "files.Length = " + files.Length);
            for (int i = 0; i < files.Length; i++)
            {
                Debug(ProgramDataFolder, "files[i] = " + files[i]);
                if (Path.GetExtension(files[i]).Equals(".info"))
                {
                    Debug(ProgramDataFolder, "files[i] = " + files[i]);
                    string fname = files[i].Replace(".info", getVersionExtension(files[i])).ToLower();
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = new FileInfo(fname).Name;
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("ver", "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace(new FileInfo(fname).Extension, "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("_" + Sprache, "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    if (Convert.ToDouble(fname) > maxVersion)
                    {
                        Debug(ProgramDataFolder, "files[i] = " + files[i]);
                        StreamReader sr = new StreamReader(files[i]);
                        string ActionAfterDownLoad = sr.ReadLine();
                        Debug(ProgramDataFolder, "ActionAfterDownLoad = " + ActionAfterDownLoad);
                        string ext = sr.ReadLine();
                        Debug(ProgramDataFolder, "ext = " + ext);
                        long size = Convert.ToInt64(sr.ReadLine());
                        Debug(ProgramDataFolder, "size = " + size);
                        sr.Close();

                        Debug(ProgramDataFolder, "System.IO.Path.GetExtension(files[i]) = " + Path.GetExtension(files[i]));
                        Debug(ProgramDataFolder, "new FileInfo(files[i]).Length = " + new FileInfo(files[i]).Length);
                        string aFile = files[i].Replace(".info", getVersionExtension(files[i]));
                        Debug(ProgramDataFolder, "aFile = " + aFile);
                        if (File.Exists(aFile))
                        {
                            Debug(ProgramDataFolder, "System.IO.File.Exists(aFile)");
                            if (new FileInfo(aFile).Length == size)
                            {
                                Debug(ProgramDataFolder, "(new FileInfo(aFile).Length == size)");
                                maxVersion = Convert.ToDouble(fname);
                                Debug(ProgramDataFolder, "maxVersion = " + maxVersion);
                                res = files[i].Replace(".info", getVersionExtension(files[i]));
                                Debug(ProgramDataFolder, "res = " + res);
                            }
                            else Debug(ProgramDataFolder, "(new FileInfo(aFile).Length != size)");
                        }
                        else Debug(ProgramDataFolder, "!System.IO.File.Exists(aFile)");
                    }
                }
            }
            Debug(ProgramDataFolder, "Ende");
            Debug(ProgramDataFolder, "maxVersion = " + maxVersion);
            return maxVersion;
        }

        /// <summary>
        /// Parses the version from a payload path for the update dialog: tempInetDir\ver1.5000.exe
        /// becomes ver1.5000.exe, then 1.5000.exe, then 1.5000, which converts to 1.5. Unlike the
        /// scans, it does not check that the file is complete.
        /// </summary>
        private double getFileVersion(string filename)
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "filename = " + filename);
            string fname = Path.GetFileName(filename).ToLower();
            Debug(ProgramDataFolder, "fname = " + fname);
            fname = fname.Replace("ver", "");
            Debug(ProgramDataFolder, "fname = " + fname);
            fname = fname.Replace(new FileInfo(fname).Extension, "");
            Debug(ProgramDataFolder, "fname = " + fname);
            fname = fname.Replace("_" + Sprache, "");
            Debug(ProgramDataFolder, "fname = " + fname);
            Debug(ProgramDataFolder, "Ende");
            Debug(ProgramDataFolder, "return = " + Convert.ToDouble(fname));
            return Convert.ToDouble(fname);
        }

        /// <summary>
        /// Highest version named by any .info file, with no check that its payload exists or is
        /// complete; 0 for an empty folder. CheckIfNewVersionOnHDDAvailable uses it only to decide
        /// whether to try an update, while the file actually installed comes from the
        /// completeness-checked scan.
        /// </summary>
        private double getMaxVersionOnHDD()
        {
            Debug(ProgramDataFolder, "Start");
            string[] files = Directory.GetFiles(getTempInetFilesDirectory());
            Debug(ProgramDataFolder, "files.length = " + files.Length);
            double maxVersion = 0;
            Debug(ProgramDataFolder, "maxVersion = 0");
            for (int i = 0; i < files.Length; i++)
            {
                Debug(ProgramDataFolder, "files[i] = " + files[i]);
                if (Path.GetExtension(files[i]).Equals(".info"))
                {
                    Debug(ProgramDataFolder, "files[i] = " + files[i]);
                    string fname = files[i].Replace(".info", getVersionExtension(files[i])).ToLower();
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = new FileInfo(fname).Name;
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("ver", "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace(new FileInfo(fname).Extension, "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("_" + Sprache, "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    // Math.Max makes the order of files irrelevant. A name that does not parse as
                    // a number throws and ends the scan.
                    maxVersion = Math.Max(maxVersion, Convert.ToDouble(fname));
                    Debug(ProgramDataFolder, "maxVersion = " + maxVersion.ToString("N4"));
                }
            }
            Debug(ProgramDataFolder, "Ende");
            Debug(ProgramDataFolder, "return " + maxVersion.ToString("N4"));
            return maxVersion;
        }

        /// <summary>
        /// True only when an .info file names exactly this version and its payload exists with the
        /// expected size, which lets CheckIfNewVersionAvailable choose between installing and
        /// downloading. The number in the name was formatted with N4, so it equals the remote
        /// Version only when that has at most four decimal places.
        /// </summary>
        private bool isVersionOnHDD(double version)
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "version = " + version.ToString("N4"));
            string[] files = Directory.GetFiles(getTempInetFilesDirectory());
            Debug(ProgramDataFolder, "files.length = " + files.Length);
            for (int i = 0; i < files.Length; i++)
            {
                Debug(ProgramDataFolder, "files[i] = " + files[i]);
                if (Path.GetExtension(files[i]).Equals(".info"))
                {
                    Debug(ProgramDataFolder, "files[i] = " + files[i]);
                    string fname = files[i].Replace(".info", getVersionExtension(files[i])).ToLower();
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = new FileInfo(fname).Name;
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("ver", "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace(new FileInfo(fname).Extension, "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    fname = fname.Replace("_" + Sprache, "");
                    Debug(ProgramDataFolder, "fname = " + fname);
                    if (Convert.ToDouble(fname) == version)
                    {
                        // die Version zaehlt nur, wenn ihr Download vollstaendig ist
                        StreamReader sr = new StreamReader(files[i]);
                        sr.ReadLine();
                        // The second line supplies the extension, and the payload path is the
                        // .info path with .info replaced by that extension.
                        string aFile = files[i].Replace(".info", sr.ReadLine());
                        long size = Convert.ToInt64(sr.ReadLine());
                        sr.Close();
                        if (File.Exists(aFile) && new FileInfo(aFile).Length == size)
                        {
                            Debug(ProgramDataFolder, "Ende, return = true");
                            return true;
                        }
                    }
                }
            }
            Debug(ProgramDataFolder, "Ende, return = false");
            return false;
        }

        /// <summary>
        /// Builds the payload path for a version without checking that it exists: version 1.5 with
        /// extension .exe gives tempInetDir\ver1.5000.exe. Callers use it only after isVersionOnHDD
        /// returned true.
        /// </summary>
        private string getUpdateFilename(double version)
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "version = " + version.ToString("N4"));
            string res = getTempInetFilesDirectory() + "\\ver" + version.ToString("N4") + getVersionExtension(version);
            Debug(ProgramDataFolder, "Ende, res = " + res);
            return res;
        }

        /// <summary>
        /// Downloads the server's info file for this program and language to a temporary file and
        /// parses its key=value lines into FTPInfoDaten. It returns true only when exactly ten
        /// recognized lines were found, and on success it also stores changed credentials through
        /// updateNewFTPData. Any exception, such as a timeout, a refused login or an empty server
        /// string, is logged and gives false.
        /// </summary>
        public bool FTPAnfrage(string ftpServer, string ftpUser, string ftpPassword, long TimeOut)
        {
            Debug(ProgramDataFolder, "Start");
            try
            {
                bool res = false;
                string server = ftpServer;
                Debug(ProgramDataFolder, "server = " + ftpServer);
                if (server[server.Length - 1] != '/') server += '/';
                Debug(ProgramDataFolder, "server = " + server);
                server = server + Progname + "_" + Sprache + ".FTPInfo";
                Debug(ProgramDataFolder, "serverfile = " + server);

                // GetTempFileName creates an empty file with a unique name, which the FileStream
                // then overwrites.
                string tmpFile = Path.GetTempFileName();

                FileStream fStream = new FileStream(tmpFile, FileMode.Create);
                FtpWebRequest request = ((FtpWebRequest)WebRequest.Create(server));

                request.Method = WebRequestMethods.Ftp.DownloadFile;
                // Both the connect timeout and the read timeout use WarteZeit in milliseconds.
                request.Timeout = Convert.ToInt32(TimeOut);
                Debug(ProgramDataFolder, "request.Timeout = " + request.Timeout);
                request.ReadWriteTimeout = Convert.ToInt32(TimeOut);
                Debug(ProgramDataFolder, "request.ReadWriteTimeout = " + request.ReadWriteTimeout);
                request.Credentials = new NetworkCredential(ftpUser, ftpPassword);
                Debug(ProgramDataFolder, "pre: FtpWebResponse response = (FtpWebResponse)request.GetResponse();");
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                Debug(ProgramDataFolder, "past: FtpWebResponse response = (FtpWebResponse)request.GetResponse();");
                Stream NetWorkStream = response.GetResponseStream();

                // Buffersize 64 KByte
                int buflength = 65536;
                byte[] buffer = new byte[buflength];
                // Reads until Read returns 0, which marks the end of the server file. Each chunk
                // is written as it arrives, so the file is never held in memory as a whole.
                int bytesRead = NetWorkStream.Read(buffer, 0, buflength);
                Debug(ProgramDataFolder, "first FTP Data read : " + bytesRead + " bytes");
                Debug(ProgramDataFolder, "continue to read FTP Data");
                while (bytesRead > 0)
                {
                    fStream.Write(buffer, 0, bytesRead);
                    bytesRead = NetWorkStream.Read(buffer, 0, buflength);
                }
                Debug(ProgramDataFolder, "last FTP Data read : " + bytesRead + " bytes");
                // The streams are closed before the temp file is reopened for reading below.
                NetWorkStream.Close();
                fStream.Close();
                response.Close();
                Debug(ProgramDataFolder, "FTP Data complete read");


                if (System.IO.File.Exists(tmpFile))
                {
                    Debug(ProgramDataFolder, "Parsing file : " + tmpFile);
                    string line = "";
                    int count = 0;
                    StreamReader readFile = new StreamReader(tmpFile);
                    // Each line is matched with IndexOf, so the order of the tests matters.
                    // NextFTPUser= and NextFTPPassword= also contain FTPUser= and FTPPassword=,
                    // and the Next keys are tested first so those lines are not taken as the
                    // download credentials. Lines with no known key are ignored and not counted.
                    while ((line = readFile.ReadLine()) != null)
                    {
                        if (line.IndexOf("NextFTPServer=") > -1)
                        {
                            // Remove drops as many characters as the key has from the start of the
                            // line, so the value is taken correctly when the key begins the line.
                            line = line.Remove(0, "NextFTPServer=".Length);
                            FTPInfoDaten.nextftpSite = line;
                            Debug(ProgramDataFolder, "FTPInfoDaten.nextftpSite = " + FTPInfoDaten.nextftpSite);
                            count++;
                        }
                        else if (line.IndexOf("NextFTPUser=") > -1)
                        {
                            line = line.Remove(0, "NextFTPUser=".Length);
                            FTPInfoDaten.nextftpUser = line;
                            Debug(ProgramDataFolder, "FTPInfoDaten.nextftpUser = " + FTPInfoDaten.nextftpUser);
                            count++;
                        }
                        else if (line.IndexOf("NextFTPPassword=") > -1)
                        {
                            line = line.Remove(0, "NextFTPPassword=".Length);
                            FTPInfoDaten.nextftpPassword = line;
                            Debug(ProgramDataFolder, "FTPInfoDaten.nextftpPassword = ****");
                            count++;
                        }
                        else if (line.IndexOf("Version=") > -1)
                        {
                            line = line.Remove(0, "Version=".Length);
                            // Commas are turned into dots and the text is parsed with the
                            // invariant culture, so Version=1,5 and Version=1.5 both give 1.5.
                            FTPInfoDaten.Version = Convert.ToDouble(line.Replace(",", "."), CultureInfo.InvariantCulture);
                            Debug(ProgramDataFolder, "FTPInfoDaten.Version = " + FTPInfoDaten.Version.ToString("N4"));
                            count++;
                        }
                        else if (line.IndexOf("FTPFile=") > -1)
                        {
                            line = line.Remove(0, "FTPFile=".Length);
                            FTPInfoDaten.ftpFile = line;
                            Debug(ProgramDataFolder, "FTPInfoDaten.ftpFile = " + FTPInfoDaten.ftpFile);
                            count++;
                        }
                        else if (line.IndexOf("FTPUser=") > -1)
                        {
                            line = line.Remove(0, "FTPUser=".Length);
                            FTPInfoDaten.ftpUser = line;
                            Debug(ProgramDataFolder, "FTPInfoDaten.ftpUser = " + FTPInfoDaten.ftpUser);
                            count++;
                        }
                        else if (line.IndexOf("FTPPassword=") > -1)
                        {
                            line = line.Remove(0, "FTPPassword=".Length);
                            FTPInfoDaten.ftpPassword = line;
                            Debug(ProgramDataFolder, "FTPInfoDaten.ftpPassword = ****");
                            count++;
                        }
                        else if (line.IndexOf("ActionAfterDownload=") > -1)
                        {
                            line = line.Remove(0, "ActionAfterDownload=".Length);
                            FTPInfoDaten.ActionAfterDownload = FTPInfoDaten.StringToAfterDownloadAction(line);
                            Debug(ProgramDataFolder, "FTPInfoDaten.ActionAfterDownload = " + FTPInfoDaten.AfterDownloadActionToString(FTPInfoDaten.ActionAfterDownload));
                            count++;
                        }
                        else if (line.IndexOf("FileSizeBytes=") > -1)
                        {
                            line = line.Remove(0, "FileSizeBytes=".Length);
                            // A value that is not a whole number throws, and the whole request
                            // returns false.
                            FTPInfoDaten.FileSize = Convert.ToInt64(line);
                            Debug(ProgramDataFolder, "FTPInfoDaten.FileSize = " + FTPInfoDaten.FileSize);
                            count++;
                        }
                        else if (line.IndexOf("InfoHTTPSite=") > -1)
                        {
                            line = line.Remove(0, "InfoHTTPSite=".Length);
                            FTPInfoDaten.InfoHTTPPage = line;
                            Debug(ProgramDataFolder, "FTPInfoDaten.InfoHTTPPage = " + FTPInfoDaten.InfoHTTPPage);
                            count++;
                        }
                    }
                    readFile.Close();

                    Debug(ProgramDataFolder, "tmpFile = " + tmpFile);
                    // The temp file is deleted once parsing is done, whatever the count.
                    if (System.IO.File.Exists(tmpFile))
                    {
                        Debug(ProgramDataFolder, "tmpFile does exist!");
                        System.IO.File.Delete(tmpFile);
                    }
                    else Debug(ProgramDataFolder, "tmpFile does not exist!");

                    Debug(ProgramDataFolder, "Counter == " + count);
                    // res is true only when the count is exactly 10. A file with one key missing
                    // gives 9 and one with a key repeated gives 11, and both leave res false.
                    if (count == 10) res = true;
                }
                else Debug(ProgramDataFolder, "Couldn't find file : " + tmpFile);

                if (res)
                {
                    Debug(ProgramDataFolder, "res == true");
                    Debug(ProgramDataFolder, "start updateNewFTPData()");
                    // Runs only after a fully counted file, so credentials from a partial file
                    // never reach the VersionDat file.
                    updateNewFTPData();
                }
                else Debug(ProgramDataFolder, "res == false");

                Debug(ProgramDataFolder, "Ende, res = " + res);
                return res;
            }
            catch (Exception ex)
            {
                Debug(ProgramDataFolder, "Catch");
                Debug(ProgramDataFolder, "Exception = " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Returns the absolute path of tempInetDir under ProgramDataFolder, where downloads and
        /// their .info files live, creating it when missing. A failed creation is only logged; the
        /// path is still returned, and the Directory.GetFiles calls in the scans then throw.
        /// </summary>
        public string getTempInetFilesDirectory()
        {
            Debug(ProgramDataFolder, "Start");
            string res = Path.GetFullPath(Utilities.glue(ProgramDataFolder, "tempInetDir"));
            Debug(ProgramDataFolder, "res = " + res);
            if (!Directory.Exists(res))
            {
                Debug(ProgramDataFolder, "Directory res does not exist - create Directory");
                try
                {
                    Directory.CreateDirectory(res);
                }
                catch (Exception ex)
                {
                    Debug(ProgramDataFolder, "Catch");
                    Debug(ProgramDataFolder, "Exception = " + ex.ToString());
                }
            }
            Debug(ProgramDataFolder, "Ende, res = " + res);
            return res;
        }

        /// <summary>
        /// Acts on the remote Version filled by FTPAnfrage; when it is not greater than
        /// ProgVersion, exit code 0 is reported. Otherwise Complete installs a finished download of
        /// exactly that version or starts a new download, and OnlyFTPDownload always starts a
        /// download. OnlyUpdate installs only when the download is already complete and otherwise
        /// does nothing.
        /// </summary>
        public void CheckIfNewVersionAvailable()
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "FTPInfoDaten.Version = " + FTPInfoDaten.Version.ToString("N4"));
            Debug(ProgramDataFolder, "ProgVersion = " + ProgVersion);
            if (FTPInfoDaten.Version > ProgVersion)
            {
                switch (Action)
                {
                    case Action_Complete:
                        Debug(ProgramDataFolder, "Action == Action_Complete");
                        Debug(ProgramDataFolder, "FTPInfoDaten.Version > ProgVersion");
                        if (isVersionOnHDD(FTPInfoDaten.Version))
                        {
                            Debug(ProgramDataFolder, "isVersionOnHDD(FTPInfoDaten.Version) = true");
                            Debug(ProgramDataFolder, "startUpdater(" + getUpdateFilename(FTPInfoDaten.Version) + "," + FTPInfoDaten.StringToAfterDownloadAction(getVersionAction(FTPInfoDaten.Version)) + ")");
                            // The action comes from the version's .info file rather than from the
                            // server data, so the action recorded when the download was started is
                            // the one applied.
                            startUpdater(getUpdateFilename(FTPInfoDaten.Version), FTPInfoDaten.StringToAfterDownloadAction(getVersionAction(FTPInfoDaten.Version)), FTPInfoDaten.Version);
                        }
                        else
                        {
                            Debug(ProgramDataFolder, "isVersionOnHDD(FTPInfoDaten.Version) = false");
                            Debug(ProgramDataFolder, "startDownloader()");
                            startDownloader();
                        }
                        break;
                    case Action_OnlyFTPDownload:
                        Debug(ProgramDataFolder, "Action == Action_OnlyFTPDownload");
                        Debug(ProgramDataFolder, "isVersionOnHDD(FTPInfoDaten.Version) = false");
                        Debug(ProgramDataFolder, "startDownloader()");
                        startDownloader();
                        break;
                    case Action_OnlyUpdate:
                        Debug(ProgramDataFolder, "Action == Action_OnlyUpdate");
                        if (isVersionOnHDD(FTPInfoDaten.Version))
                        {
                            Debug(ProgramDataFolder, "isVersionOnHDD(FTPInfoDaten.Version) = true");
                            Debug(ProgramDataFolder, "startUpdater(" + getUpdateFilename(FTPInfoDaten.Version) + "," + FTPInfoDaten.StringToAfterDownloadAction(getVersionAction(FTPInfoDaten.Version)) + ")");
                            startUpdater(getUpdateFilename(FTPInfoDaten.Version), FTPInfoDaten.StringToAfterDownloadAction(getVersionAction(FTPInfoDaten.Version)), FTPInfoDaten.Version);
                        }
                        break;
                }
            }
            else
            {
                Debug(ProgramDataFolder, "FTPInfoDaten.Version <= ProgVersion");
                Debug(ProgramDataFolder, "Ende");
                Utilities.Exit(ProgramDataFolder, 0);
            }
            Debug(ProgramDataFolder, "Ende");
        }

        /// <summary>
        /// Stores the server's next credentials in the VersionDat file when any of the three
        /// differs from the values this run used. The file is read completely and the reader closed
        /// before the writer opens it, because that writer, with append set to false, truncates the
        /// file.
        /// </summary>
        public void updateNewFTPData()
        {
            Debug(ProgramDataFolder, "FTPInfoDaten.nextftpSite = " + FTPInfoDaten.nextftpSite);
            Debug(ProgramDataFolder, "FTPInfoDaten.nextftpUser = " + FTPInfoDaten.nextftpUser);
            Debug(ProgramDataFolder, "FTPInfoDaten.nextftpPassword = ****");
            Debug(ProgramDataFolder, "FTPServer = " + FTPServer);
            Debug(ProgramDataFolder, "FTPUser = " + FTPUser);
            Debug(ProgramDataFolder, "FTPPassword = ****");
            if (!(FTPInfoDaten.nextftpSite == FTPServer &&
                FTPInfoDaten.nextftpUser == FTPUser &&
                FTPInfoDaten.nextftpPassword == FTPPassword))
            {
                Debug(ProgramDataFolder, "new FTP-Data <> old FTP-Data");
                Debug(ProgramDataFolder, "read old Data : " + comm.VersionDat);
                List<string> FTPDat = new List<string>();
                StreamReader readerLocal = new StreamReader(comm.VersionDat, Encoding.ASCII);
                //read Data in FTPDat
                while (!readerLocal.EndOfStream)
                {
                    FTPDat.Add(readerLocal.ReadLine());
                    // Password lines pass through Utilities.hidePasswordLine before logging.
                    Debug(ProgramDataFolder, "line read : " + Utilities.hidePasswordLine(FTPDat[FTPDat.Count - 1]));
                }
                readerLocal.Close();
                Debug(ProgramDataFolder, "all Data read");
                //write Data into file
                Debug(ProgramDataFolder, "write new Data : " + comm.VersionDat);
                StreamWriter writer = new StreamWriter(comm.VersionDat, false, Encoding.ASCII);
                for (int i = 0; i < FTPDat.Count; i++)
                {
                    // Any line containing the key name anywhere is replaced by key=new value, and
                    // other lines are written back unchanged and in the same order. The three
                    // tests are separate ifs, so each line is checked against all three keys.
                    if (FTPDat[i].IndexOf("FTPServer") > -1)
                    {
                        Debug(ProgramDataFolder, "Content recognized : " + FTPDat[i]);
                        FTPDat[i] = "FTPServer" + '=' + comm.FTPInfoDaten.nextftpSite;
                        Debug(ProgramDataFolder, "write new Content : " + FTPDat[i]);
                    }
                    if (FTPDat[i].IndexOf("FTPUser") > -1)
                    {
                        Debug(ProgramDataFolder, "Content recognized : " + FTPDat[i]);
                        FTPDat[i] = "FTPUser" + '=' + comm.FTPInfoDaten.nextftpUser;
                        Debug(ProgramDataFolder, "write new Content : " + FTPDat[i]);
                    }
                    if (FTPDat[i].IndexOf("FTPPassword") > -1)
                    {
                        Debug(ProgramDataFolder, "Content recognized : " + Utilities.hidePasswordLine(FTPDat[i]));
                        FTPDat[i] = "FTPPassword" + '=' + comm.FTPInfoDaten.nextftpPassword;
                        Debug(ProgramDataFolder, "write new Content : " + Utilities.hidePasswordLine(FTPDat[i]));
                    }
                    writer.WriteLine(FTPDat[i]);
                    Debug(ProgramDataFolder, "write new Content : " + Utilities.hidePasswordLine(FTPDat[i]));
                }
                writer.Close();
                Debug(ProgramDataFolder, "all Data written");
            }
            else Debug(ProgramDataFolder, "new FTP Data = old FTP Data");
        }

        #region CheckIfNewVersionOnHDDAvailable
        /// <summary>
        /// Installs from the download folder without contacting the server. The decision uses
        /// getMaxVersionOnHDD, which ignores completeness, while the file, action and version
        /// passed to startUpdater come from the completeness-checked scans. If no complete download
        /// exists, the file name is empty and startUpdater reports exit code 6; when nothing newer
        /// is listed, exit code 1 is reported.
        /// </summary>
        public void CheckIfNewVersionOnHDDAvailable()
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "getMaxVersionOnHDD() = " + getMaxVersionOnHDD().ToString("N4"));
            Debug(ProgramDataFolder, "ProgVersion = " + ProgVersion.ToString());
            if (getMaxVersionOnHDD() > ProgVersion)
            {
                Debug(ProgramDataFolder, "getMaxVersionOnHDD() > ProgVersion");
                Debug(ProgramDataFolder, "startUpdater(" + getMaxVersionOnHDDFilename() + "," + getVersionAction(getMaxVersionOnHDDVersion()));
                Debug(ProgramDataFolder, "getMaxVersionOnHDDFilename() = " + getMaxVersionOnHDDVersion());
                startUpdater(getMaxVersionOnHDDFilename(), comm.FTPInfoDaten.StringToAfterDownloadAction(getVersionAction(getMaxVersionOnHDDVersion())), getMaxVersionOnHDDVersion());
            }
            else
            {
                Utilities.Exit(ProgramDataFolder, 1);
            }
            Debug(ProgramDataFolder, "Ende");
        }
        #endregion CheckIfNewVersionOnHDDAvailable

        /// <summary>
        /// Quotes a path for the updater.exe command line after turning every backslash into a
        /// forward slash, so no backslash can escape the closing quote. A doubled backslash is
        /// replaced first and becomes a single slash; C:\Data\App becomes "C:/Data/App". Paths of
        /// two characters or fewer, such as an empty string or C:, are passed as an empty quoted
        /// argument.
        /// </summary>
        private string getDirParameter(string dir)
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "dir = " + dir);
            Debug(ProgramDataFolder, "dir.Length = " + dir.Length);
            if (dir.Length > 2)
            {
                dir = dir.Replace("\\\\", "/");
                dir = dir.Replace("\\", "/");
                string res = "\"" + dir + "\"";
                Debug(ProgramDataFolder, "Ende, res = " + res);
                return res;
            }
            else
            {
                Debug(ProgramDataFolder, "Ende");
                Debug(ProgramDataFolder, "return \"\"");
                return "\"\"";
            }
        }

        /// <summary>
        /// Launches updater.exe in mode 1 to install updateFile after an optional confirmation
        /// dialog, then reports exit code 3. An empty updateFile is replaced by the newest complete
        /// download; if that is empty too, exit code 6 is reported. Declining the dialog reports
        /// exit code 2.
        /// </summary>
        public void startUpdater(string updateFile, AfterDownloadAction ActionAfterDownload, double newVersion)
        {
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "updateFile = " + updateFile);
            Debug(ProgramDataFolder, "ActionAfterDownload = " + comm.FTPInfoDaten.AfterDownloadActionToString(ActionAfterDownload));
            if (updateFile.Equals(""))
            {
                Debug(ProgramDataFolder, "updateFile.Equals(\"\")");
                updateFile = getMaxVersionOnHDDFilename();
                Debug(ProgramDataFolder, "updateFile = " + updateFile);
            }
            Debug(ProgramDataFolder, "updateFile = " + updateFile);
            if (updateFile != "")
            {
                //get User's decision
                Debug(ProgramDataFolder, "showUpdateDialog = " + showUpdateDialog);
                bool doit = true;
                if (showUpdateDialog)
                {
                    UpdateInfoForm UpdateDialogForm = new UpdateInfoForm();
                    UpdateDialogForm.Icon = FormsIcon;
                    Debug(ProgramDataFolder, "updateFile = " + updateFile);
                    FileInfo info = new FileInfo(updateFile);
                    Debug(ProgramDataFolder, "start Dialog");
                    // The dialog gets the version parsed from the file name, the file size in
                    // bytes and whether the process has admin rights. Only DialogResult.OK lets
                    // the installation go ahead.
                    doit = UpdateDialogForm.Execute(getFileVersion(updateFile), info.Length, Utilities.AdminRights(), updateFile, Programmname2show) == DialogResult.OK;
                    Debug(ProgramDataFolder, "doit = " + doit);
                }
                Debug(ProgramDataFolder, "doit = " + doit);

                //start Updater or exit
                if (doit)
                {
                    Process installProcess = new Process();
                    installProcess.StartInfo.UseShellExecute = false;
                    installProcess.StartInfo.CreateNoWindow = true;
                    // updater.exe is looked up in the folder of exeFile, the application
                    // executable named in the settings.
                    installProcess.StartInfo.FileName = System.IO.Path.GetDirectoryName(exeFile) + "\\updater.exe";
                    // The arguments are positional: data folder, program name, mode 1, update
                    // file, program folder, executable, timeout, after-download action, VersionDat
                    // path and the new version formatted with N4. Paths go through getDirParameter
                    // and the name through quoteArgument; the remaining values are written without
                    // quotes.
                    installProcess.StartInfo.Arguments = getDirParameter(ProgramDataFolder) + " " +
                        quoteArgument(Progname) + " 1 " +
                        getDirParameter(updateFile) + " " +
                        getDirParameter(ProgDir) + " " +
                        getDirParameter(exeFile) + " " +
                        WarteZeit.ToString() + " " +
                        FTPInfoDaten.AfterDownloadActionToString(ActionAfterDownload) + " " +
                        getDirParameter(VersionDat) + " " +
                        newVersion.ToString("N4");
                    Debug(ProgramDataFolder, "startUpdater, p.StartInfo.FileName = " + installProcess.StartInfo.FileName);
                    Debug(ProgramDataFolder, "startUpdater, p.StartInfo.Arguments = " + installProcess.StartInfo.Arguments);
                    Debug(ProgramDataFolder, "startUpdater, start");

                    // Start returns once the process is launched, and exit code 3 is reported
                    // without waiting for it.
                    installProcess.Start();
                    Utilities.Exit(ProgramDataFolder, 3);
                }
                else
                {
                    Utilities.Exit(ProgramDataFolder, 2);
                    return;
                }
            }
            else
            {
                Utilities.Exit(ProgramDataFolder, 6);
                return;
            }
        }

        /// <summary>
        /// Launches updater.exe in mode 2 to fetch the announced file after an optional dialog
        /// showing the server data, then reports exit code 5; declining reports 4. The .info file
        /// is written first, so the extension argument can be read back from it and later runs can
        /// check the download for completeness.
        /// </summary>
        public void startDownloader()
        {
            Debug(ProgramDataFolder, "Start");
            bool doit = true;
            Debug(ProgramDataFolder, "showFTPDialog = " + showFTPDialog);
            if (showFTPDialog)
            {
                FTPInfoForm FTPInfoParentForm = new FTPInfoForm();
                FTPInfoParentForm.Icon = FormsIcon;
                Debug(ProgramDataFolder, "start Dialog");
                doit = FTPInfoParentForm.Execute(comm.FTPInfoDaten, Programmname2show) == DialogResult.OK;
                Debug(ProgramDataFolder, "doit = ");
            }
            // Must run before the arguments are built: getVersionExtension reads the extension
            // from the file written here and would return an empty string without it.
            if (doit) writeDownloadFTPFileInfoFile(comm.FTPInfoDaten);
            Debug(ProgramDataFolder, "doit = " + doit);
            if (doit)
            {
                Process downloaderProcess = new Process();
                downloaderProcess.StartInfo.UseShellExecute = false;
                downloaderProcess.StartInfo.CreateNoWindow = true;
                downloaderProcess.StartInfo.FileName = System.IO.Path.GetDirectoryName(exeFile) + "\\updater.exe";
                // Mode 2 arguments: data folder, program name, mode, version in its default string
                // form, remote file, user, password, download folder, timeout and payload
                // extension. Unlike the .info file name, the version here is not N4-formatted.
                downloaderProcess.StartInfo.Arguments = getDirParameter(ProgramDataFolder) + " " + quoteArgument(Progname) + " 2 " + FTPInfoDaten.Version + " " + quoteArgument(FTPInfoDaten.ftpFile) + " " + quoteArgument(FTPInfoDaten.ftpUser) + " " + quoteArgument(FTPInfoDaten.ftpPassword) + " " + getDirParameter(getTempInetFilesDirectory()) + " " + WarteZeit.ToString() + " " + getVersionExtension(FTPInfoDaten.Version);
                Debug(ProgramDataFolder, "startDownloader, p.StartInfo.FileName = " + downloaderProcess.StartInfo.FileName);
                // The quoted password is replaced by "****" only in the logged copy of the
                // arguments.
                Debug(ProgramDataFolder, "startDownloader, p.StartInfo.Arguments = " + downloaderProcess.StartInfo.Arguments.Replace(quoteArgument(FTPInfoDaten.ftpPassword), "\"****\""));
                downloaderProcess.Start();
                Debug(ProgramDataFolder, "Ende");
                Utilities.Exit(ProgramDataFolder, 5);
            }
            else
            {
                Debug(ProgramDataFolder, "Ende");
                Utilities.Exit(ProgramDataFolder, 4);
                return;
            }
        }
        #endregion Methoden

        /// <summary>
        /// Entry point, which expects exactly one argument, the path of an XML settings file; other
        /// argument counts do nothing. STAThread is needed for the Windows Forms dialogs shown on
        /// this thread. Any exception while reading the settings or during the whole update run is
        /// logged and reported with exit code 7.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            string ProgramDataFolder = "";
            // Used in the log until the file is read. ProgramDataFolder stays empty until then, so
            // early failures are logged under an empty folder path.
            string Progname = "unknown";
            try
            {
                if (args.Length == 1)
                {
                    if (File.Exists(args[0]))
                    {
                        Progname = "";

                        double ProgVersion = 0;
                        string ProgDir = "";
                        string exeFile = "";
                        long WarteZeit = 0;
                        bool showFTPDialog = false;
                        bool showUpdateDialog = false;
                        string Sprache = "";
                        string IconPath = "";
                        string Programmname2show = "";
                        string FTPServer = "";
                        string FTPUser = "";
                        string FTPPassword = "";
                        string VersionDat = "";
                        // -1 matches none of the Action constants, so a file without an Action
                        // element runs no check.
                        long Action = -1;

                        XmlDocument XmlInputFilesDoc = new XmlDocument();
                        // With no resolver, DTDs and external entities referenced by the file are
                        // not fetched.
                        XmlInputFilesDoc.XmlResolver = null;
                        XmlInputFilesDoc.Load(args[0]);
                        // Only a document whose single top-level node is the root element is read.
                        // An XML declaration or comment before the root counts as another child
                        // node, and then every setting keeps its default.
                        if (XmlInputFilesDoc.ChildNodes.Count == 1)
                        {
                            XmlNode xmlInputFilesRoot = XmlInputFilesDoc.ChildNodes[0];
                            for (int j = 0; j < xmlInputFilesRoot.ChildNodes.Count; j++)
                            {
                                // Every InputArguments element under the root is read, so a later
                                // one overrides values from an earlier one.
                                if (xmlInputFilesRoot.ChildNodes[j].Name == "InputArguments")
                                {
                                    XmlNode XmlInputFile = xmlInputFilesRoot.ChildNodes[j];
                                    for (int k = 0; k < XmlInputFile.ChildNodes.Count; k++)
                                    {
                                        if (XmlInputFile.ChildNodes[k].Name == "ProgramDataFolder")
                                        {
                                            // Each setting is the value of the element's first
                                            // child, its text, and element names are matched
                                            // case-sensitively. An empty element has no child and
                                            // throws, which ends in exit code 7.
                                            ProgramDataFolder = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "ProgramName")
                                        {
                                            Progname = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "localVersionNr")
                                        {
                                            // As with the remote Version, a comma is accepted as
                                            // the decimal mark: 1,2 and 1.2 both give 1.2.
                                            ProgVersion = Convert.ToDouble(XmlInputFile.ChildNodes[k].ChildNodes[0].Value.Replace(",", "."), CultureInfo.InvariantCulture);
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "ProgramfilesFolder")
                                        {
                                            ProgDir = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "ApplicationExeName")
                                        {
                                            exeFile = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "Timeout")
                                        {
                                            // Only whole numbers are accepted; the value is later
                                            // narrowed to int for the FTP timeouts.
                                            WarteZeit = Convert.ToInt64(XmlInputFile.ChildNodes[k].ChildNodes[0].Value);
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "showFTPDialog")
                                        {
                                            // Only the exact text 1 enables a dialog; true or yes
                                            // leave it off.
                                            showFTPDialog = XmlInputFile.ChildNodes[k].ChildNodes[0].Value.Equals("1");
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "showFileUpdateDialog")
                                        {
                                            showUpdateDialog = XmlInputFile.ChildNodes[k].ChildNodes[0].Value.Equals("1");
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "Language")
                                        {
                                            Sprache = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "ProgramfilesFolderIconFile")
                                        {
                                            IconPath = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "ProgramnameToShow")
                                        {
                                            Programmname2show = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "FTPServer")
                                        {
                                            FTPServer = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "FTPUser")
                                        {
                                            FTPUser = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "FTPPassword")
                                        {
                                            FTPPassword = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "VersionDat")
                                        {
                                            VersionDat = XmlInputFile.ChildNodes[k].ChildNodes[0].Value;
                                        }
                                        if (XmlInputFile.ChildNodes[k].Name == "Action")
                                        {
                                            Action = Convert.ToInt64(XmlInputFile.ChildNodes[k].ChildNodes[0].Value);
                                        }
                                    }
                                }
                            }
                        }

                        // Without a data folder there is no place for the log or the downloads, so
                        // nothing runs.
                        if (ProgramDataFolder != "")
                        {
                            // The old log is deleted before the settings are logged, so the log
                            // holds only this run.
                            Kommunikationstool.cleanUpLog(ProgramDataFolder);
                            Kommunikationstool.Debug(ProgramDataFolder, "Start");
                            Kommunikationstool.Debug(ProgramDataFolder, "currentDir = " + Directory.GetCurrentDirectory());
                            Kommunikationstool.Debug(ProgramDataFolder, "Adminrights = " + Utilities.AdminRights());
                            Kommunikationstool.Debug(ProgramDataFolder, "args.length = " + args.Length);
                            for (int i = 0; i < args.Length; i++) Kommunikationstool.Debug(ProgramDataFolder, "Argument " + i + " : " + args[i]);
                            Kommunikationstool.Debug(ProgramDataFolder, "ProgramDataFolder = " + ProgramDataFolder);
                            Kommunikationstool.Debug(ProgramDataFolder, "Progname = " + Progname);
                            Kommunikationstool.Debug(ProgramDataFolder, "ProgVersion = " + ProgVersion);
                            Kommunikationstool.Debug(ProgramDataFolder, "ProgDir = " + ProgDir);
                            Kommunikationstool.Debug(ProgramDataFolder, "exeFile = " + exeFile);
                            Kommunikationstool.Debug(ProgramDataFolder, "Wartezeit = " + WarteZeit);
                            Kommunikationstool.Debug(ProgramDataFolder, "showFTPDialog = " + showFTPDialog);
                            Kommunikationstool.Debug(ProgramDataFolder, "showFileUpdateDialog = " + showUpdateDialog);
                            Kommunikationstool.Debug(ProgramDataFolder, "Sprache = " + Sprache);
                            Kommunikationstool.Debug(ProgramDataFolder, "IconPath = " + IconPath);
                            Kommunikationstool.Debug(ProgramDataFolder, "Programmname2show = " + Programmname2show);
                            Kommunikationstool.Debug(ProgramDataFolder, "FTPServer = " + FTPServer);
                            Kommunikationstool.Debug(ProgramDataFolder, "FTPUser = " + FTPUser);
                            Kommunikationstool.Debug(ProgramDataFolder, "FTPPassword = ****");
                            Kommunikationstool.Debug(ProgramDataFolder, "VersionDat = " + VersionDat);
                            Kommunikationstool.Debug(ProgramDataFolder, "Action = " + Action);

                            // comm must be assigned before start, because instance methods such as
                            // startDownloader and updateNewFTPData read FTPInfoDaten and
                            // VersionDat through this static field.
                            comm = new Kommunikationstool(ProgramDataFolder, Progname, ProgVersion, ProgDir, exeFile, WarteZeit, showFTPDialog, showUpdateDialog, Sprache, IconPath, Programmname2show, FTPServer, FTPUser, FTPPassword, VersionDat, Action);
                            comm.start();
                        }
                        else Kommunikationstool.Debug(ProgramDataFolder, "Inputfile does not exist : " + args[0]);
                    }
                    else Kommunikationstool.Debug(ProgramDataFolder, "(args.Length 1= 1), (args.Length == " + args.Length + ") ");
                    Kommunikationstool.Debug(ProgramDataFolder, "Ende");
                }
            }
            catch (Exception ex)
            {
                Kommunikationstool.Debug(ProgramDataFolder, "Catch");
                Kommunikationstool.Debug(ProgramDataFolder, "Exception = " + ex.ToString());
                Utilities.Exit(ProgramDataFolder, 7);
                return;
            }
        }

        /// <summary>
        /// The single instance created in Main. Methods that use comm read their own data through
        /// it, which works because there is only this one instance.
        /// </summary>
        private static Kommunikationstool comm = null;
    }
}
