/*
 * Builds one package entry from its manifest JSON object, filling in the manifest's version when
 * none is given and resolving the download address against the manifest's URI.
 */
using System;
using System.Collections.Generic;

namespace PelreTec
{
    // Manifestteki bir paket (tam, standart, hafif...).
    internal class PaketBilgisi
    {
        public string Anahtar;
        public string Ad;
        public string Aciklama;
        public string Surum;
        public string Sha256;
        public long Boyut;          // indirilecek .tar.xz
        public long AcikBoyut;      // açıldıktan sonra
        public Uri Adres;
        public bool Gpu;

        // Sürüm yazılmamışsa manifestinki geçerlidir; adres manifestin adresine göre çözülür.
        public PaketBilgisi(Dictionary<string, object> d, Uri manifestAdresi, string manifestSurumu)
        {
            this.Anahtar = Json.Metin(d, "anahtar");
            this.Ad = Json.Metin(d, "ad");
            this.Aciklama = Json.Metin(d, "aciklama");
            this.Surum = Json.Metin(d, "surum") ?? manifestSurumu;
            this.Sha256 = Json.Metin(d, "sha256");
            // The cast to long drops any fractional part of the JSON number.
            this.Boyut = (long)Json.Sayi(d, "boyut", 0);
            this.AcikBoyut = (long)Json.Sayi(d, "acik_boyut", 0);
            // A relative address replaces the last segment of the manifest's path, e.g.
            // "paket.tar.xz" next to the manifest file. An absolute address is used unchanged.
            this.Adres = new Uri(manifestAdresi, Json.Metin(d, "adres"));
            this.Gpu = Json.Mantik(d, "gpu");
        }
    }
}
