// Stand-in for Office: opens a file in Word, Excel or PowerPoint and loads the registered add-in;
// --register / --unregister do what RegAsm does for the add-in.
using System;
using System.IO;
using System.Windows.Forms;

namespace DraroLio.Stubs.Office
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 2 && (args[0] == "--register" || args[0] == "--unregister"))
            {
                ComRegistry.Register(args[1], args[0] == "--register");
                Console.WriteLine((args[0] == "--register" ? "registered " : "unregistered ") + args[1]);
                return 0;
            }
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Office.exe word|excel|powerpoint FILE [--no-panes]\n       Office.exe --register|--unregister DLL");
                return 2;
            }
            bool panes = Array.IndexOf(args, "--no-panes") < 0;
            // The file is read as plain text and passed to the chosen application's Open; no
            // Office file format is read.
            string content = File.ReadAllText(args[1]);
            object app;
            string name;
            switch (args[0])
            {
                case "word": var w = new Word.Application(); w.Open(content, Path.GetFileName(args[1])); app = w; name = "Word"; break;
                case "excel": var x = new Excel.Application(); x.Open(content); app = x; name = "Excel"; break;
                case "powerpoint": var p = new PowerPoint.Application(); p.Open(content); app = p; name = "PowerPoint"; break;
                default: Console.WriteLine("unknown application: " + args[0]); return 2;
            }
            Application.EnableVisualStyles();
            Application.Run(new MainForm(name, app, panes));
            return 0;
        }
    }
}
