using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace PelreTec
{
    public class KurulumTestleri : IClassFixture<Sunucu>
    {
        readonly Sunucu sunucu;

        public KurulumTestleri(Sunucu sunucu)
        {
            this.sunucu = sunucu;
        }

        // Bu makinede kısayol adımı (Windows Script Host) yoktur: kurulum dosyalar yerindeyken orada durur.
        static void Kuruldu(int kod, string hata, string dizin, string anahtar)
        {
            // A nonzero exit code is accepted only with the shortcut-step message. The installer's
            // stderr is the assertion message, so a failure shows what it printed.
            Assert.True(kod == 0 || hata.Contains("Unmanaged activation"), hata);
            // The placeholder SytaTo.exe holds the package key, so this proves which version was
            // unpacked, not just that something was.
            Assert.Equal("SytaTo " + anahtar + " (yer tutucu)", File.ReadAllText(Path.Combine(dizin, "SytaTo.exe")).Trim());
            Assert.True(File.Exists(Path.Combine(dizin, "Kaldir.exe")));
            // Neither the staging folder nor the previous copy may remain after a finished
            // install.
            Assert.False(Directory.Exists(dizin + ".kurulum"));
            Assert.False(Directory.Exists(dizin + ".eski"));
        }

        static string Sha(byte[] veri)
        {
            // Lower-case hex with no dashes, the form the manifest's sha256 field is written in
            // below.
            return BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(veri))
                .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The extra eski.txt shows whether an old install was replaced (it vanishes) or left
        /// untouched (it stays).
        /// </summary>
        static string EskiKurulum(string tmp)
        {
            string d = Path.Combine(tmp, "SytaTo");
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "SytaTo.exe"), "eski");
            File.WriteAllText(Path.Combine(d, "Kaldir.exe"), "eski");
            File.WriteAllText(Path.Combine(d, "eski.txt"), "eski");
            return d;
        }

        [Fact]
        public void Sessiz_kurulum_secilen_surumu_yeni_klasore_kurar()
        {
            string tmp = Yardimci.Gecici(), hata, d = Path.Combine(tmp, "Programs", "SytaTo");
            int kod = Yardimci.Calistir(tmp, null, out hata,
                "/sessiz", "/manifest=" + this.sunucu.Adres, "/surum=standart", "/dizin=" + d);
            Kuruldu(kod, hata, d, "standart");
        }

        [Fact]
        public void Guncelleme_kayittaki_klasoru_yenisiyle_degistirir()
        {
            string tmp = Yardimci.Gecici(), hata, d = EskiKurulum(tmp);
            // This key is under HKCU and shared by every run, so it is deleted in finally even
            // when the installer fails.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Ortak.KayitYolu))
            {
                k.SetValue("InstallLocation", d);
                k.SetValue(Ortak.SurumDegeri, "hafif");
            }
            int kod;
            try
            {
                // No /dizin is given, so the target folder can only come from InstallLocation in
                // the registry.
                kod = Yardimci.Calistir(tmp, null, out hata, "/sessiz", "/manifest=" + this.sunucu.Adres, "/surum=tam");
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(Ortak.KayitYolu);
            }
            Kuruldu(kod, hata, d, "tam");
            // The old folder is replaced as a whole, not merged: files the package lacks are gone.
            Assert.False(File.Exists(Path.Combine(d, "eski.txt")));
        }

        [Fact]
        public void Yanlis_paket_ve_yabanci_klasor_reddedilir_klasore_dokunulmaz()
        {
            string tmp = Yardimci.Gecici(), hata, d = EskiKurulum(tmp);
            string yanlis = Path.Combine(tmp, "yanlis.tar.xz");
            File.WriteAllText(yanlis, "bozuk");
            // Exit code 2 is a refusal before anything is changed; the old SytaTo.exe still reads
            // "eski".
            Assert.Equal(2, Yardimci.Calistir(tmp, null, out hata,
                "/sessiz", "/manifest=" + this.sunucu.Adres, "/dizin=" + d, "/paket=" + yanlis));
            Assert.Contains("Paket dosyası bu kurulum sürümüne ait değil", hata);
            Assert.Equal("eski", File.ReadAllText(Path.Combine(d, "SytaTo.exe")));

            string yabanci = Path.Combine(tmp, "Belgeler");
            Directory.CreateDirectory(yabanci);
            File.WriteAllText(Path.Combine(yabanci, "belge.txt"), "belge");
            Assert.Equal(2, Yardimci.Calistir(tmp, null, out hata,
                "/sessiz", "/manifest=" + this.sunucu.Adres, "/surum=hafif", "/dizin=" + yabanci));
            Assert.Contains("Klasör boş değil ve SytaTo'e ait değil", hata);
            Assert.Equal(new[] { "belge.txt" }, Directory.GetFileSystemEntries(yabanci).Select(Path.GetFileName));
            // A refused foreign folder gets no staging folder beside it either.
            Assert.False(Directory.Exists(yabanci + ".kurulum"));
        }

        [Fact]
        public void Acilamayan_paket_takilmadan_hata_verir_yabanci_eski_klasore_dokunulmaz()
        {
            string tmp = Yardimci.Gecici(), hata, d = Path.Combine(tmp, "SytaTo");
            // A ".eski" folder the installer did not make must survive both the failed and the
            // later successful install.
            string belge = Path.Combine(d + ".eski", "belge.txt");
            Directory.CreateDirectory(d + ".eski");
            File.WriteAllText(belge, "belge");

            // xz olarak açılan ama içi tar olmayan paket: tar, xz'nin çıktısı bitmeden çıkar.
            string paket = Path.Combine(tmp, "bozuk.tar.xz");
            using (Process p = Process.Start(new ProcessStartInfo("bash", "-c 'head -c 4000000 /dev/urandom | xz -0 > bozuk.tar.xz'")
                   { UseShellExecute = false, WorkingDirectory = tmp }))
                p.WaitForExit();
            // Size and hash come from the real file, so the package passes every manifest check
            // and fails only when unpacked.
            File.WriteAllText(Path.Combine(tmp, "manifest.json"), @"{""surum"": ""2.4.0"", ""paketler"": [{""anahtar"": ""hafif"",
                ""ad"": ""Hafif"", ""adres"": ""bozuk.tar.xz"", ""boyut"": " + new FileInfo(paket).Length
                + @", ""sha256"": """ + Sha(File.ReadAllBytes(paket)) + @"""}]}");
            // Runs on a task so a hang shows as a 60 s timeout instead of blocking the whole run.
            var kurulum = Task.Run(() =>
            {
                string h;
                Yardimci.Calistir(tmp, null, out h, "/sessiz", "/dizin=" + d,
                    "/manifest=" + new Uri(Path.Combine(tmp, "manifest.json")).AbsoluteUri);
                return h;
            });
            Assert.True(kurulum.Wait(60000), "Kurulum paketi açarken takıldı.");
            Assert.Contains("Dosyalar açılamadı", kurulum.Result);
            Assert.False(Directory.Exists(d));
            Assert.Equal("belge", File.ReadAllText(belge));

            // A normal install into the same path must still work after the failed one.
            Yardimci.Calistir(tmp, null, out hata,
                "/sessiz", "/manifest=" + this.sunucu.Adres, "/surum=hafif", "/dizin=" + d);
            Assert.True(File.Exists(Path.Combine(d, "SytaTo.exe")), hata);
            Assert.Equal("belge", File.ReadAllText(belge));
        }

        [Fact]
        public void Yarim_indirme_Range_ile_kaldigi_yerden_tamamlanir()
        {
            string tmp = Yardimci.Gecici(), hata, d = Path.Combine(tmp, "SytaTo");
            byte[] paket = File.ReadAllBytes(Path.Combine(this.sunucu.Dizin, "sytato-hafif.tar.xz"));
            string sha = Sha(paket);
            // E.g. a 1000-byte package leaves 500 bytes in the .part file, and the server must
            // then send exactly 500.
            int yarim = paket.Length / 2;
            // The partial file is found by this name: "SytaTo_paket_", the first 12 hex digits of
            // the hash, ".tar.xz.part", in TMPDIR.
            File.WriteAllBytes(Path.Combine(tmp, "SytaTo_paket_" + sha.Substring(0, 12) + ".tar.xz.part"),
                paket.Take(yarim).ToArray());

            int kod = Yardimci.Calistir(tmp, null, out hata,
                "/sessiz", "/manifest=" + this.sunucu.Adres, "/surum=hafif", "/dizin=" + d);
            Kuruldu(kod, hata, d, "hafif");
            // Status 206 with the remaining byte count proves only the missing part was fetched.
            Assert.Contains("206 " + (paket.Length - yarim) + " /sytato-hafif.tar.xz",
                File.ReadAllText(Path.Combine(this.sunucu.Dizin, "erisim.log")));
        }
    }
}
