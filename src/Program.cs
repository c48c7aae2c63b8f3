/*
 * Entry point of the installer. It first picks a target folder and reads any already-installed
 * version from the current user's registry key. With /sessiz or /rapor it runs without a window:
 * it prepares a Kurucu, chooses a package, and either writes a hardware/package report or
 * installs, returning 0 on success, 2 on failure, 3 if programs in the target are running, and 4
 * on a non-64-bit machine. Otherwise it builds the Kurucu and hands it to the Sihirbaz wizard.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelreTec
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // An explicit /dizin wins; otherwise the default folder is used unless the registry
            // check below replaces it.
            string hedef = Ortak.Arguman(args, "/dizin") ?? Ortak.VarsayilanDizin();
            string kuruluSurum = null;
            using (var anahtar = Registry.CurrentUser.OpenSubKey(Ortak.KayitYolu))
            {
                if (anahtar != null)
                {
                    string eski = anahtar.GetValue("InstallLocation") as string;
                    // The registered InstallLocation replaces the default only when no /dizin was
                    // given and Ortak.BizimDizin accepts that folder.
                    if (Ortak.Arguman(args, "/dizin") == null && !string.IsNullOrEmpty(eski)
                        && Ortak.BizimDizin(eski))
                        hedef = eski;
                    // This version string goes to the wizard, which shows it as the currently
                    // installed package when the manifest still lists it.
                    kuruluSurum = anahtar.GetValue(Ortak.SurumDegeri) as string;
                }
            }

            string raporDosyasi = Ortak.Arguman(args, "/rapor");
            // Giving /rapor is enough to run without a window, even without /sessiz.
            if (Ortak.Bayrak(args, "/sessiz") || raporDosyasi != null)
            {
                try
                {
                    var kurucu = new Kurucu();
                    kurucu.ManifestAdresi = Ortak.Arguman(args, "/manifest") ?? kurucu.ManifestAdresi;
                    kurucu.YerelPaket = Ortak.Arguman(args, "/paket");
                    // Hazirla must run before Manifest, Onerilen, Donanim and Esikler are read
                    // below.
                    kurucu.Hazirla(hedef);
                    string surum = Ortak.Arguman(args, "/surum");
                    // Bul returning null for an unknown /surum ends in the throw below, so the
                    // exit code is 2.
                    var secilen = surum != null ? kurucu.Manifest.Bul(surum) : kurucu.Onerilen();
                    if (secilen == null)
                        throw new InvalidOperationException("Sunucuda böyle bir sürüm yok: " + surum);
                    if (raporDosyasi != null)
                    {
                        var rapor = new StringBuilder(kurucu.Donanim.Rapor());
                        rapor.AppendLine("onerilen=" + kurucu.Onerilen().Anahtar);
                        foreach (var p in kurucu.Manifest.Paketler)
                            rapor.AppendLine("paket_" + p.Anahtar + "=" + p.Adres + " (" + p.Boyut + " bayt)\r\n"
                                + "eksik_" + p.Anahtar + "=" + string.Join("; ", kurucu.Esikler.Eksikler(p, kurucu.Donanim)));
                        rapor.AppendLine("engel=" + string.Join("; ", kurucu.Esikler.Engeller(kurucu.Donanim)));
                        // The report is written as UTF-8 without a byte-order mark, and report
                        // mode returns before anything is installed.
                        File.WriteAllText(raporDosyasi, rapor.ToString(), new UTF8Encoding(false));
                        return 0;
                    }
                    // The 64-bit check comes after report mode, so a report can still be produced
                    // on a 32-bit machine.
                    if (!kurucu.Donanim.Bit64) return 4;
                    kurucu.Sec(secilen);
                    kurucu.Hedef = Path.GetFullPath(hedef);
                    kurucu.MasaustuKisayolu = !Ortak.Bayrak(args, "/kisayolsuz");
                    if (Ortak.CalisanProgramlar(kurucu.Hedef).Count > 0) return 3;
                    kurucu.Kur();
                    return 0;
                }
                catch (Exception ex)
                {
                    // Writing the error to the report file is best-effort; a failure there is
                    // swallowed so that 2 is still returned.
                    if (raporDosyasi != null)
                        try { File.WriteAllText(raporDosyasi, "HATA " + ex.Message, new UTF8Encoding(false)); }
                        catch (Exception) { }
                    Console.Error.WriteLine(ex.Message);
                    return 2;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Kurucu k;
            try
            {
                // Only construction and manifest/package settings happen here; the wizard calls
                // Hazirla itself on a background thread once its window is shown.
                k = new Kurucu();
                k.ManifestAdresi = Ortak.Arguman(args, "/manifest") ?? k.ManifestAdresi;
                k.YerelPaket = Ortak.Arguman(args, "/paket");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "SytaTo Kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
            Application.Run(new Sihirbaz(k, hedef, kuruluSurum));
            // The exit code is 0 however the wizard is closed.
            return 0;
        }
    }
}
