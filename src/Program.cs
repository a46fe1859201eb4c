/*
 * Runs PocketForm as a Windows Forms app, allowing one running copy per install folder in the
 * current session, and shows a message box if another copy is running or startup throws.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace YouTubePocket {
    public static class Program {
        [STAThread]
        public static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool created;
            // The name ends with the hex SHA-256 of the base directory, so copies installed in
            // different folders don't block each other.
            string mutexName="Local\\YouTubePocket-"+BitConverter.ToString(SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory))).Replace("-","");
            using(var mutex=new Mutex(true,mutexName,out created)){
                if(!created){MessageBox.Show("YouTube Pocketはすでに起動しています。");return;}
                try{Application.Run(new PocketForm());}
                catch(Exception ex){MessageBox.Show("起動できませんでした。\n"+ex.Message,"YouTube Pocket");}
            }
        }
    }
}
