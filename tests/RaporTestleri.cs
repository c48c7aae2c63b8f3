/*
 * Runs the installer's report mode end to end and checks its blocking rules directly. Rapor starts
 * Kurulum.exe through Yardimci.Calistir with a manifest file in a fresh temp folder, then parses
 * the report into key/value pairs. The first test runs it twice: once with PATH unchanged and once
 * with the stubs folder first, which changes the detected card and the recommended package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PelreTec
{
    public class RaporTestleri
    {
        // Manifestin kendi eşikleri: Tam için NVIDIA kartı, Standart için hiçbir bilgisayarda olmayan bellek.
        const string Manifest = @"{""surum"": ""2.4.0"", ""paketler"": [
            {""anahtar"": ""tam"", ""ad"": ""Tam"", ""gpu"": true, ""adres"": ""sytato-tam.tar.xz"", ""boyut"": 300, ""sha256"": ""ab""},
            {""anahtar"": ""standart"", ""ad"": ""Standart"", ""adres"": ""sytato-standart.tar.xz"", ""boyut"": 200, ""sha256"": ""cd""},
            {""anahtar"": ""hafif"", ""ad"": ""Hafif"", ""adres"": ""sytato-hafif.tar.xz"", ""boyut"": 100, ""sha256"": ""ef""}],
          ""esikler"": {""bellek_gb"": 0.5, ""paketler"": {""tam"": {""ekran_bellegi_gb"": 4}, ""standart"": {""bellek_gb"": 100000}}}}";

        /// <summary>
        /// manifest.json must already be in tmp. The report lands in tmp because tmp is the working
        /// directory, and exit code 0 is required. Each line is split at its first '=', so values
        /// may contain '='; a repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> Rapor(string tmp, string yol)
        {
            string hata;
            Assert.Equal(0, Yardimci.Calistir(tmp, yol, out hata,
                "/rapor=r.txt", "/manifest=" + new Uri(Path.Combine(tmp, "manifest.json")).AbsoluteUri));
            var satirlar = new Dictionary<string, string>();
            foreach (string s in File.ReadAllLines(Path.Combine(tmp, "r.txt")))
                satirlar[s.Substring(0, s.IndexOf('='))] = s.Substring(s.IndexOf('=') + 1);
            return satirlar;
        }

        [Fact]
        public void Rapor_bu_bilgisayari_ve_manifesti_yazar_kart_varsa_tam_onerilir()
        {
            string tmp = Yardimci.Gecici();
            File.WriteAllText(Path.Combine(tmp, "manifest.json"), Manifest);

            // With no card found and 100000 GB out of reach, only hafif qualifies; the top-level
            // 0.5 GB leaves engel empty.
            var kartsiz = Rapor(tmp, null);
            Assert.Equal(Environment.ProcessorCount.ToString(), kartsiz["cekirdek"]);
            Assert.Equal("yok", kartsiz["nvidia"]);
            Assert.Equal("hafif", kartsiz["onerilen"]);
            // Package addresses resolve relative to the manifest URI, so sytato-tam.tar.xz becomes
            // a file URI inside tmp.
            Assert.Equal(new Uri(Path.Combine(tmp, "sytato-tam.tar.xz")).AbsoluteUri + " (300 bayt)", kartsiz["paket_tam"]);
            Assert.Equal("NVIDIA ekran kartı", kartsiz["eksik_tam"]);
            Assert.Contains("yerine en az 100000 GB bellek", kartsiz["eksik_standart"]);
            Assert.Equal("", kartsiz["eksik_hafif"]);
            Assert.Equal("", kartsiz["engel"]);

            var kartli = Rapor(tmp, Path.Combine(Yardimci.Kok(), "stubs"));
            Assert.Equal("NVIDIA GeForce RTX 3060", kartli["nvidia"]);
            Assert.Equal("tam", kartli["onerilen"]);
            Assert.Equal("", kartli["eksik_tam"]);
        }

        [Fact]
        public void Ulasilamayan_manifest_raporda_HATA_ve_kod_2()
        {
            string tmp = Yardimci.Gecici(), hata;
            int kod = Yardimci.Calistir(tmp, null, out hata,
                "/rapor=r.txt", "/manifest=" + new Uri(Path.Combine(tmp, "yok.json")).AbsoluteUri);
            // The report file is still written when the manifest cannot be read, and it starts
            // with the HATA line.
            Assert.Equal(2, kod);
            Assert.StartsWith("HATA Sürüm bilgisi alınamadı.", File.ReadAllText(Path.Combine(tmp, "r.txt")));
        }

        [Fact]
        public void Engeller_32_bit_ve_az_bellekte_kurulumu_durdurur()
        {
            var esikler = new Esikler(new Dictionary<string, object> { { "bellek_gb", 4 } });
            // 2L << 30 is 2 GiB, which is under the 4 GB minimum. At exactly 4L << 30 nothing is
            // reported, so the limit is inclusive.
            var d = new Donanim { Bit64 = false, Bellek = 2L << 30 };
            var engel = esikler.Engeller(d);
            Assert.Equal(2, engel.Count);
            Assert.Contains("64 bit", engel[0]);
            Assert.Contains("en az 4 GB", engel[1]);
            d.Bit64 = true;
            d.Bellek = 4L << 30;
            Assert.Empty(esikler.Engeller(d));
        }
    }
}
