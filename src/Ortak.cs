/*
 * Shared names, paths and helpers for installing and removing the application. The key helper is
 * BizimDizin: a folder counts as an install only if both executables are present, and Kur relies
 * on this before moving or deleting anything. Shortcuts are made through the WScript.Shell COM
 * object by late binding. Directory removal is retried to allow for programs that are still
 * closing. Command-line parsing supports "name=value" options and plain flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PelreTec
{
    internal static class Ortak
    {
        public const string Uygulama = "SytaTo";
        public const string Yayinci = "Deniz Kaya";
        public const string Site = "https://sytato.example";
        public const string ProgramExe = "SytaTo.exe";
        public const string KaldirExe = "Kaldir.exe";

        /// <summary>
        /// Relative to HKEY_CURRENT_USER, which is where Kaydet writes it.
        /// </summary>
        public const string KayitYolu =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SytaTo";
        public const string SurumDegeri = "SytaToSurumu";

        /// <summary>
        /// A per-user folder under local application data, so no administrator rights are needed.
        /// </summary>
        public static string VarsayilanDizin()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", Uygulama);
        }

        /// <summary>
        /// The current user's Start menu Programs folder.
        /// </summary>
        public static string BaslatKisayolu()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Uygulama + ".lnk");
        }

        public static string MasaustuKisayolu()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Uygulama + ".lnk");
        }

        // Bu dizin daha önce SytaTo ile kurulmuş mu?
        public static bool BizimDizin(string dizin)
        {
            // A folder with only one of the two executables is not treated as an install.
            return Directory.Exists(dizin)
                && File.Exists(Path.Combine(dizin, ProgramExe))
                && File.Exists(Path.Combine(dizin, KaldirExe));
        }

        public static bool BosDizin(string dizin)
        {
            // A missing folder also counts as empty.
            return !Directory.Exists(dizin)
                || Directory.GetFileSystemEntries(dizin).Length == 0;
        }

        // Ad + konum eşleşmesiyle çalışan SytaTo süreçleri.
        public static List<Process> CalisanProgramlar(string dizin)
        {
            var liste = new List<Process>();
            // Processes are matched first by name, then by full executable path ignoring case.
            // Processes whose module cannot be read are disposed and skipped. The caller owns the
            // returned Process objects.
            string hedef = Path.GetFullPath(Path.Combine(dizin, ProgramExe));

            foreach (Process surec in Process.GetProcessesByName(
                         Path.GetFileNameWithoutExtension(ProgramExe)))
            {
                try
                {
                    string yol = Path.GetFullPath(surec.MainModule.FileName);
                    if (string.Equals(yol, hedef, StringComparison.OrdinalIgnoreCase))
                        liste.Add(surec);
                    else
                        surec.Dispose();
                }
                catch (Exception) { surec.Dispose(); }
            }
            return liste;
        }

        // Kısayol. WScript.Shell'e erken bağlanmak yerine geç bağlı.
        public static void KisayolYap(string lnk, string hedef, string calismaDizini)
        {
            // Late binding avoids an interop reference; the icon is taken from index 0 of the
            // target executable.
            Type st = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(st);
            object kisayol = st.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type kt = kisayol.GetType();
            kt.InvokeMember("TargetPath",
                System.Reflection.BindingFlags.SetProperty, null, kisayol, new object[] { hedef });
            kt.InvokeMember("WorkingDirectory",
                System.Reflection.BindingFlags.SetProperty, null, kisayol, new object[] { calismaDizini });
            kt.InvokeMember("IconLocation",
                System.Reflection.BindingFlags.SetProperty, null, kisayol, new object[] { hedef + ",0" });
            kt.InvokeMember("Description",
                System.Reflection.BindingFlags.SetProperty, null, kisayol, new object[] { "Görselleri nakış makinesi dosyasına dönüştürür" });
            kt.InvokeMember("Save",
                System.Reflection.BindingFlags.InvokeMethod, null, kisayol, null);
        }

        // Uygulama henüz kapanıyorsa silme denemesi birkaç kez tekrarlanır.
        public static void DizinSil(string dizin)
        {
            // Up to 10 attempts 500 ms apart, about 4.5 s in total, before the last exception is
            // thrown; a missing folder counts as success.
            for (int deneme = 0; ; deneme++)
            {
                try
                {
                    if (Directory.Exists(dizin))
                        Directory.Delete(dizin, true);
                    return;
                }
                catch (Exception)
                {
                    if (deneme >= 9) throw;
                    Thread.Sleep(500);
                }
            }
        }

        public static string Arguman(string[] args, string ad)
        {
            // The first "ad=" prefix wins, ignoring case, and surrounding quotes are trimmed:
            // /paket="C:\p.tar.xz" gives C:\p.tar.xz, and a missing option gives null.
            foreach (string a in args)
                if (a.StartsWith(ad + "=", StringComparison.OrdinalIgnoreCase))
                    return a.Substring(ad.Length + 1).Trim('"');
            return null;
        }

        public static bool Bayrak(string[] args, string ad)
        {
            // Needs an exact match ignoring case, so "/x=1" does not count as the flag "/x".
            foreach (string a in args)
                if (string.Equals(a, ad, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Çalıştırılabilir dosyadaki simge.
        public static Icon SimgeAl()
        {
            // Returns null instead of throwing, so the caller can fall back to no icon.
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { return null; }
        }
    }
}
