// Yedek (stand-in): 7-Zip'in Windows'taki 7z.exe'si yerine.
// Argümanlarını olduğu gibi Debian'ın 7-Zip'ine (7zz) verir; girdi ve çıktı
// doğrudan 7zz'ye geçer, 7zz'nin çıkış kodunu döndürür. 7z.dll boş bir yer tutucudur.
using System.Diagnostics;
using System.Text;

namespace PelreTec
{
    static class YediZip
    {
        static int Main(string[] args)
        {
            var argumanlar = new StringBuilder();
            foreach (string a in args)
                argumanlar.Append(" \"").Append(a.Replace("\"", "\\\"")).Append('"');
            using (Process surec = Process.Start(
                       new ProcessStartInfo("7zz", argumanlar.ToString()) { UseShellExecute = false }))
            {
                surec.WaitForExit();
                return surec.ExitCode;
            }
        }
    }
}
