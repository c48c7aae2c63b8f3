/*
 * Installs the application from a compressed package. The constructor reads embedded key=value
 * settings and threshold JSON. Hazirla then scans the hardware and loads the manifest, Onerilen
 * proposes a package, and Sec copies that package's hash, size and address into fields. Kur needs
 * those fields, so the order is constructor, Hazirla, Sec, Kur. Kur obtains a verified package (a
 * local file, the cached copy, or a resumable download) and unpacks it through two piped 7z
 * processes into a sibling ".kurulum" folder. It then swaps that folder into the target, keeps the
 * previous install as ".eski" until the swap succeeds, and registers shortcuts and an uninstall
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PelreTec
{
    internal class Kurucu
    {
        /// <summary>
        /// Install folder as given by the caller; Kur turns it into a full path without a trailing
        /// backslash before deriving the sibling folders.
        /// </summary>
        public string Hedef;
        /// <summary>
        /// Volatile so that a flag set on another thread is seen by the download loop, the
        /// extraction loop, the retry wait and the last check before the target is touched.
        /// </summary>
        public volatile bool Iptal;
        /// <summary>
        /// Bildir clamps every value to 0..1000; downloading uses 0..900, verification reports 900,
        /// and extraction fills 900..1000.
        /// </summary>
        public Action<string, int> Ilerleme;   // metin, binde (1000 üzerinden)
        public bool MasaustuKisayolu = true;

        /// <summary>
        /// Starts as KurulumSurumu, is replaced by the manifest version in Hazirla and by the
        /// package version in Sec; it ends up in the User-Agent and in DisplayVersion.
        /// </summary>
        public string Surum;
        public string KurulumSurumu = "1.0.0";
        public string ManifestAdresi;

        public Manifest Manifest;
        public Donanim Donanim;
        public Esikler Esikler;
        public PaketBilgisi Secilen;

        /// <summary>
        /// Unpacked size in bytes; Kaydet divides it by 1024 for EstimatedSize.
        /// </summary>
        public long AcikBoyut;
        /// <summary>
        /// Null when the selected package has a file address, because Indir is only reached when
        /// YerelPaket is null.
        /// </summary>
        public string PaketUrl;
        /// <summary>
        /// Lowercase hex digest; ShaDogru compares it as a plain case-sensitive string.
        /// </summary>
        public string PaketSha;
        public long PaketBoyut;
        /// <summary>
        /// Never deleted after installation, unlike a downloaded cache file.
        /// </summary>
        public string YerelPaket;       // /paket= ile verilmisse internet kullanilmaz

        public Kurucu()
        {
            // Lines without '=' are skipped, unknown keys are ignored and a repeated key keeps its
            // last value; for example "surum = 2.1" sets KurulumSurumu to "2.1".
            using (Stream akis = Kaynak("ayar"))
            using (StreamReader okuyucu = new StreamReader(akis, Encoding.UTF8))
            {
                string satir;
                while ((satir = okuyucu.ReadLine()) != null)
                {
                    int e = satir.IndexOf('=');
                    if (e < 0) continue;
                    string anahtar = satir.Substring(0, e).Trim();
                    string deger = satir.Substring(e + 1).Trim();
                    if (anahtar == "surum")
                        this.KurulumSurumu = deger;
                    else if (anahtar == "manifest_url")
                        this.ManifestAdresi = deger;
                }
            }
            // Seeded here so that Surum has a value even if Hazirla is never called.
            this.Surum = this.KurulumSurumu;

            using (Stream akis = Kaynak("esikler"))
            using (StreamReader okuyucu = new StreamReader(akis, Encoding.UTF8))
                this.Esikler = new Esikler(Json.Nesne(
                    new JavaScriptSerializer().DeserializeObject(okuyucu.ReadToEnd())));
        }

        /// <summary>
        /// Manifest thresholds replace the embedded ones only when the manifest supplies them.
        /// </summary>
        public void Hazirla(string dizin)
        {
            this.Donanim = Donanim.Tara(dizin);
            this.Manifest = Manifest.Yukle(this.ManifestAdresi, this.KurulumSurumu);
            if (this.Manifest.Esikler != null)
                this.Esikler = this.Manifest.Esikler;
            this.Surum = this.Manifest.Surum;
        }

        // Donanima sigan ilk paket; siginan yoksa listedeki son paket.
        public PaketBilgisi Onerilen()
        {
            // Package order decides the result: the first package with an empty list of missing
            // requirements wins.
            foreach (PaketBilgisi p in this.Manifest.Paketler)
                if (this.Esikler.Eksikler(p, this.Donanim).Count == 0)
                    return p;
            return this.Manifest.Paketler[this.Manifest.Paketler.Count - 1];
        }

        public void Sec(PaketBilgisi p)
        {
            this.Secilen = p;
            this.Surum = p.Surum;
            this.PaketSha = p.Sha256;
            this.PaketBoyut = p.Boyut;
            this.AcikBoyut = p.AcikBoyut;
            // A file URI is treated like a local package, but a path already given through /paket=
            // takes priority over it.
            if (p.Adres.IsFile)
            {
                if (this.YerelPaket == null)
                    this.YerelPaket = p.Adres.LocalPath;
                this.PaketUrl = null;
            }
            else
            {
                this.PaketUrl = p.Adres.AbsoluteUri;
            }
        }

        /// <summary>
        /// Throws instead of returning null, so every caller can use the stream directly.
        /// </summary>
        private static Stream Kaynak(string ad)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ad);
            if (s == null)
                throw new InvalidOperationException(
                    "Kurulum dosyası eksik ya da bozuk (" + ad + "). Lütfen yeniden indirin.");
            return s;
        }

        // --------------------------------------------------------- kurulum

        public void Kur()
        {
            // Trimming makes the suffixes below name sibling folders; for example "C:\Apps\X\"
            // becomes "C:\Apps\X", and the temporary folder is "C:\Apps\X.kurulum".
            string hedef = Path.GetFullPath(Hedef).TrimEnd('\\');
            string gecici = hedef + ".kurulum";     // ayni surucu: rename atomiktir
            string eski = hedef + ".eski";          // guncellemede onceki surum burada
            // A fresh GUID folder holds the bundled 7z tools; the outer finally removes it.
            string arac = Path.Combine(Path.GetTempPath(),
                "PelreTec_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(arac);

            try
            {
                // 7z.exe is copied next to 7z.dll because the executable loads the library from
                // its own folder.
                foreach (string dosya in new[] { "7z.exe", "7z.dll" })
                    using (Stream k = Kaynak(dosya))
                    using (FileStream c = File.Create(Path.Combine(arac, dosya)))
                        k.CopyTo(c);

                // Onceki denemelerden kalan parcalar once temizlenir.
                Ortak.DizinSil(gecici);
                // .eski is removed only if it holds both program executables, so an unrelated
                // folder with that name is left alone.
                if (Ortak.BizimDizin(eski))
                    Ortak.DizinSil(eski);

                // Once gecici klasöre acilir; hedef klasöre henuz dokunulmaz.
                string paket = PaketHazirla();
                Directory.CreateDirectory(gecici);
                try
                {
                    Ac(Path.Combine(arac, "7z.exe"), gecici, paket);

                    // Both executables are required because BizimDizin later recognises an install
                    // by exactly these two files.
                    if (!File.Exists(Path.Combine(gecici, Ortak.ProgramExe)) ||
                        !File.Exists(Path.Combine(gecici, Ortak.KaldirExe)))
                        throw new InvalidOperationException(
                            "Kurulum dosyası eksik açıldı. Lütfen yeniden indirin.");

                    // Hedef klasöre dokunmadan önce son iptal kontrolü.
                    if (this.Iptal) throw new OperationCanceledException();

                    // Hedef bizimse .eski olarak kenara alınır, boşsa silinir.
                    if (Directory.Exists(hedef))
                    {
                        // There are three cases: a previous install is moved aside, an empty
                        // folder is removed, and anything else stops the install before changes
                        // are made.
                        if (Ortak.BizimDizin(hedef))
                            Directory.Move(hedef, eski);
                        else if (Ortak.BosDizin(hedef))
                            Directory.Delete(hedef);
                        else
                            throw new InvalidOperationException(
                                "Klasör boş değil ve SytaTo'e ait değil:\n" + hedef);
                    }
                    else
                    {
                        // The parent must exist for the Move below; gecici is a sibling on the
                        // same volume, so the Move is a rename.
                        Directory.CreateDirectory(Path.GetDirectoryName(hedef));
                    }

                    // Tek adımlık taşıma.
                    Directory.Move(gecici, hedef);
                }
                catch (Exception)
                {
                    // Hata olursa geçici klasör silinir.
                    try { Ortak.DizinSil(gecici); } catch (Exception) { }
                    // Hedefe yapılan bir güncelleme sirasinda hata çikarsa önceki, çalışan sürüm geri getirilir.
                    try
                    {
                        // Restores the old install only when the target was already moved to .eski
                        // and the new folder never arrived.
                        if (!Directory.Exists(hedef) && Ortak.BizimDizin(eski))
                            Directory.Move(eski, hedef);
                    }
                    catch (Exception) { }
                    // Rethrows the original error after cleanup; any errors from cleanup itself
                    // are swallowed.
                    throw;
                }

                // Artık hedef hazır: eski (önceki sürüm) silinmesi başarısız olsa bile güvenli, bir sonraki kurulumda temizlenir.
                if (Ortak.BizimDizin(eski))
                    try { Ortak.DizinSil(eski); } catch (Exception) { }

                // Runs only after the swap, so shortcuts and registry values point at a complete
                // install.
                Kaydet(hedef);
                // A downloaded cache file is removed only after success; on failure it stays and
                // can be reused by the next run.
                if (this.YerelPaket == null)
                    try { File.Delete(paket); } catch (Exception) { }
            }
            finally
            {
                try { Ortak.DizinSil(arac); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Twelve hash characters separate packages and let a rerun find the same file; a hash
        /// starting "ab12cd34ef56..." gives "SytaTo_paket_ab12cd34ef56.tar.xz" in the temp folder.
        /// </summary>
        private string Cache()
        {
            return Path.Combine(Path.GetTempPath(),
                "SytaTo_paket_" + this.PaketSha.Substring(0, 12) + ".tar.xz");
        }

        private string PaketHazirla()
        {
            // Sec must have run first; without a hash and a positive size, neither verification
            // nor progress can work.
            if (string.IsNullOrEmpty(this.PaketSha) || this.PaketBoyut <= 0)
                throw new InvalidOperationException(
                    "Kurulum dosyası bozuk (paket bilgisi yok). Lütfen yeniden indirin.");

            if (this.YerelPaket != null)
            {
                if (!ShaDogru(this.YerelPaket))
                    throw new InvalidOperationException(
                        "Paket dosyası bu kurulum sürümüne ait değil ya da bozuk:\n" + this.YerelPaket);
                return this.YerelPaket;
            }

            string onbellek = Cache();
            string parca = onbellek + ".part";

            if (File.Exists(onbellek))
            {
                // The cheap size check runs first; a mismatch deletes the file without hashing it.
                if (new FileInfo(onbellek).Length == this.PaketBoyut && ShaDogru(onbellek))
                    return onbellek;
                File.Delete(onbellek);
            }

            // The ".part" file survives failures so that Indir can resume from its length.
            Indir(parca);
            if (!ShaDogru(parca))
            {
                File.Delete(parca);
                throw new InvalidOperationException(
                    "İndirilen dosya bozuk çıktı ve silindi. Lütfen kurulumu yeniden başlatın.");
            }
            // The rename happens only after verification, so the cache name never holds unchecked
            // data.
            File.Move(parca, onbellek);
            return onbellek;
        }

        private bool ShaDogru(string yol)
        {
            Bildir("Dosya doğrulanıyor...", 900);
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(yol))
            {
                StringBuilder sb = new StringBuilder();
                // "x2" produces two lowercase hex digits per byte, so a 32-byte digest gives a
                // 64-character string.
                foreach (byte b in sha.ComputeHash(fs))
                    sb.Append(b.ToString("x2"));
                return sb.ToString() == this.PaketSha;
            }
        }

        private void Bildir(string metin, int binde)
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot cause a NullReferenceException.
            Action<string, int> bildir = Ilerleme;
            if (bildir != null)
                bildir(metin, Math.Max(0, Math.Min(1000, binde)));
        }

        // ------------------------------------------------------- indirme

        // Sunucu Range destegi: baglanti koparsa indirilen kaldığı yerden surer. 8 denemeden sonra net hata.
        private void Indir(string parca)
        {
            // OR-ing adds TLS 1.2 without disabling any protocol that is already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            int deneme = 0;

            while (true)
            {
                if (this.Iptal) throw new OperationCanceledException();

                long mevcut = File.Exists(parca) ? new FileInfo(parca).Length : 0;
                // A partial file longer than the package cannot be a prefix of it, so the download
                // restarts from zero.
                if (mevcut > this.PaketBoyut)
                {
                    File.Delete(parca);
                    mevcut = 0;
                }
                if (mevcut == this.PaketBoyut) break;

                // Records the starting length; the retry counter compares against it to tell
                // whether this attempt made progress.
                long basladi = mevcut;
                try
                {
                    HttpWebRequest istek = (HttpWebRequest)WebRequest.Create(this.PaketUrl);
                    istek.UserAgent = "PelreTec/" + this.Surum;
                    istek.Timeout = 30000;
                    istek.ReadWriteTimeout = 60000;
                    // Asks for bytes from offset mevcut to the end of the file.
                    if (mevcut > 0) istek.AddRange(mevcut);

                    using (HttpWebResponse yanit = (HttpWebResponse)istek.GetResponse())
                    {
                        // A server that ignores Range sends the whole file with status 200, so
                        // writing switches from Append to Create.
                        if (mevcut > 0 &&
                            yanit.StatusCode != HttpStatusCode.PartialContent)
                            mevcut = 0;   // Range desteklenmiyor, bastan inmeli

                        using (Stream akis = yanit.GetResponseStream())
                        using (FileStream cikis = new FileStream(
                                   parca, mevcut > 0 ? FileMode.Append : FileMode.Create,
                                   FileAccess.Write))
                        {
                            byte[] tampon = new byte[65536];
                            int n;
                            var sayac = Stopwatch.StartNew();
                            // The speed covers only the bytes of this attempt, not bytes resumed
                            // from earlier attempts.
                            long oncekiBayt = mevcut;

                            while ((n = akis.Read(tampon, 0, tampon.Length)) > 0)
                            {
                                if (this.Iptal) throw new OperationCanceledException();
                                cikis.Write(tampon, 0, n);
                                mevcut += n;

                                double sn = sayac.Elapsed.TotalSeconds;
                                string hiz = "";
                                if (sn > 2)
                                    hiz = "  ·  " + ((mevcut - oncekiBayt) / 1048576.0 / sn).ToString("0.0") + " MB/sn";

                                // Whole megabytes, truncated; with a 100 MB package and 50 MB
                                // received, the progress value is 50*900/100 = 450.
                                Bildir("İndiriliyor: " + mevcut / 1048576 + " / "
                                       + this.PaketBoyut / 1048576 + " MB" + hiz,
                                       (int)(mevcut * 900L / this.PaketBoyut));
                            }
                        }
                    }

                    // If the stream ended short without an error, the outer loop comes round and
                    // resumes from the new file length.
                    if (mevcut >= this.PaketBoyut) break;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception hata)
                {
                    // Only network and disk errors are retried; anything else propagates at once.
                    if (!(hata is WebException) && !(hata is IOException))
                        throw;
                    WebException we = hata as WebException;
                    HttpWebResponse yanit = we != null ? we.Response as HttpWebResponse : null;
                    // A 404 means retrying cannot help, so it fails immediately with its own
                    // message.
                    if (yanit != null && yanit.StatusCode == HttpStatusCode.NotFound)
                        throw new InvalidOperationException(
                            "Program paketi sunucuda bulunamadı. Lütfen sytato.example'dan kurulumu yeniden indirin.");
                    if (yanit != null) yanit.Close();
                }

                long artan = File.Exists(parca) ? new FileInfo(parca).Length : 0;
                // Any growth of the file resets the counter, so only 8 attempts in a row without
                // progress give up; the .part file is kept.
                deneme = artan > basladi ? 0 : deneme + 1;
                if (deneme >= 8)
                    throw new InvalidOperationException(
                        "İnternet bağlantısı kurulamadı. İndirilen kısım saklandı; "
                        + "kurulumu yeniden başlattığınızda kaldığı yerden devam eder.");

                // The wait grows with the counter: 2 s after a productive attempt, then 4, 6 and
                // so on, capped at 15 s when deneme is 7.
                for (int sn = Math.Min(15, 2 + deneme * 2); sn > 0; sn--)
                {
                    if (this.Iptal) throw new OperationCanceledException();
                    Bildir("Bağlantı koptu, " + sn + " sn sonra kaldığı yerden devam edilecek...",
                           (int)(artan * 900L / this.PaketBoyut));
                    Thread.Sleep(1000);
                }
            }
        }

        private void Ac(string yedizip, string dizin, string paket)
        {
            // The first process decompresses xz from stdin to stdout. The second reads the tar
            // stream from stdin and extracts it into dizin, with prompts answered yes and output
            // and progress messages turned off.
            Process xz = Baslat(yedizip, "x -si -txz -so");
            Process tar = Baslat(yedizip, "x -si -ttar -y -bso0 -bsp0 \"-o" + dizin + "\"");

            // Error lines arrive on thread-pool threads from both processes, so appends are
            // locked.
            StringBuilder hatalar = new StringBuilder();
            xz.ErrorDataReceived += delegate(object o, DataReceivedEventArgs e)
                { if (e.Data != null) lock (hatalar) hatalar.AppendLine(e.Data); };
            tar.ErrorDataReceived += delegate(object o, DataReceivedEventArgs e)
                { if (e.Data != null) lock (hatalar) hatalar.AppendLine(e.Data); };
            // tar'ın çıktısı boşaltılır; yoksa tampon dolunca takılabilir.
            tar.OutputDataReceived += delegate(object o, DataReceivedEventArgs e) { };
            xz.BeginErrorReadLine();
            tar.BeginErrorReadLine();
            tar.BeginOutputReadLine();

            // xz çıktısı ayrı bir iş parçacığında tar'a aktarılır.
            Exception aktarimHatasi = null;
            // A separate pump is needed because this thread blocks writing xz's input while xz's
            // output must be drained at the same time, otherwise both pipes fill and stall.
            Thread aktarim = new Thread(delegate()
            {
                try
                {
                    xz.StandardOutput.BaseStream.CopyTo(tar.StandardInput.BaseStream, 1 << 20);
                }
                catch (Exception hata)
                {
                    aktarimHatasi = hata;
                    // tar erken çıktıysa xz'nin çıktısı yine boşaltılır; yoksa xz ve ona yazan ana iş parçacığı takılır.
                    try { xz.StandardOutput.BaseStream.CopyTo(Stream.Null); } catch (Exception) { }
                }
                finally
                {
                    // Aktarım bitince ya da koparsa tar'ın girdisi kapatılır.
                    try { tar.StandardInput.Close(); } catch (Exception) { }
                }
            });
            // A background thread cannot keep the process alive if the installer exits.
            aktarim.IsBackground = true;
            aktarim.Start();

            try
            {
                using (FileStream paketDosyasi = File.OpenRead(paket))   // bellege yuklenmez: 1 MB'lik parca
                {
                    long paketBoyutu = paketDosyasi.Length;
                    long okunan = 0;
                    byte[] tampon = new byte[1 << 20];
                    int n;
                    Stream girdi = xz.StandardInput.BaseStream;
                    while ((n = paketDosyasi.Read(tampon, 0, tampon.Length)) > 0)
                    {
                        if (this.Iptal) throw new OperationCanceledException();
                        girdi.Write(tampon, 0, n);
                        okunan += n;
                        // Per-cent of compressed bytes fed in; half the file gives "%50" and a
                        // progress value of 950.
                        Bildir("Dosyalar kuruluyor... %" + (okunan * 100L / paketBoyutu),
                               900 + (int)(okunan * 100L / paketBoyutu));
                    }
                    // Closing stdin marks the end of input, so xz finishes and closes its output,
                    // which ends the pump's copy.
                    xz.StandardInput.Close();
                }

                // The waits mirror the data flow: xz exits, the pump finishes and closes tar's
                // input, then tar exits.
                xz.WaitForExit();
                aktarim.Join();
                tar.WaitForExit();
            }
            catch (Exception)
            {
                // Cancellation or a write error kills both processes and waits for them, so the
                // caller can delete the temporary folder without files still in use.
                foreach (Process s in new[] { xz, tar })
                    try { if (!s.HasExited) s.Kill(); s.WaitForExit(); }
                    catch (Exception) { }
                throw;
            }

            // A non-zero exit code or a pump error means extraction is incomplete; the collected
            // stderr text is appended to the message.
            if (xz.ExitCode != 0 || tar.ExitCode != 0 || aktarimHatasi != null)
                throw new InvalidOperationException(
                    "Dosyalar açılamadı (diskte yer kalmamış olabilir).\n" + hatalar.ToString().Trim());
        }

        private static Process Baslat(string exe, string arguman)
        {
            // Redirection requires UseShellExecute to be false; all three streams are redirected
            // because Ac uses each of them.
            return Process.Start(new ProcessStartInfo(exe, arguman)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
        }

        // ---------------------------------------------------------- kayıt

        private void Kaydet(string hedef)
        {
            string calistir = Path.Combine(hedef, Ortak.ProgramExe);

            // When the desktop option is off, an existing desktop shortcut from an earlier install
            // is removed instead.
            Ortak.KisayolYap(Ortak.BaslatKisayolu(), calistir, hedef);
            if (this.MasaustuKisayolu)
                Ortak.KisayolYap(Ortak.MasaustuKisayolu(), calistir, hedef);
            else if (File.Exists(Ortak.MasaustuKisayolu()))
                File.Delete(Ortak.MasaustuKisayolu());

            // The per-user uninstall key needs no elevation; CreateSubKey opens an existing key,
            // so an update overwrites the values.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Ortak.KayitYolu))
            {
                k.SetValue("DisplayName", Ortak.Uygulama);
                k.SetValue("DisplayVersion", this.Surum);
                if (this.Secilen != null)
                {
                    k.SetValue("Comments", this.Secilen.Ad + " sürüm");
                    // Storing the selected package key lets later runs tell which package is
                    // installed.
                    k.SetValue(Ortak.SurumDegeri, this.Secilen.Anahtar);
                }
                k.SetValue("Publisher", Ortak.Yayinci);
                k.SetValue("DisplayIcon", calistir + ",0");
                k.SetValue("InstallLocation", hedef);
                k.SetValue("UninstallString", "\"" + Path.Combine(hedef, Ortak.KaldirExe) + "\"");
                k.SetValue("QuietUninstallString",
                           "\"" + Path.Combine(hedef, Ortak.KaldirExe) + "\" /sessiz");
                k.SetValue("URLInfoAbout", Ortak.Site);
                k.SetValue("HelpLink", Ortak.Site);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // DWord size in kilobytes; 52,428,800 bytes gives 51200.
                k.SetValue("EstimatedSize", (int)(this.AcikBoyut / 1024), RegistryValueKind.DWord);
                // These tell the Windows uninstall list to offer removal only.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
    }
}
