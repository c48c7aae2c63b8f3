/*
 * A five-page installation wizard: welcome, version choice, location, progress and finish. Once
 * the window is shown, Hazirla prepares the Kurucu on a background thread and passes the result
 * back to the UI thread with BeginInvoke. Goster rebuilds the content panel on each page change,
 * stacking controls downward through the shared akis offset, and IleriBas checks each page before
 * moving on. The location page writes the target and shortcut choice into the Kurucu, then Baslat
 * runs Kur on another thread with throttled progress callbacks. Bitti decides the final page, and
 * OnFormClosing turns a close during installation into a cancellation request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PelreTec
{
    class Sihirbaz : Form
    {
        /// <summary>
        /// Page indices in display order; the Back button goes to sayfa - 1, so this order matters.
        /// </summary>
        const int Hos = 0, SurumSec = 1, Yer = 2, Kurulum = 3, Son = 4;
        static readonly Color Lacivert = Color.FromArgb(30, 42, 68);
        static readonly Color Gri = Color.FromArgb(90, 99, 112);
        static readonly Color Uyari = Color.FromArgb(180, 74, 0);
        static readonly Color Kirmizi = Color.FromArgb(176, 30, 30);

        readonly Kurucu kurucu;
        readonly string baslangicDizini;
        /// <summary>
        /// sayfa is the current page. akis is the y position in icerik where the next control is
        /// placed.
        /// </summary>
        int sayfa, akis;
        /// <summary>
        /// kuruluyor is true while the install thread runs. bitti lets OnFormClosing close without
        /// asking. hazir is true only after Hazirla succeeded.
        /// </summary>
        bool kuruluyor, bitti, hazir;
        string hazirlikHatasi;
        /// <summary>
        /// The recommended package, set once preparation succeeds. It is compared by reference with
        /// the packages and the selection.
        /// </summary>
        PaketBilgisi onerilen;
        string kuruluSurum;

        /// <summary>
        /// These controls are created once and re-added on each page visit, so the typed folder and
        /// checkbox states survive moving between pages.
        /// </summary>
        readonly Label baslik = new Label();
        readonly Label altBaslik = new Label();
        readonly Panel icerik = new Panel();
        readonly Button geri = new Button(), ileri = new Button(), iptal = new Button();
        readonly TextBox dizinKutusu = new TextBox();
        readonly CheckBox masaustu = new CheckBox(), baslat = new CheckBox();
        readonly Label alanBilgisi = new Label(), durum = new Label();
        readonly Label surumAciklamasi = new Label(), surumUyarisi = new Label();
        readonly ProgressBar cubuk = new ProgressBar();
        readonly List<RadioButton> secenekler = new List<RadioButton>();

        public Sihirbaz(Kurucu k, string dizin, string kuruluSurum)
        {
            kurucu = k;
            baslangicDizini = dizin;
            this.kuruluSurum = kuruluSurum;

            Text = "SytaTo Kurulumu";
            Font = new Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(560, 540);
            BackColor = Color.White;
            var ico = Ortak.SimgeAl();
            if (ico != null) Icon = ico;

            var ust = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Lacivert };
            baslik.SetBounds(24, 14, 470, 26);
            baslik.Font = new Font("Segoe UI Semibold", 13f);
            baslik.ForeColor = Color.White;
            altBaslik.SetBounds(24, 42, 470, 20);
            altBaslik.ForeColor = Color.FromArgb(201, 210, 227);
            ust.Controls.Add(baslik);
            ust.Controls.Add(altBaslik);
            if (ico != null)
            {
                var kucukSimge = new PictureBox
                {
                    Image = new Icon(ico, 48, 48).ToBitmap(),
                    SizeMode = PictureBoxSizeMode.CenterImage
                };
                kucukSimge.SetBounds(496, 12, 48, 48);
                ust.Controls.Add(kucukSimge);
            }

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(243, 244, 246) };
            var çizgi = new Label { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(221, 224, 229) };
            alt.Controls.Add(çizgi);
            foreach (var düğme in new[] { geri, ileri, iptal })
            {
                düğme.Size = new Size(92, 28);
                düğme.FlatStyle = FlatStyle.System;
                alt.Controls.Add(düğme);
            }
            geri.Location = new Point(250, 13);
            ileri.Location = new Point(346, 13);
            iptal.Location = new Point(452, 13);
            geri.Text = "< Geri";
            iptal.Text = "İptal";
            // Back is visible only on the version and location pages, so this leads only to the
            // welcome or version page.
            geri.Click += (o, e) => Goster(sayfa - 1);
            ileri.Click += (o, e) => IleriBas();
            iptal.Click += (o, e) => Close();
            AcceptButton = ileri;

            icerik.Dock = DockStyle.Fill;
            icerik.Padding = new Padding(24, 18, 24, 8);
            // The Fill panel is added before the edge panels so that it takes the space left
            // between them instead of lying under them.
            Controls.Add(icerik);
            Controls.Add(alt);
            Controls.Add(ust);

            dizinKutusu.Text = dizin;
            // Typing in the folder box refreshes the disk-space line; AlanGuncelle does nothing
            // outside the location page.
            dizinKutusu.TextChanged += (o, e) => AlanGuncelle();
            masaustu.Text = "Masaüstüne kısayol koy";
            masaustu.Checked = true;
            baslat.Text = "SytaTo'i şimdi başlat";
            baslat.Checked = true;

            Goster(Hos);
        }

        /// <summary>
        /// Preparation starts only after the window is shown, so the window appears at once and
        /// already has the handle that BeginInvoke needs.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Hazirla();
        }

        void Hazirla()
        {
            hazir = false;
            hazirlikHatasi = null;
            // The preparation error is caught on the worker thread and its message is handed back
            // to the UI thread.
            new System.Threading.Thread(() =>
            {
                string hata = null;
                try { kurucu.Hazirla(baslangicDizini); }
                catch (Exception ex) { hata = ex.Message; }
                try
                {
                    // BeginInvoke throws InvalidOperationException when the form's handle no
                    // longer exists, for example after the user closed the window; that case is
                    // ignored.
                    BeginInvoke((Action)(() =>
                    {
                        hazirlikHatasi = hata;
                        hazir = hata == null;
                        if (hazir)
                        {
                            onerilen = kurucu.Onerilen();
                            // The recommended package also becomes the initial selection, which
                            // the version page then shows checked.
                            kurucu.Sec(onerilen);
                            Text = "SytaTo " + kurucu.Manifest.Surum + " Kurulumu";
                        }
                        // The welcome page is redrawn only if the user is still on it, so that its
                        // waiting text is replaced.
                        if (sayfa == Hos) Goster(Hos);
                    }));
                }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Adds a label that wraps at 512 pixels, places it at akis and moves akis 10 pixels below
        /// it. The label is returned so callers can recolor it.
        /// </summary>
        Label Yazi(string metin)
        {
            var l = new Label { Text = metin, ForeColor = Color.FromArgb(34, 38, 46) };
            l.AutoSize = true;
            l.MaximumSize = new Size(512, 0);
            l.Location = new Point(24, akis);
            icerik.Controls.Add(l);
            akis = l.Bottom + 10;
            return l;
        }

        /// <summary>
        /// Same stacking as Yazi, but with a fixed width of 512 and the given height.
        /// </summary>
        void Yerlestir(Control c, int yukseklik)
        {
            c.SetBounds(24, akis, 512, yukseklik);
            icerik.Controls.Add(c);
            akis = c.Bottom + 10;
        }

        void Goster(int yeniSayfa)
        {
            sayfa = yeniSayfa;
            // Every page starts from an empty panel with the buttons reset. Each case below then
            // re-adds its controls and adjusts the buttons.
            icerik.Controls.Clear();
            akis = 20;
            geri.Visible = sayfa == SurumSec || sayfa == Yer;
            ileri.Enabled = true;
            iptal.Enabled = true;

            switch (sayfa)
            {
                case Hos:
                    baslik.Text = "PelreTec Sihirbazı";
                    altBaslik.Text = (hazir ? "Sürüm " + kurucu.Manifest.Surum + "  ·  " : "")
                        + "Deniz Kaya";
                    Yazi("Bu sihirbaz SytaTo'i bilgisayarınıza kuracak.");
                    Yazi("SytaTo görsellerinizi nakış makinesi dosyalarına (DST ve diğerleri) dönüştürür. "
                        + "Dönüştürme tamamen bu bilgisayarda yapılır; görselleriniz hiçbir yere gönderilmez.");
                    Yazi("Sihirbaz bilgisayarınızın işlemcisine, belleğine ve ekran kartına bakıp size uygun "
                        + "sürümü önerir. Program kurulum sırasında nakisprogrami.example'dan indirilir, bu yüzden "
                        + "internet bağlantısı gerekir. Bağlantı koparsa indirme kaldığı yerden devam eder.");
                    Yazi("Kuruluma başlamadan önce açık olan SytaTo pencerelerini kapatın.");
                    ileri.Text = "İleri >";
                    // A preparation error shows in red and turns Next into a retry. While
                    // preparation is still running, Next stays disabled until the callback redraws
                    // this page.
                    if (hazirlikHatasi != null)
                    {
                        Yazi(hazirlikHatasi).ForeColor = Kirmizi;
                        ileri.Text = "Yeniden dene";
                    }
                    else if (!hazir)
                    {
                        Yazi("Bilgisayarınız inceleniyor ve güncel sürüm bilgisi alınıyor...").ForeColor = Gri;
                        ileri.Enabled = false;
                    }
                    else Yazi("Devam etmek için İleri'ye basın.").ForeColor = Gri;
                    break;

                case SurumSec:
                    SurumSayfasi();
                    break;

                case Yer:
                    baslik.Text = "Kurulum yeri";
                    altBaslik.Text = "SytaTo " + kurucu.Secilen.Ad + " hangi klasöre kurulsun?";
                    Yazi("Program aşağıdaki klasöre kurulacak. Başka bir klasör için Gözat'a basın.");
                    // The text box and Browse button share one row, so akis is advanced by hand
                    // instead of through Yerlestir.
                    dizinKutusu.SetBounds(24, akis, 410, 24);
                    icerik.Controls.Add(dizinKutusu);
                    var gozat = new Button { Text = "Gözat...", FlatStyle = FlatStyle.System };
                    gozat.SetBounds(444, akis - 1, 92, 26);
                    gozat.Click += (o, e) => Gozat();
                    icerik.Controls.Add(gozat);
                    akis = gozat.Bottom + 10;
                    alanBilgisi.ForeColor = Gri;
                    Yerlestir(alanBilgisi, 22);
                    Yerlestir(masaustu, 24);
                    Yazi("Başlat menüsüne de kısayol eklenir. Program, Ayarlar > Uygulamalar bölümünden "
                        + "kaldırılabilir. Yönetici izni gerekmez.").ForeColor = Gri;
                    ileri.Text = "Kur";
                    // Called after sayfa is set to Yer, so the early return in AlanGuncelle does
                    // not skip it.
                    AlanGuncelle();
                    break;

                case Kurulum:
                    baslik.Text = "Kuruluyor";
                    altBaslik.Text = "SytaTo " + kurucu.Secilen.Ad + " indiriliyor ve kuruluyor. "
                        + "Bağlantınız yavaşsa bu biraz sürebilir.";
                    durum.Text = "Hazırlanıyor...";
                    // The progress page starts lower than the other pages: 40 instead of 20.
                    akis = 40;
                    Yerlestir(durum, 22);
                    cubuk.SetBounds(24, akis, 512, 22);
                    cubuk.Minimum = 0;
                    // Progress runs on a 0 to 1000 scale, and Baslat assigns Ilerleme values
                    // directly, so they must stay in this range.
                    cubuk.Maximum = 1000;
                    cubuk.Value = 0;
                    icerik.Controls.Add(cubuk);
                    ileri.Text = "İleri >";
                    ileri.Enabled = false;
                    break;

                case Son:
                    baslik.Text = "Kurulum tamamlandı";
                    altBaslik.Text = "SytaTo " + kurucu.Secilen.Ad + " kullanıma hazır.";
                    Yazi("SytaTo bilgisayarınıza kuruldu. Başlat menüsünden ya da masaüstündeki kısayoldan açabilirsiniz.");
                    Yazi("İlk açılışta hesabınızla giriş yapmanız istenir. Ücretsiz deneme hesabınız yoksa "
                        + "nakisprogrami.example adresinden birkaç saniyede oluşturabilirsiniz.").ForeColor = Gri;
                    Yerlestir(baslat, 24);
                    ileri.Text = "Bitir";
                    // Cancel is disabled on the finish page, and OnFormClosing lets a close from
                    // this page through without asking.
                    iptal.Enabled = false;
                    break;
            }
            if (ileri.Enabled) ileri.Focus();
        }

        /// <summary>
        /// Builds the version page: the recommendation and its reason, the hardware summary, and
        /// one radio button per manifest package. The initial description comes from the current
        /// selection.
        /// </summary>
        void SurumSayfasi()
        {
            baslik.Text = "Sürüm seçimi";
            altBaslik.Text = "Bilgisayarınıza en uygun sürüm seçildi; isterseniz değiştirebilirsiniz.";
            var oneriBasligi = Yazi("Bilgisayarın için önerilen sürüm: " + onerilen.Ad);
            oneriBasligi.Font = new Font("Segoe UI Semibold", 11f);
            oneriBasligi.ForeColor = Lacivert;
            Yazi(Gerekce());

            string ozet = kurucu.Donanim.Ozet();
            if (kuruluSurum != null)
            {
                var kurulu = kurucu.Manifest.Bul(kuruluSurum);
                // The installed version is listed only if the manifest still knows that key.
                if (kurulu != null) ozet += "\n" + "Şu an kurulu: " + kurulu.Ad;
            }
            Yazi(ozet).ForeColor = Gri;

            secenekler.Clear();
            akis -= 2;
            foreach (var p in kurucu.Manifest.Paketler)
            {
                var düğme = new RadioButton
                {
                    Text = p.Ad + "  ·  " + MB(p.Boyut) + " indirme"
                           + (p == onerilen ? "   (önerilen)" : ""),
                    Tag = p,
                    Checked = p == kurucu.Secilen
                };
                if (p == onerilen) düğme.Font = new Font(Font, FontStyle.Bold);
                // CheckedChanged also fires on the button being unchecked, so only the newly
                // checked button updates the selection.
                düğme.CheckedChanged += (o, e) => { if (((RadioButton)o).Checked) SecimDegisti((PaketBilgisi)((RadioButton)o).Tag); };
                secenekler.Add(düğme);
                Yerlestir(düğme, 22);
                // Each radio row advances akis by 22 + 10 - 6 = 26 pixels. The += 6 after the loop
                // restores the usual 10-pixel gap below the last row.
                akis -= 6;
            }
            akis += 6;

            surumAciklamasi.AutoSize = true;
            surumAciklamasi.MaximumSize = new Size(512, 0);
            surumAciklamasi.ForeColor = Gri;
            surumAciklamasi.Location = new Point(24, akis);
            icerik.Controls.Add(surumAciklamasi);
            surumUyarisi.AutoSize = true;
            surumUyarisi.MaximumSize = new Size(512, 0);
            surumUyarisi.ForeColor = Uyari;
            // The warning label is positioned in SecimDegisti, directly under the description,
            // whose height changes with the chosen package.
            icerik.Controls.Add(surumUyarisi);
            ileri.Text = "İleri >";
            SecimDegisti(kurucu.Secilen);
        }

        /// <summary>
        /// Picks the reason text by priority: any hard blockers, then the "tam" key, then
        /// "standart", then a lighter package. For example, when the recommendation is standart,
        /// tam exists and NvidiaAd is null, the text is the no-suitable-card clause followed by the
        /// sentence about processor and memory.
        /// </summary>
        string Gerekce()
        {
            var engel = kurucu.Esikler.Engeller(kurucu.Donanim);
            if (engel.Count > 0) return string.Join(" ", engel);
            if (onerilen.Anahtar == "tam")
                return "NVIDIA ekran kartınız yapay zeka adımlarını hızlandırabilir. " + onerilen.Aciklama;
            if (onerilen.Anahtar == "standart")
            {
                var tam = kurucu.Manifest.Bul("tam");
                string neden = tam == null ? "" :
                    (kurucu.Donanim.NvidiaAd == null ? "Uygun bir NVIDIA ekran kartı bulunamadı; "
                    : "Ekran kartınız Tam sürüm için yetersiz ("
                      + string.Join(", ", kurucu.Esikler.Eksikler(tam, kurucu.Donanim)) + "); ");
                return neden + "işlemciniz ve belleğiniz yapay zeka modellerini çalıştırmaya yeter.";
            }
            // For a lighter recommendation, the reason lists what the machine lacks for standart;
            // with no shortfalls, or no standart package, the package's own description is used.
            var std = kurucu.Manifest.Bul("standart");
            if (std != null)
            {
                var eksik = kurucu.Esikler.Eksikler(std, kurucu.Donanim);
                if (eksik.Count > 0)
                    return "Standart sürüm için " + string.Join(", ", eksik)
                           + ". Hafif sürüm bu bilgisayarda rahat çalışır.";
            }
            return onerilen.Aciklama;
        }

        void SecimDegisti(PaketBilgisi p)
        {
            // The selection is stored in the Kurucu immediately, so the later pages and IleriBas
            // see it without a separate confirm step.
            kurucu.Sec(p);
            surumAciklamasi.Text = p.Ad + ": " + p.Aciklama;
            var eksik = kurucu.Esikler.Eksikler(p, kurucu.Donanim);
            surumUyarisi.Location = new Point(24, surumAciklamasi.Bottom + 8);
            // The warning is empty when the chosen package has no shortfalls. Its second sentence
            // depends on whether the package uses the GPU.
            surumUyarisi.Text = eksik.Count == 0 ? ""
                : "Uyarı: bu bilgisayarın donanımı " + p.Ad + " sürüm için yetmiyor: "
                  + string.Join(", ", eksik) + ". "
                  + (p.Gpu ? "Program çalışır ama yapay zeka adımları ekran kartında çalışamazsa "
                             + "işlemciye geçer ve yavaşlar."
                           : "Program yavaş çalışabilir ya da büyük görsellerde hata verebilir.");
        }

        /// <summary>
        /// Removes surrounding spaces and quotes, then makes the path absolute and drops trailing
        /// backslashes; for example, "  "D:\Apps\" " becomes D:\Apps. Empty input is returned as
        /// is. GetFullPath can throw on invalid input, so callers catch.
        /// </summary>
        string SecilenDizin()
        {
            string yol = dizinKutusu.Text.Trim().Trim('"');
            return yol.Length == 0 ? yol : Path.GetFullPath(yol).TrimEnd('\\');
        }

        void Gozat()
        {
            using (var klasörSeç = new FolderBrowserDialog())
            {
                klasörSeç.Description = "SytaTo'in kurulacağı klasörü seçin. "
                    + "Seçtiğiniz klasörün içinde \"SytaTo\" klasörü oluşturulur.";
                string secili;
                try { secili = SecilenDizin(); }
                catch (Exception) { secili = ""; }   // geçersiz yazılmış yolda öntanımlı klasörden açılır
                // The dialog opens at the typed folder if it exists, otherwise at the parent of
                // the default install folder.
                klasörSeç.SelectedPath = Directory.Exists(secili)
                    ? secili : Path.GetDirectoryName(Ortak.VarsayilanDizin());
                if (klasörSeç.ShowDialog(this) != DialogResult.OK) return;
                string yol = klasörSeç.SelectedPath.TrimEnd('\\');
                // A folder named Ortak.Uygulama is appended unless the chosen folder already has
                // that name, compared case-insensitively; choosing D:\Programs yields D:\Programs\
                // followed by that name.
                if (!string.Equals(Path.GetFileName(yol), Ortak.Uygulama, StringComparison.OrdinalIgnoreCase))
                    yol = Path.Combine(yol, Ortak.Uygulama);
                dizinKutusu.Text = yol;
            }
        }

        void AlanGuncelle()
        {
            if (sayfa != Yer) return;
            // The space needed is the package size plus AcikBoyut, and the download size is shown
            // separately.
            string bilgi = "İndirilecek: " + MB(kurucu.PaketBoyut)
                + "     Gereken alan: " + MB(kurucu.AcikBoyut + kurucu.PaketBoyut);
            // Free space is added only when the drive root resolves. Any error leaves the line
            // without it.
            try
            {
                string kök = Path.GetPathRoot(SecilenDizin());
                bilgi += "     Boş alan (" + kök.TrimEnd('\\') + "): "
                    + MB(new DriveInfo(kök).AvailableFreeSpace);
            }
            catch (Exception) { }
            alanBilgisi.Text = bilgi;
        }

        /// <summary>
        /// Uses 1,048,576 bytes per MB and switches to GB with one decimal from 1024 MB;
        /// 1,610,612,736 bytes gives 1536 MB, shown as 1.5 GB in the current culture's number
        /// format.
        /// </summary>
        static string MB(long bayt)
        {
            double mb = bayt / 1048576.0;
            if (mb < 1024) return mb.ToString("0") + " MB";
            return (mb / 1024.0).ToString("0.0") + " GB";
        }

        void IleriBas()
        {
            if (sayfa == Hos)
            {
                // Retrying resets the flags and redraws the page, which shows the waiting state
                // until preparation reports back.
                if (hazirlikHatasi != null) { Hazirla(); Goster(Hos); return; }
                if (hazir) Goster(SurumSec);
            }
            else if (sayfa == SurumSec)
            {
                var engel = kurucu.Esikler.Engeller(kurucu.Donanim);
                // A 32-bit machine is a hard stop: the blockers are shown and the page does not
                // advance.
                if (!kurucu.Donanim.Bit64)
                { Hata(string.Join("\n", engel)); return; }
                var eksik = kurucu.Esikler.Eksikler(kurucu.Secilen, kurucu.Donanim);
                // Other blockers, or shortfalls on a package the user picked instead of the
                // recommendation, need a Yes to continue. Shortfalls on the recommended package
                // itself pass without a question.
                if (engel.Count > 0 || (eksik.Count > 0 && kurucu.Secilen != onerilen))
                {
                    string soru = (engel.Count > 0 ? string.Join("\n", engel) : surumUyarisi.Text)
                        + "\n\nYine de " + kurucu.Secilen.Ad + " sürüm kurulsun mu?";
                    if (MessageBox.Show(this, soru, Text, MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) != DialogResult.Yes) return;
                }
                Goster(Yer);
            }
            else if (sayfa == Son)
            {
                if (baslat.Checked)
                {
                    try
                    {
                        // Launch failures are reported, but the wizard still closes afterwards.
                        Process.Start(new ProcessStartInfo(Path.Combine(kurucu.Hedef, Ortak.ProgramExe))
                        { WorkingDirectory = kurucu.Hedef });
                    }
                    catch (Exception ex)
                    { Hata("SytaTo başlatılamadı:\n" + ex.Message); }
                }
                bitti = true;
                Close();
            }
            else if (sayfa == Yer)
            {
                string hedef;
                try { hedef = SecilenDizin(); }
                catch (Exception) { hedef = ""; }   // ":]" gibi geçersiz yollarda oluşan istisna yakala
                // The checks run in order: a rooted path, then a folder that is missing,
                // recognised by BizimDizin or empty, then free space with a 50 MB margin. Errors
                // while reading free space skip only that check.
                if (hedef.Length == 0 || !Path.IsPathRooted(hedef))
                { Hata("Geçerli bir klasör yazın."); return; }
                if (Directory.Exists(hedef) && !Ortak.BizimDizin(hedef) && !Ortak.BosDizin(hedef))
                { Hata("Bu klasör boş değil ve SytaTo'e ait değil. Boş ya da yeni bir klasör seçin:\n" + hedef); return; }
                try
                {
                    string kök = Path.GetPathRoot(hedef);
                    if (new DriveInfo(kök).AvailableFreeSpace < kurucu.AcikBoyut + kurucu.PaketBoyut + 50L * 1024 * 1024)
                    { Hata("Diskte yeterli boş alan yok. Gereken: " + MB(kurucu.AcikBoyut + kurucu.PaketBoyut)); return; }
                }
                catch (Exception) { }
                // Repeats until no programs from the target are running, or the user cancels and
                // stays on this page.
                for (;;)
                {
                    var calisan = Ortak.CalisanProgramlar(hedef);
                    if (calisan.Count == 0) break;
                    if (MessageBox.Show(this,
                            "SytaTo şu anda açık. Programı kapatıp \"Yeniden dene\"ye basın.",
                            Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                        return;
                }
                kurucu.Hedef = hedef;
                kurucu.MasaustuKisayolu = masaustu.Checked;
                Goster(Kurulum);
                Baslat();
            }
        }

        /// <summary>
        /// Marks the install as running, hooks the progress callback and runs Kur on a background
        /// thread. The outcome is passed to Bitti on the UI thread.
        /// </summary>
        void Baslat()
        {
            kuruluyor = true;
            int sonDeger = -1;
            string sonMetin = null;
            kurucu.Ilerleme = (metin, deger) =>
            {
                // Identical consecutive reports are dropped so that repeated callbacks do not
                // flood the UI message queue.
                if (deger == sonDeger && metin == sonMetin) return;
                sonDeger = deger;
                sonMetin = metin;
                BeginInvoke((Action)(() => { cubuk.Value = deger; durum.Text = metin; }));
            };
            new System.Threading.Thread(() =>
            {
                Exception hata = null;
                try { kurucu.Kur(); }
                catch (Exception ex) { hata = ex; }
                BeginInvoke((Action)(() => Bitti(hata)));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Success fills the bar and shows the finish page. An OperationCanceledException sets
        /// bitti so the close goes through without a question. Any other error is shown, and the
        /// location page returns so the user can retry or change the folder.
        /// </summary>
        void Bitti(Exception hata)
        {
            kuruluyor = false;
            if (hata == null)
            {
                cubuk.Value = 1000;
                Goster(Son);
            }
            else if (hata is OperationCanceledException)
            {
                bitti = true;
                Close();
            }
            else
            {
                Hata("Kurulum tamamlanamadı:\n" + hata.Message);
                Goster(Yer);
            }
        }

        void Hata(string metin)
        {
            MessageBox.Show(this, metin, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Both the Cancel button and the window's close box come here. After a Yes during
        /// installation, only Iptal is set and the form stays open; it closes later in Bitti if Kur
        /// ends with OperationCanceledException.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (bitti || sayfa == Son) { base.OnFormClosing(e); return; }
            string soru = kuruluyor
                ? "Kurulum yarıda kesilsin mi? İndirilen kısım saklanır; kurulumu yeniden başlattığınızda kaldığı yerden devam eder."
                : "Kurulumdan çıkılsın mı?";
            if (MessageBox.Show(this, soru, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { e.Cancel = true; return; }
            if (kuruluyor)
            {
                kurucu.Iptal = true;
                iptal.Enabled = false;
                durum.Text = "İptal ediliyor...";
                e.Cancel = true;
            }
            else base.OnFormClosing(e);
        }
    }
}
