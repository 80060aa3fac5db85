namespace VersionUpdater
{
    public enum AfterDownloadAction { UnzipandExecute, Execute };

    // Inhalt der <ProgramName>_<Language>.FTPInfo Datei vom FTP-Server
    public class FTPInfoData
    {
        public string nextftpSite = "";
        public string nextftpUser = "";
        public string nextftpPassword = "";
        public double Version = 0;
        public string ftpFile = "";
        public string ftpUser = "";
        public string ftpPassword = "";
        public AfterDownloadAction ActionAfterDownload = AfterDownloadAction.Execute;
        public long FileSize = 0;
        public string InfoHTTPPage = "";

        public AfterDownloadAction StringToAfterDownloadAction(string val)
        {
            if (val.ToLower().Equals("unzipandexecute"))
                return AfterDownloadAction.UnzipandExecute;
            else
                return AfterDownloadAction.Execute;
        }

        public string AfterDownloadActionToString(AfterDownloadAction val)
        {
            if (val == AfterDownloadAction.UnzipandExecute)
                return "unzipandexecute";
            else
                return "execute";
        }
    }
}
