using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace UpdaterTests
{
    // die Dialoge unter Xvfb; xdotool drueckt die Tasten wie ein Benutzer
    public class DialogTests
    {
        private static int Answer(Func<int> run, string display, string key)
        {
            Task<int> t = Task.Run(run);
            while (!t.Wait(300))
                if (Sandbox.Run("/usr/bin/xdotool", "search --name \"My App\"", display) == 0)
                    Sandbox.Run("/usr/bin/xdotool", "key " + key, display);
            return t.Result;
        }

        [Fact]
        public void Dialogs_EscapeCancels_ReturnAccepts()
        {
            int n = 90;
            while (File.Exists("/tmp/.X11-unix/X" + n) || File.Exists("/tmp/.X" + n + "-lock"))
                n++;
            string d = ":" + n;
            using (Sandbox s = new Sandbox())
            using (Process xvfb = Sandbox.Start("/usr/bin/Xvfb", d + " -screen 0 1024x768x24 -nolisten tcp"))
            {
                try
                {
                    Sandbox.WaitFor(() => File.Exists("/tmp/.X11-unix/X" + n));
                    s.StartServer();
                    s.Serve("2.5", s.Archive(@".\readme.txt", "neu"));
                    Assert.Equal(4, Answer(() => s.VersionUpdater(1, display: d, ftpDialog: true), d, "Escape"));
                    Assert.False(Directory.Exists(s.TempInet) && Directory.GetFiles(s.TempInet).Length > 0);

                    s.PutOnDisk(2.5, s.Archive(@".\readme.txt", "neu"));
                    Assert.Equal(2, Answer(() => s.VersionUpdater(2, display: d, updateDialog: true), d, "Escape"));
                    Assert.Equal(3, Answer(() => s.VersionUpdater(2, display: d, updateDialog: true), d, "Return"));
                    Sandbox.WaitFor(() => File.Exists(s.Started));
                }
                finally
                {
                    xvfb.Kill();
                }
            }
        }
    }
}
