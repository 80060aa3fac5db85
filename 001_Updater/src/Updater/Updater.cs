/*
 * Runs as a separate command-line process that either applies an update or downloads one. Main
 * resets the log in the folder given as args[0] and hands the arguments to start, which waits a
 * given number of milliseconds and then dispatches on args[2]. Mode 1 calls Update, which unpacks
 * an archive with ZipClass or runs an installer, rewrites the local version entry and launches the
 * program. Mode 2 calls FTPDownload, which fetches a file under a temporary name and renames it
 * once complete. The process ends through Utilities.Exit with 0 on success, 1 when Update fails
 * and 2 on an exception.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;

namespace Updater
{
    class Updater
    {
        /// <summary>
        /// Holds the one instance that Main creates; all work runs on it.
        /// </summary>
        private static Updater upd=null;
        private string ProgramDataFolder = "";
        private string ProgramName = "unknown";

        /// <summary>
        /// Chosen from args[7] by StringToAfterDownloadAction.
        /// </summary>
        public enum AfterDownloadAction { UnzipandExecute, Execute };

        /// <summary>
        /// Deletes the log so each run starts with a fresh one; the entries written just before the
        /// delete go with it. If the delete fails, the process ends with code 2.
        /// </summary>
        public static void cleanUpLog(string ProgramDataFolder)
        {
            Debug(ProgramDataFolder, "Start");
            try
            {
                Debug(ProgramDataFolder, "cleanUpLog");
                if (File.Exists(Utilities.glue(ProgramDataFolder, Constants.LogFile)))
                { 
                    Debug(ProgramDataFolder, "File exists : " + Utilities.glue(ProgramDataFolder, Constants.LogFile));
                    File.Delete(Utilities.glue(ProgramDataFolder, Constants.LogFile));
                }
                else
                    Debug(ProgramDataFolder, "File does not exist : " + Utilities.glue(ProgramDataFolder, Constants.LogFile));
            }
            catch (Exception e)
            {
                Debug(ProgramDataFolder, "Catch");
                Debug(ProgramDataFolder, "Exception = " + e.ToString());
                Utilities.Exit(ProgramDataFolder, 2);
            }
            Debug(ProgramDataFolder, "Ende");
        }
        public static void Debug(string ProgramDataFolder,string what)
        {
            // Depth 2 records the name of the method that called this wrapper.
            Utilities.debug(ProgramDataFolder, Constants.LogFile, what, 2);
        }

        // das FTP-Passwort wird nicht ins Log geschrieben
        private static string maskArg(string[] args, int i)
        {
            // In mode 2, argument 6 is the FTP password. The length is checked first, so calls
            // from Main with any other number of arguments simply return args[i].
            if (i == 6 && args.Length == 10 && args[2] != null && args[2].Trim() == "2")
                return "***";
            return args[i];
        }

        private void start(string[] args)
        {
            try
            {
                // Any count other than exactly ten skips all work and reaches the exit with 0 at
                // the end.
                if (args.Length == 10)
                {
                    ProgramDataFolder = args[0];
                    Debug(ProgramDataFolder, "Start");
                    Debug(ProgramDataFolder, "args.Length = " + args.Length);
                    for (int i = 0; i < args.Length; i++)
                        Debug(ProgramDataFolder, "args = " + maskArg(args, i));
                    Debug(ProgramDataFolder, "ProgramDataFolder = " + ProgramDataFolder);
                    ProgramName = args[1];
                    Debug(ProgramDataFolder, "ProgramName = " + ProgramName);
                    // A non-numeric mode throws here, and the catch ends the process with code 2.
                    long ParamNr = Convert.ToInt64(args[2]);
                    Debug(ProgramDataFolder, "ParamNr = " + ParamNr);
                    long Wartezeit = 0;
                    // Mode 1 takes the wait from argument 6 and mode 2 from argument 8; any other
                    // mode waits zero.
                    if (args.Length == 10)
                    {
                        if (ParamNr == 1)
                            Wartezeit = Convert.ToInt64(args[6]);
                        else
                            if (ParamNr == 2)
                                Wartezeit = Convert.ToInt64(args[8]);
                    }
                    Debug(ProgramDataFolder, "Wartezeit = " + Wartezeit );
                    Debug(ProgramDataFolder, "start waiting " + Wartezeit + " ms" );
                    System.DateTime dtEnd = System.DateTime.Now.AddMilliseconds(Wartezeit);
                    DateTime dtNow = System.DateTime.Now;
                    // Busy-waits on the clock instead of sleeping, keeping one core busy for the
                    // whole wait; a value of 2000 spins for about two seconds.
                    while (dtNow < dtEnd)
                        dtNow = System.DateTime.Now;
                    Debug(ProgramDataFolder, "waited");
                    // Mode 1 always exits inside this branch with 0 or 1, so the lines after the
                    // dispatch run only for mode 2 or an unknown mode.
                    if (ParamNr==1 )
                    {
                        Debug(ProgramDataFolder, "Update");
                        if (Update(args)==true)
                        {
                            Debug(ProgramDataFolder, "Update(args) == true");
                            Utilities.Exit(ProgramDataFolder, 0);
                        }
                        else
                        {
                            Debug(ProgramDataFolder, "Update(args) == false");
                            Utilities.Exit(ProgramDataFolder, 1);
                        }
                    }
                    else
                        if(ParamNr ==2 )
                        {
                            Debug(ProgramDataFolder, "FTPDownload");
                            // FTPDownload returns normally on success and also when a stale
                            // temporary file could not be deleted; both end with 0 below. A failed
                            // download exits with 2 inside FTPDownload.
                            FTPDownload(args);
                        }
                 }
                Debug(ProgramDataFolder, "Ende");
                Utilities.Exit(ProgramDataFolder, 0);

              }
            catch(Exception e)
            {
                Debug(ProgramDataFolder, "Catch");
                Debug(ProgramDataFolder, "Exception = " + e.ToString());
                Utilities.Exit(ProgramDataFolder, 2);
            }


        }

        /// <summary>
        /// Rewrites the version file, replacing every line that contains the local version key with
        /// key=version and copying all other lines unchanged. Any exception makes it return false.
        /// </summary>
        private bool patchVersiondat(string versiondatfile,string version)
        {
            bool res = true;
            try
            {
                Debug(ProgramDataFolder, "Start");
                Debug(ProgramDataFolder, "patchVersiondat(" + versiondatfile + ',' + version + ')');
                List<string> list = new List<string>();
                // Zeilen einlesen
                Debug(ProgramDataFolder, "read old Data");
                StreamReader sr = new StreamReader(versiondatfile, Encoding.ASCII);
                while (!sr.EndOfStream)
                {
                    list.Add(sr.ReadLine());
                    // A line holding the FTP password is logged only in masked form.
                    Debug(ProgramDataFolder, "read line = " + Utilities.hidePasswordLine(list[list.Count - 1]));
                }
                sr.Close();
                Debug(ProgramDataFolder, "all lines read");

                // Zeilen schreiben
                Debug(ProgramDataFolder, "write new Data");
                // All lines were read and the reader closed first, because this writer truncates
                // the same file. ASCII is used both ways, so any non-ASCII character is written
                // back as a question mark.
                StreamWriter sw = new StreamWriter(versiondatfile,false,Encoding.ASCII);
                for (int i = 0; i < list.Count; i++)
                {
                    // Die Zeile die localVersionNr enthaelt wird Aktualisiert
                    if (list[i].IndexOf(Constants._XML_Const_localVersionNr) > -1)
                    {
                        Debug(ProgramDataFolder,"Version line = "+list[i]);
                        // The whole line is replaced, so anything else on it, such as indentation
                        // or markup, is dropped; version 2.1 gives key=2.1.
                        list[i] = Constants._XML_Const_localVersionNr + '=' + version;
                        Debug(ProgramDataFolder, "new Version line = " + list[i]);
                    }
                    sw.WriteLine(list[i]);
                    Debug(ProgramDataFolder, "write line = " + Utilities.hidePasswordLine(list[i]));
                }
                sw.Close();
                Debug(ProgramDataFolder, "all lines written");
            }
            catch (Exception e)
            {
                Debug(ProgramDataFolder, "Catch");
                Debug(ProgramDataFolder, "Exception = " + e.ToString());
                res = false;
            }
            Debug(ProgramDataFolder, "Ende");
            return res;
        }

        /// <summary>
        /// Expects the ten mode-1 arguments; with any other count it does nothing and returns true.
        /// </summary>
        private bool Update(string[] args)
        {
            bool res = true;
            Debug(ProgramDataFolder, "Start");
            Debug(ProgramDataFolder, "args.Length = " + args.Length);
            if (args.Length == 10)
            {
                string updateFile = args[3]; //Updater Archiv
                string dir = args[4];          //Ordner in welchem die Updat Datei extrahiert werden soll 
                string exeFile = args[5];    // Program das nach dem entpacken starten soll

                string action = args[7];     // "unzipandexecute" oder execute
                string versiondat = args[8]; // versiondat enthält das aktuelle Version.xml mit der Version
                string version = args[9];     // Version welche geschrieben werden soll
                Debug(ProgramDataFolder, "updateFile = "+updateFile);
                Debug(ProgramDataFolder, "ProgramDir = "+dir);
                Debug(ProgramDataFolder, "exeFile = "+exeFile);
                Debug(ProgramDataFolder, "Action = "+action);
                Debug(ProgramDataFolder, "versiondat = "+versiondat);
                Debug(ProgramDataFolder, "Version = "+version);

                // Only unzipandexecute, in any letter case, selects unpacking; every other value
                // means Execute.
                AfterDownloadAction Action = StringToAfterDownloadAction(action);

                try
                {
                    if (AfterDownloadAction.UnzipandExecute == Action)    //Falls im Archiv liegende Dateien verwendet werden wollen
                    {
                        Debug(ProgramDataFolder, "UnzipandExecute");
                        Debug(ProgramDataFolder, "start Zipper");
                        UnzipZipFile.ZipClass zipper = new UnzipZipFile.ZipClass(ProgramDataFolder, ProgramName);
                        Debug(ProgramDataFolder, "zipper.openArchive");
                        // If the update file is missing, openArchive throws. The catch below then
                        // sets res to false, and the program is not started.
                        zipper.openArchive(updateFile);
                        Debug(ProgramDataFolder, "zipper.ExtractDir");
                        zipper.ExtractDir(dir);
                        Debug(ProgramDataFolder, "zipper.closeFile");
                        zipper.closeFile();
                        Debug(ProgramDataFolder, "stop Zipper");
                        // The version is patched only if extraction raised nothing, but the
                        // program is started in either case.
                        if(zipper.Exceptionoccured==false)
                        {
                            Debug(ProgramDataFolder, "Zipper - no Exception occured");
                            res = patchVersiondat(versiondat, version);
                        }
                        else
                        {
                            Debug(ProgramDataFolder, "Zipper - Exception occured = " + zipper.Exceptionoccured);
                            res = false;
                        }

                        // Started without a shell and not awaited; the updater goes on to exit.
                        Process p = new Process();
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.FileName = exeFile;
                        Debug(ProgramDataFolder, "p.StartInfo.FileName = " + p.StartInfo.FileName);
                        Debug(ProgramDataFolder, "p.StartInfo.Arguments = " + p.StartInfo.Arguments);
                        Debug(ProgramDataFolder, "start Program");
                        p.Start();
                    }
                    else
                    {
                        if (AfterDownloadAction.Execute == Action)
                        {
                            Debug(ProgramDataFolder, "Execute");
                            Process p = new Process();
                            // The runas verb needs UseShellExecute set to true and asks Windows to
                            // run the installer elevated. AdminRights below is only logged and
                            // does not affect the launch.
                            p.StartInfo.UseShellExecute = true;
                            p.StartInfo.CreateNoWindow = true;
                            p.StartInfo.FileName = updateFile;
                            p.StartInfo.Arguments = "";
                            p.StartInfo.Verb = "runas";
                            Debug(ProgramDataFolder, "p.StartInfo.FileName = " + p.StartInfo.FileName);
                            Debug(ProgramDataFolder, "p.StartInfo.Arguments = " + p.StartInfo.Arguments);
                            Debug(ProgramDataFolder, "start Program");
                            if (Utilities.AdminRights() == true)
                                Debug(ProgramDataFolder, "Adminrights");
                            else
                                Debug(ProgramDataFolder, "no Adminrights");
                            p.Start();
                            // Waiting here means the version entry is only written after the
                            // installer has finished.
                            p.WaitForExit();
                            Debug(ProgramDataFolder, "startUpdater, exited");
                            Debug(ProgramDataFolder, "p.ExitCode = " + p.ExitCode);
                            // Short-circuit evaluation: the version file is patched only if the
                            // installer exited with 0.
                            res = p.ExitCode == 0 && patchVersiondat(versiondat, version);

                            p = new Process();
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.CreateNoWindow = true;
                            p.StartInfo.FileName = exeFile;
                            Debug(ProgramDataFolder, "p.StartInfo.FileName = " + p.StartInfo.FileName);
                            Debug(ProgramDataFolder, "p.StartInfo.Arguments = " + p.StartInfo.Arguments);
                            Debug(ProgramDataFolder, "start Program");
                            p.Start();
                        }
                        else
                        {
                            Process p = new Process();
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.CreateNoWindow = true;
                            p.StartInfo.FileName = exeFile;
                            Debug(ProgramDataFolder, "p.StartInfo.FileName = " + p.StartInfo.FileName);
                            Debug(ProgramDataFolder, "p.StartInfo.Arguments = " + p.StartInfo.Arguments);
                            Debug(ProgramDataFolder, "start Program");
                            p.Start();
                        }
                    }

                }
                catch (Exception e)
                {
                    // An exception raised before a launch means the program is not started at all.
                    Debug(ProgramDataFolder, "Catch Update");
                    Debug(ProgramDataFolder, "Exception = " + e.ToString());
                    res = false;
                }
            }
            Debug(ProgramDataFolder, "Ende, res = " + res);
            return res;
        }

        /// <summary>
        /// Downloads the FTP file in args[4] with the user and password in args[5] and args[6] into
        /// the folder args[7]. The data goes to a .tmp file first and is renamed only after the
        /// whole stream has been read, so a partial download never carries the final name.
        /// </summary>
        private void FTPDownload(string[] args)
        {
            Debug(ProgramDataFolder,"Start");
            Debug(ProgramDataFolder, "args.Length = " + args.Length);
            if (args.Length == 10)
            {
                for (int i = 0; i < args.Length; i++)
                    Debug(ProgramDataFolder, "args[" + i + "] = " + maskArg(args, i));
            
                string ftpFile = args[4];
                string ftpUser = args[5];
                string ftpPassword = args[6];
                string localDir = args[7];
                // Formats args[3] with four decimals in the current culture: in an English culture
                // 2.1 becomes ver2.1000, and values of 1000 or more also get group separators.
                string localFilename = "ver" + Convert.ToDouble(args[3]).ToString("N4");
                string tmpFile = localDir + @"\"  + localFilename + ".tmp";
                string Extension = args[9];
                // The extension is appended as given, so it must bring its own dot; .zip gives
                // ver2.1000.zip.
                string completeFile = localDir + @"\" +  localFilename + Extension;
                Debug(ProgramDataFolder, "ftpFile = " + ftpFile);
                Debug(ProgramDataFolder, "ftpUser = " + ftpUser);
                Debug(ProgramDataFolder, "ftpPassword = ***");
                Debug(ProgramDataFolder,"localDir = "+ localDir);
                Debug(ProgramDataFolder, "localFilename = " + localFilename);
                Debug(ProgramDataFolder, "tmpFile = " + tmpFile);
                Debug(ProgramDataFolder, "Extension = " + Extension);
                Debug(ProgramDataFolder, "completeFile = " + completeFile);


                bool cont = true;
                Debug(ProgramDataFolder, "cont = true");

                // A temporary file left from an earlier run is removed first. If that fails, the
                // download is skipped and the method returns without error.
                if (File.Exists(tmpFile))
                {
                    Debug(ProgramDataFolder, "tmpFile existiert : " + tmpFile);
                    try
                    {
                        Debug(ProgramDataFolder, "try to delete tmpFile : " + tmpFile);
                        File.Delete(tmpFile);
                        Debug(ProgramDataFolder, "tmpFile deleted: " + tmpFile);
                    }
                    catch(Exception e)
                    {
                        Debug(ProgramDataFolder, "Catch");
                        Debug(ProgramDataFolder, "Exception = " + e.ToString());
                        Debug(ProgramDataFolder, "cont = false");
                        cont = false;
                    }
                }
                else
                    Debug(ProgramDataFolder, "tmpFile existiert nicht: " + tmpFile);
                    
                if (cont)
                {
                    try
                    {
                        FileStream fs = new FileStream(tmpFile, FileMode.Create);
                        System.Net.FtpWebRequest ftpClient = (System.Net.FtpWebRequest)System.Net.WebRequest.Create(ftpFile);
                        ftpClient.Method = System.Net.WebRequestMethods.Ftp.DownloadFile;
                        ftpClient.Credentials = new System.Net.NetworkCredential(ftpUser, ftpPassword);

                        System.Net.FtpWebResponse response = (System.Net.FtpWebResponse)ftpClient.GetResponse();
                        Stream ftpStream = response.GetResponseStream();
                        // The data is copied in 64 KiB chunks until Read returns 0, which marks
                        // the end of the FTP stream.
                        int bufferSize = 65536;
                        Byte[] buffer = new Byte[bufferSize];
                        int readCount;

                        readCount = ftpStream.Read(buffer, 0, bufferSize);
                        Debug(ProgramDataFolder, "first FTP Data read : " + readCount + " bytes");
                        Debug(ProgramDataFolder, "continue to read FTP Data");
                        while (readCount > 0)
                        {

                            fs.Write(buffer, 0, readCount);
                            readCount = ftpStream.Read(buffer, 0, bufferSize);
                        }
                        Debug(ProgramDataFolder, "last FTP Data read : " + readCount + " bytes");

                        ftpStream.Close();
                        fs.Close();
                        response.Close();


                        Debug(ProgramDataFolder, "FTP Data complete read");
                        Debug(ProgramDataFolder, "rename File from "+tmpFile+" to "+completeFile);
                        // File.Move throws if completeFile already exists, and that ends the
                        // process with code 2 like any other download failure.
                        File.Move(tmpFile, completeFile);
                        Debug(ProgramDataFolder, "File renamed : " + completeFile);
                    }
                    catch(Exception e)
                    {
                        Debug(ProgramDataFolder, "Catch");
                        Debug(ProgramDataFolder, "Exception = " + e.ToString());
                        // Exit terminates the process here, so start never reaches its own exit
                        // call.
                        Utilities.Exit(ProgramDataFolder, 2);
                    }
                }
                else
                    Debug(ProgramDataFolder, "tmpFile still exist : " + tmpFile);
            }
            Debug(ProgramDataFolder, "Ende");
        }

        /// <summary>
        /// Only logs the names of the files in the current directory; nothing is extracted.
        /// </summary>
        private void Extract()
        {
            Debug(ProgramDataFolder, "Start");
            try
            {
                string[] Files = Directory.GetFiles(Directory.GetCurrentDirectory());
                Debug(ProgramDataFolder, "Files.Length =" + Files.Length);
                for (int i = 0; i < Files.Length; i++)
                    Debug(ProgramDataFolder, "Files[i]=" + Files[i]);
                Debug(ProgramDataFolder, "CurrentDir = " + Directory.GetCurrentDirectory());


            }
            catch (Exception e)
            {
                Debug(ProgramDataFolder, "Catch");
                Debug(ProgramDataFolder, "Exception = " + e.ToString());
            }
            Debug(ProgramDataFolder, "Ende");
        }

        [STAThread]
        static void Main(string[] args)
        {
            string ProgramDataFolder = "";
            string ProgramName = "unknown";
            // Each step is guarded on its own, so a missing args[0] or args[1] does not stop the
            // rest. With no arguments the folder stays empty and start is never called.
            try
            {
                ProgramDataFolder = args[0];
                // The log is cleared before this run writes anything further, so it ends up
                // holding only this run.
                cleanUpLog(ProgramDataFolder);
                Debug(ProgramDataFolder, "Start");
                Debug(ProgramDataFolder, "currentDir = " + System.IO.Directory.GetCurrentDirectory());
                Debug(ProgramDataFolder,"Adminrights = "+Utilities.AdminRights());
                Debug(ProgramDataFolder,"args.Length = "+args.Length);
                for (int i = 0; i < args.Length; i++)
                    Debug(ProgramDataFolder, "Argument " + i + " : " + maskArg(args, i));
                        
                    
                Debug(ProgramDataFolder, "ProgramDataFolder = " + ProgramDataFolder);
            }
            catch { }
            try
            {
                ProgramName = args[1];
                Debug(ProgramDataFolder, "programname = " + ProgramName);
            }
            catch { }
            Debug(ProgramDataFolder, "Start");
            for (int i = 0; i < args.Length; i++)
                Debug(ProgramDataFolder,"Argument "+i+" : "+maskArg(args, i));
            if (args.Length > 0)
            {
                Debug(ProgramDataFolder, "args.Length > 0");
                upd = new Updater();
                Debug(ProgramDataFolder, "upd.start(args)");
                upd.start(args);
            }
            Debug(ProgramDataFolder, "Ende");



        }


        public AfterDownloadAction StringToAfterDownloadAction(string val)
        {
            // The comparison ignores case, and any other word maps to Execute; a null val throws.
            if (val.ToLower().Equals("unzipandexecute"))
                return AfterDownloadAction.UnzipandExecute;
            else
                return AfterDownloadAction.Execute;
        }

        public string AfterDownloadActionToString(AfterDownloadAction val)
        {
            // Inverse of StringToAfterDownloadAction for the two values.
            if (val == AfterDownloadAction.UnzipandExecute)
                return "unzipandexecute";
            else
                return "execute";
        }
    }
}
