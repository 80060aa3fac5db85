/*
 * Packs files into a simple custom archive and unpacks it again, with the whole archive passed
 * through one Deflate stream. Each entry is one length byte L, then L-4 name characters of one
 * byte each, then a 4-byte big-endian file size, then the raw file bytes. For writing,
 * createArchive opens the shared FileStream, AddDir and AddFile append entries, and closeFile
 * flushes. For reading, openArchive is followed by ExtractDir, which calls readFile until it meets
 * an empty name or the end of the stream. Failures are caught in each method and recorded in
 * Exceptionoccured, which callers check after closeFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.IO.Compression;

namespace UnzipZipFile
{
    class ZipClass
    {
        /// <summary>
        /// Underlying archive file, shared by the writing and the reading side; each open or create
        /// call replaces it, and closeFile closes it.
        /// </summary>
        private FileStream fs;
        /// <summary>
        /// Directories collected by DirsRek; AddDir creates the list fresh, and DirsRek needs it to
        /// exist before it runs.
        /// </summary>
        private List<string> DirList;
        /// <summary>
        /// Fills the caller's buffer with a relative path and returns false when none can be
        /// formed.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        private static extern bool PathRelativePathTo(System.Text.StringBuilder pszPath, string pszFrom, uint dwAttrFrom, string pszTo, uint dwAttrTo);
        private string ProgramDataFolder = "";
        private string ProgramName = "unknown";
        /// <summary>
        /// Set by every caught failure and never cleared, so one instance should serve one archive
        /// run; Updater reads it after closeFile.
        /// </summary>
        public bool Exceptionoccured = false;
        /// <summary>
        /// Writing side, created by createArchive with leaveOpen so that closeFile can still close
        /// fs on its own afterwards.
        /// </summary>
        DeflateStream compressedzipStream = null;
        // this stream is used to extract the files from the DeflateStream
        DeflateStream zipStream = null;
        /// <summary>
        /// Counts the uncompressed bytes written by AddFile; open and create reset it to zero.
        /// </summary>
        long Offset = 0;
        /// <summary>
        /// Path of the archive being written; AddFile compares against it so the archive is not
        /// packed into itself when it lies inside the source directory.
        /// </summary>
        public string Archivname = "";

        public ZipClass(string ProgramDataFolder, string ProgramName)
        {
            this.ProgramDataFolder = ProgramDataFolder;
            this.ProgramName = ProgramName;
        }
        //  ---------------------------------------------------  
        private void Debug(String what)
        {
            // Depth 2 makes Utilities.debug log the method that called this wrapper instead of the
            // wrapper itself.
            Updater.Utilities.debug(ProgramDataFolder, "UpdaterZipper.dat", what, 2);
        }

        // Methode zur umwandlung in bytefolgen
        public bool convertToByte(int size, out byte b1, out byte b2, out byte b3, out byte b4)
        {
            Debug("Start");
            // The bytes come out least significant first: size 300 gives b1=44, b2=1, b3=0, b4=0,
            // which AddFile stores as 0,0,1,44. A negative size leaves a negative remainder, and
            // Convert.ToByte then throws.
            b1 = Convert.ToByte(size % 256);
            Debug("b1 = " + b1);
            size = size / 256;
            Debug("size = " + size);
            b2 = Convert.ToByte(size % 256);
            Debug("b2 = " + b2);
            size = size / 256;
            Debug("size = " + size);
            b3 = Convert.ToByte(size % 256);
            Debug("b3 = " + b3);
            size = size / 256;
            Debug("size = " + size);
            b4 = Convert.ToByte(size % 256);
            Debug("b4 = " + b4);
            Debug("Ende");

            // Always true; a problem shows only as an exception.
            return true;
        }


        //Methode zum Berechnen der relativen Verzeichnisse
        public String GetRelativePath(String absolutePath, bool absolutePathIsDirectory, String referencePath, bool referencePathIsDirectory)
        {
            Debug("Start");
            // resolving the full path (for e.g. in property values)
            absolutePath = System.IO.Path.GetFullPath(absolutePath);
            Debug("absolutePath = " + absolutePath);
            referencePath = System.IO.Path.GetFullPath(referencePath);
            Debug("referencePath = " + referencePath);

            // 260 characters is MAX_PATH, the buffer size PathRelativePathTo expects.
            StringBuilder relativePath = new StringBuilder(260);
            Debug("relativePath = " + relativePath);

            // 0x10 marks a side as a directory. With reference C:\src and target C:\src\sub the
            // result is .\sub, and for the root itself it is a single dot. When no relative path
            // exists, such as across drives, the absolute path is returned unchanged.
            if (PathRelativePathTo(relativePath, referencePath, (uint)(referencePathIsDirectory ? 0x10 : 0), absolutePath, (uint)(absolutePathIsDirectory ? 0x10 : 0)))
            {
                Debug("Ende, return = " + relativePath.ToString());
                return relativePath.ToString();
            }
            else
            {
                Debug("Ende, return = " + absolutePath);
                return absolutePath;
            }
        }

        public String GetAbsolutePath(String relativePath, String referencePath)
        {
            Debug("Start");
            // The backslash makes the relative part a child of referencePath. GetFullPath then
            // collapses dots, so .\sub\a.txt with C:\App gives C:\App\sub\a.txt.
            if (!referencePath.EndsWith("\\"))
            {
                referencePath = referencePath + "\\";
                Debug("referencePath = " + referencePath);
            }
            Debug("Ende, return = " + Path.GetFullPath(referencePath + relativePath));
            return Path.GetFullPath(referencePath + relativePath);
        }

        // prueft, ob ein Pfad innerhalb des Zielverzeichnisses liegt
        private bool isInsideDir(string path, string baseDir)
        {
            string full = Path.GetFullPath(path);
            string root = Path.GetFullPath(baseDir);
            // The separator is appended so that C:\App2\x is not taken as lying inside C:\App; the
            // comparison ignores case.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root = root + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        // liest so lange, bis der Puffer gefüllt ist oder der Stream endet
        private int readFully(byte[] buffer)
        {
            int total = 0;
            int read;
            // DeflateStream.Read may return fewer bytes than asked, so the loop repeats. A total
            // below the buffer length therefore means the stream ended.
            while (total < buffer.Length && (read = this.zipStream.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            return total;
        }

        // Methode zum Lesen einer Datei aus dem .zip CPI Archiv
        // Return true wenn Datei noch vorhanden
        // Return false wenn letzte Datei im Archiv gelesen wurde
        public bool readFile(string DestDir)
        {
            Debug("Start");
            try
            {

                byte[] j = new byte[1]; // hierin wird die Groesse des Dateinamens mit abgelegt
                // At the end of the stream nothing is read and j[0] stays 0. That gives an empty
                // name below, so readFile returns false and ExtractDir stops.
                int bytesRead = this.zipStream.Read(j, 0, 1);

                byte[] k = new byte[j[0]]; // hierin kommt der Dateiname rein mit der angegebenen byte Anzahl
                bytesRead = readFully(k);
                if (bytesRead != k.Length)
                    throw new IOException("Archive truncated");

                string fname = "";  // hierin wird die Byte Folge ersetzt
                Debug("fname = " + fname);
                // The last four bytes hold the size, not the name. If the entry is shorter than
                // four bytes the loop does not run and the name stays empty.
                for (int i = 0; i < k.Length - 4; i++)   // Umwandlung der Datei aud Char liste
                {
                    fname = fname + Convert.ToChar(k[i]);
                }
                Debug("fname = " + fname);
                string baseDir = System.IO.Directory.GetCurrentDirectory();
                // Names starting with a dot, as AddDir writes them, are resolved against DestDir,
                // or against the current directory when DestDir is empty. Any other name is used
                // as stored and must still lie under the current directory.
                if (fname.StartsWith("."))
                {
                    if (DestDir.Equals(""))
                    {
                        fname = GetAbsolutePath(fname, System.IO.Directory.GetCurrentDirectory());
                        Debug("fname = " + fname);
                    }
                    else
                    {
                        baseDir = DestDir;
                        fname = GetAbsolutePath(fname, DestDir);
                        Debug("fname = " + fname);
                    }
                }
                Debug("fname = " + fname);
                if (!fname.Equals(""))
                {
                    // Names that climb out with .. are rejected here; the exception is caught
                    // below and marks the run as failed.
                    if (!isInsideDir(fname, baseDir))
                        throw new IOException("Archive entry outside target directory: " + fname);



                    if (!Directory.Exists(Path.GetDirectoryName(fname)))   // Überprüfen ob das Verzeichnis existiert
                    {
                        Debug(Path.GetDirectoryName(fname) + " does not exist --> create Directory");
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(fname));      //Directory Anlegen wenn nicht vorhanden
                    }

                    Debug("Path.GetDirectoryName(fname) = " + Path.GetDirectoryName(fname));

                    // Read big-endian, the reverse of the order convertToByte produced: bytes
                    // 0,0,1,44 give ((0*256+0)*256+1)*256+44 = 300.
                    long dateiSize = (((k[k.Length - 4] * 256 + k[k.Length - 3]) * 256 + k[k.Length - 2]) * 256 + k[k.Length - 1]);   // Berechnen der Dateilänge in byte aus den 4 byte Werten
                    Debug("filesize = " + dateiSize);
                    byte[] file = new byte[dateiSize];

                    bytesRead = readFully(file);  //lesen der Datei aus dem Archiv
                    Debug("bytesRead = " + bytesRead);
                    if (bytesRead != file.Length)   // Archiv beschaedigt oder abgeschnitten
                        throw new IOException("Archive truncated: " + fname);

                    // FileMode.Create overwrites an existing file of the same name.
                    FileStream fs2 = new FileStream(fname, System.IO.FileMode.Create);  // schreiben der Datei im akutellen Verzeichnis
                    fs2.Write(file, 0, file.Length);
                    fs2.Close();
                    Debug("Ende, return = true");
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                // A rejected path, a truncated entry or an I/O error ends extraction with false,
                // just like the end of the archive, so only Exceptionoccured tells the two apart.
                Debug("Catch");
                Debug("Exception = " + e.ToString());
                Exceptionoccured = true;
            }
            Debug("Ende, return = false");
            return false;  // Falls ein Fehler auftritt soll die Methode beendet werden


        }

        // Methode zum hinzufügen der Verzeichnisse welche einem zu komprimierenden Verzeichnis untergeordnet sind
        public void DirsRek(string sDir)
        {
            Debug("Start");
             try
            {
                 // Depth-first, so each directory is listed before its own subdirectories; sDir
                 // itself is not added. An error in one directory sets Exceptionoccured and skips
                 // the rest of that directory's children, while higher levels carry on.
                 foreach (string d in Directory.GetDirectories(sDir))
                 {
                     DirList.Add(d);
                     DirsRek(d);
                 }
             }
             catch (Exception e)
             {
                 Debug("Catch");
                 Debug("Exception = " + e.ToString());
                 Exceptionoccured = true;
             }
            Debug("Ende");
        }

        // Methode zum Auslesen aller Dateien von einem CPI Archiv
        public bool ExtractDir(string DestDir)
        {
            Debug("Start");
            // readFile returns false both after the last entry and after a failure, so this always
            // returns true; success has to be read from Exceptionoccured.
            while (readFile(DestDir))  // Aufrufen solange es eine neue Datei im Archiv gibt
            {
            }
            Debug("Ende, return = true");
            return true;
            
        }
        // Methode zum Hinzufügen eines Verzeichnisses zu einem bestehenden CPI Archiv
        public bool AddDir(string Dir)
        {
            Debug("Start");
            bool res = true;

            string currentDir = System.IO.Directory.GetCurrentDirectory();
            DirList = new List<string>();
            // The root is appended after its subdirectories, so its own files are packed last.
            // Paths relative to Dir give entry names such as .\a.txt or .\sub\b.txt, which
            // readFile later resolves against its DestDir.
            DirsRek(Dir);
            DirList.Add(Dir);
            for (int i = 0; i < DirList.Count; i++)
            {
                string[] files = Directory.GetFiles(DirList[i]);
                string relpath = GetRelativePath(DirList[i], true, Dir, true);
                for (int j = 0; j < files.Length; j++)
                {
                    string neu = relpath + "\\" + Path.GetFileName(files[j]);
                    // Every file is tried even after a failure; res ends false if any AddFile
                    // failed.
                    res = AddFile(files[j], neu) && res;
                }


            }
            Debug("Ende, return = " + res);
            return res;


        }


        // Methode zum Hinzufügen einer Datei zu einem CPI Archiv
        public bool AddFile(String Filename, String zipName)
        {
            Debug("Start");
            // Exact string comparison, so a different spelling of the same path is not matched.
            if (Filename != Archivname)
            {
                try
                {

                    FileStream datein = new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.Read);  // erstellen eines FileStream sto
                    //zu komprimierenden Datei
                    byte[] file = new byte[datein.Length];
                    int bytesRead = datein.Read(file, 0, file.Length);
                    // When a single Read returns fewer bytes than the file length, the file is
                    // left out of the archive and true is still returned.
                    if (bytesRead != file.Length)
                    {
                        datein.Close();
                        return true;
                    }
                    datein.Close();
                    string Dateiname = "";
                    // An empty zipName stores Filename as given, which readFile only treats as
                    // relative when it starts with a dot.
                    if (zipName.Equals(""))
                        Dateiname = Filename;
                    else
                        Dateiname = zipName;

                    byte[] b = new byte[Dateiname.Length + 4];

                    // Convert.ToByte throws for characters above 255, so such a name fails here
                    // and sets Exceptionoccured.
                    for (int i = 0; i < Dateiname.Length; i++)  // umwandlung der Großen Character Zeichenliste in bytefolge
                    {
                        b[i] = Convert.ToByte(Dateiname[i]);

                    }

                    byte b1 = 0;
                    byte b2 = 0;
                    byte b3 = 0;
                    byte b4 = 0;

                    convertToByte(file.Length, out b1, out b2, out b3, out b4);  //Umwandlung der Dateigröße in bytefolgen für die Spätere Komprimierung
                    // Most significant byte first, matching the order in which readFile decodes
                    // the size.
                    b[b.Length - 4] = b4;
                    b[b.Length - 3] = b3;
                    b[b.Length - 2] = b2;
                    b[b.Length - 1] = b1;


                    byte[] l = new byte[1];  // hierin kommt der Dateiname rein
                    // The length byte covers the name plus the four size bytes. A name longer than
                    // 251 characters therefore overflows Convert.ToByte and the file is not added.
                    l[0] = Convert.ToByte(b.Length);

                    // Nothing reaches the stream until all conversions have succeeded, so a bad
                    // name leaves no partial record.
                    compressedzipStream.Write(l, 0, l.Length);
                    Offset = Offset + l.Length;
                    compressedzipStream.Write(b, 0, b.Length);
                    Offset = Offset + b.Length;

                    compressedzipStream.Write(file, 0, file.Length);
                    Offset = Offset + file.Length;
                    Debug("Ende, return = true");
                    return true;
                }
                catch (Exception e)
                {
                    Debug("Catch");
                    Debug("Exception = " + e.ToString());
                Exceptionoccured = true;
                }
                Debug("Ende, return = false");
                return false;
            }
            else
                Debug("Ende, return = true");
                return true ;
        }
        
        // Methode zum öffnen eines existierenden CPI Archivs zum lesen
        public bool openArchive(string Archive)
        {
            Debug("Start");
            // The archive must already exist, or FileMode.Open throws. Unlike the other methods,
            // this exception is not caught here but passed to the caller.
            fs = new FileStream(Archive,FileMode.Open);  // initializen des neuen FileStreams
            zipStream = new DeflateStream(this.fs, CompressionMode.Decompress);
            Offset = 0;
            Debug("Ende, return = true");
            return true;
        }

        // Methode zum erstellen eines neuen zu komprimierenden CPI Archv
        public bool createArchive(string outputFile)
        {
            Debug("Start");
        try
        {
            this.Archivname = outputFile;
            fs = new FileStream(outputFile, FileMode.Create);  // initializen des neuen FileStreams
            // With leaveOpen true, closing the Deflate stream in closeFile leaves fs open, and fs
            // is then closed separately.
            compressedzipStream = new DeflateStream(this.fs, CompressionMode.Compress, true);
            Offset = 0;
            Debug("Ende, return = true");
            return true;
        }
        catch (Exception e)
        {
            Debug("Catch");
            Debug("Exception = " + e.ToString());
            Exceptionoccured = true;
        }
        Debug("Ende, return = false");
        return false;
        }

        // Methode zum schliessen der Komprimierstreams
        public bool closeFile()
        {
            Debug("Start");
            try
            {
                // The Deflate stream is closed before fs so its final compressed block reaches the
                // file. If nothing was opened, fs is null, the call throws, and false is returned.
                if (compressedzipStream != null)
                    compressedzipStream.Close();
                if (zipStream != null)
                    zipStream.Close();
                fs.Close();
                Debug("Ende, return = true");
                return true;
            }
            catch (Exception e)
            {
                Debug("Catch");
                Debug("Exception = " + e.ToString());
                Debug("Ende, return = false");
                Exceptionoccured = true;
                return false;
            }

        }


    }
}
