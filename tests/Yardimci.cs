/*
 * Test helpers that find the repository root, create unique temp folders and run Kurulum.exe as a
 * child process. Sunucu hosts the server script on a local port; its constructor returns only once
 * the server answers HTTP, and Dispose stops it and removes its folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PelreTec
{
    // Kurulum.exe'yi kullanıcı gibi çalıştırır; her çalıştırmanın kendi geçici klasörü (TMPDIR) olur.
    static class Yardimci
    {
        public static string Kok()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends in a separator, and GetDirectoryName of such a path returns the
            // same folder, hence the TrimEnd. If no ancestor holds stubs/sunucu.sh, the walk
            // reaches null and Path.Combine throws.
            while (!File.Exists(Path.Combine(d, "stubs", "sunucu.sh")))
                d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            return d;
        }

        public static string Gecici()
        {
            // The N-format GUID gives each call a unique folder name; nothing here deletes the
            // folder.
            string d = Path.Combine(Path.GetTempPath(), "PelreTecTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int Calistir(string tmp, string yol, out string hata, params string[] args)
        {
            var bilgi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Kurulum.exe"),
                "\"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = tmp
            };
            // TMPDIR sends the child's temp files into tmp, and the working directory makes
            // relative paths such as r.txt resolve there too.
            bilgi.EnvironmentVariables["TMPDIR"] = tmp;
            if (yol != null)
                bilgi.EnvironmentVariables["PATH"] = yol + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(bilgi))
            {
                // Reading stderr to its end before WaitForExit avoids a deadlock if the child
                // fills the pipe.
                hata = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    // stubs/sunucu.sh'ı (güncelleme sunucusunun yedeği) boş bir portta sınırsız hızla başlatır.
    public class Sunucu : IDisposable
    {
        public readonly string Dizin = Yardimci.Gecici();
        public readonly string Adres;
        readonly Process surec;

        public Sunucu()
        {
            // Binding port 0 lets the OS pick a free port, which is released again before the
            // script binds it.
            var dinleyici = new TcpListener(IPAddress.Loopback, 0);
            dinleyici.Start();
            int port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            dinleyici.Stop();
            this.Adres = "http://127.0.0.1:" + port + "/manifest.json";
            this.surec = Process.Start(new ProcessStartInfo("bash",
                "\"" + Path.Combine(Yardimci.Kok(), "stubs", "sunucu.sh") + "\" \"" + this.Dizin + "\" " + port + " 0")
                { UseShellExecute = false });
            for (int i = 0; ; i++)
            {
                // Any WebException, including an HTTP error status, counts as not ready. The throw
                // comes at i = 121, so that is 122 tries and about 60 s of waiting.
                try { using (new WebClient().OpenRead(this.Adres)) return; }
                catch (WebException) { if (i > 120) throw; Thread.Sleep(500); }
            }
        }

        public void Dispose()
        {
            try { this.surec.Kill(); } catch (Exception) { }
            try { Directory.Delete(this.Dizin, true); } catch (Exception) { }
        }
    }
}
