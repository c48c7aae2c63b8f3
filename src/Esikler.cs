/*
 * Wraps the manifest's threshold object and checks a Donanim against it. Engeller returns blockers
 * that rule out every package: a 32-bit OS, or less memory than the top-level bellek_gb. Eksikler
 * returns shortfalls for one package, read from the object under paketler keyed by the package's
 * Anahtar. A threshold that is absent defaults to 0 and therefore always passes.
 */
using System.Collections.Generic;

namespace PelreTec
{
    // Donanım eşikleri: "bellek_gb" SytaTo'in kendisi için en az bellek, "paketler" her paket için
    // bellek_gb, cekirdek ve Gpu paketlerinde ekran_bellegi_gb.
    internal class Esikler
    {
        readonly Dictionary<string, object> kok;

        public Esikler(Dictionary<string, object> kok)
        {
            this.kok = kok;
        }

        // Bu bilgisayarın paket için eksikleri; sihirbaz bunları virgülle birleştirir.
        public List<string> Eksikler(PaketBilgisi p, Donanim d)
        {
            var eksik = new List<string>();
            // Looks up the package's own threshold object by its Anahtar inside the paketler
            // object.
            Dictionary<string, object> e = Json.Nesne(Json.Al(Json.Nesne(Json.Al(this.kok, "paketler")), p.Anahtar));
            double ekranBellegi = Json.Sayi(e, "ekran_bellegi_gb", 0);
            double bellek = Json.Sayi(e, "bellek_gb", 0);
            double cekirdek = Json.Sayi(e, "cekirdek", 0);
            // The else-if means a GPU package reports at most one GPU item. A missing card
            // suppresses the GPU memory comparison.
            if (p.Gpu && d.NvidiaAd == null)
                eksik.Add("NVIDIA ekran kartı");
            else if (p.Gpu && Donanim.GB(d.EkranBellegi) < ekranBellegi)
                eksik.Add(Donanim.GBYazi(d.EkranBellegi) + " yerine en az " + ekranBellegi + " GB ekran belleği");
            // The comparison is in fractional GB. For example, 7.9 GB against a threshold of 8
            // produces "7.9 GB yerine en az 8 GB bellek".
            if (Donanim.GB(d.Bellek) < bellek)
                eksik.Add(Donanim.GBYazi(d.Bellek) + " yerine en az " + bellek + " GB bellek");
            if (d.Cekirdek < cekirdek)
                eksik.Add(d.Cekirdek + " yerine en az " + cekirdek + " işlemci çekirdeği");
            return eksik;
        }

        // Hiçbir sürümün kurulmasına izin vermeyenler; her biri bir cümle.
        public List<string> Engeller(Donanim d)
        {
            var engel = new List<string>();
            if (!d.Bit64)
                engel.Add("SytaTo yalnızca 64 bit Windows'ta çalışır; bu bilgisayarın işletim sistemi 32 bit.");
            double enAz = Json.Sayi(this.kok, "bellek_gb", 0);
            if (Donanim.GB(d.Bellek) < enAz)
                engel.Add("Bu bilgisayarın belleği (" + Donanim.GBYazi(d.Bellek) + ") SytaTo için yetersiz; en az "
                    + enAz + " GB gerekir.");
            return engel;
        }
    }
}
