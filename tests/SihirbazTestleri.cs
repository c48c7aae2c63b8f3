/*
 * Opens the real setup wizard on its own STA thread with a WinForms message loop and inspects it
 * through private fields. A timer waits for the form to report ready and advances one page. It
 * records which package radio button starts checked, then checks the first one and reads the
 * warning label. Results and any exception travel back through captured locals and are asserted on
 * the test thread after Join.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PelreTec
{
    // Xvfb altında (README'nin test komutu) gerçek pencereyle.
    public class SihirbazTestleri
    {
        /// <summary>
        /// Reads a private instance field by name through reflection. If the field is renamed,
        /// GetField returns null and GetValue throws.
        /// </summary>
        static T Alan<T>(object o, string ad)
        {
            return (T)o.GetType().GetField(ad, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        [Fact]
        public void Surum_sayfasi_oneriyi_secer_donanimin_tasimadigi_pakette_uyarir()
        {
            string tmp = Yardimci.Gecici();
            // Only tam has an unreachable 100000 GB memory threshold, so standart should be
            // preselected and checking tam should raise a warning.
            File.WriteAllText(Path.Combine(tmp, "manifest.json"), @"{""surum"": ""2.4.0"", ""paketler"": [
                {""anahtar"": ""tam"", ""ad"": ""Tam"", ""gpu"": true, ""adres"": ""t.tar.xz"", ""boyut"": 300, ""sha256"": ""ab""},
                {""anahtar"": ""standart"", ""ad"": ""Standart"", ""adres"": ""s.tar.xz"", ""boyut"": 200, ""sha256"": ""cd""}],
              ""esikler"": {""paketler"": {""tam"": {""bellek_gb"": 100000}}}}");
            string onerilenSecili = null, uyari = null;
            Exception hata = null;

            var is_ = new Thread(() =>
            {
                try
                {
                    var k = new Kurucu();
                    k.ManifestAdresi = new Uri(Path.Combine(tmp, "manifest.json")).AbsoluteUri;
                    var f = new Sihirbaz(k, Path.Combine(tmp, "SytaTo"), null);
                    var zamanlayici = new System.Windows.Forms.Timer { Interval = 100 };
                    zamanlayici.Tick += (o, e) =>
                    {
                        // The timer ticks on the UI thread, so it can touch controls directly; it
                        // keeps polling every 100 ms until hazir is true.
                        if (!Alan<bool>(f, "hazir")) return;
                        zamanlayici.Stop();
                        try
                        {
                            Alan<Button>(f, "ileri").PerformClick();
                            var secenekler = Alan<List<RadioButton>>(f, "secenekler");
                            onerilenSecili = ((PaketBilgisi)secenekler.Single(r => r.Checked).Tag).Anahtar;
                            secenekler[0].Checked = true;
                            uyari = Alan<Label>(f, "surumUyarisi").Text;
                        }
                        catch (Exception ex) { hata = ex; }
                        f.Dispose();
                        // Ending the message loop lets Application.Run return and the thread
                        // finish. A background thread and the 60 s Join keep a hung form from
                        // stalling the test run.
                        Application.ExitThread();
                    };
                    zamanlayici.Start();
                    Application.Run(f);
                }
                catch (Exception ex) { hata = ex; }
            }) { IsBackground = true };
            is_.SetApartmentState(ApartmentState.STA);
            is_.Start();
            Assert.True(is_.Join(60000));
            Assert.Null(hata);
            Assert.Equal("standart", onerilenSecili);
            Assert.StartsWith("Uyarı: bu bilgisayarın donanımı Tam sürüm için yetmiyor: ", uyari);
            Assert.Contains("yerine en az 100000 GB bellek", uyari);
        }
    }
}
