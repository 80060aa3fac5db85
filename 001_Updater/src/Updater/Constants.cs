/*
 * Defines two compile-time string constants, one holding the log file name "Updater.log".
 */
namespace Updater
{
    class Constants
    {
        public const string LogFile = "Updater.log";
        public const string _XML_Const_localVersionNr = "localVersionNr";
    }
}
