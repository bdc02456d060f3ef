using System;
using System.Windows.Forms;

namespace SystemUpgrade
{
    static class Program
    {
        // SystemUpgrade.exe ConnectionString RoasterServer RoasterDB RoasterServerUserName RoasterServerPassword
        [STAThread]
        static void Main(string[] args)
        {
            NewDataBase Dialog = new NewDataBase { ConnectionString = args[0], RoasterServer = args[1], RoasterDB = args[2], RoasterServerUserName = args[3], RoasterServerPassword = args[4] };
            Application.Run(Dialog);
            // What a caller reads once the dialog closes.
            Console.WriteLine(Dialog.NewDB);
            Console.WriteLine(Dialog.ConnectionString);
        }
    }
}
