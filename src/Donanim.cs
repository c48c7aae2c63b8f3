/*
 * Collects this machine's hardware facts into a Donanim through Tara: OS bitness, processor count,
 * physical memory, the first GPU's name and memory as reported by nvidia-smi, and free space on
 * the drive that holds a target directory. Memory comes from GlobalMemoryStatusEx, with a Mono
 * performance counter as the fallback. If the GPU query or the drive lookup fails, that field
 * keeps its default of null or 0 and no exception is thrown. Rapor and Ozet then render the same
 * fields as key=value lines or as a short Turkish summary.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PelreTec
{
    // Bu bilgisayarın sürüm seçimine yarayan donanımı.
    internal class Donanim
    {
        public bool Bit64;
        public int Cekirdek;
        public long Bellek;             // bayt
        public string NvidiaAd;         // NVIDIA kartı yoksa null
        public long EkranBellegi;       // bayt
        public long BosAlan;            // kurulacak dizinin sürücüsünde, bayt

        public static Donanim Tara(string dizin)
        {
            Donanim d = new Donanim();
            d.Bit64 = Environment.Is64BitOperatingSystem;
            d.Cekirdek = Environment.ProcessorCount;
            d.Bellek = BellekOku();
            try
            {
                using (Process surec = Process.Start(new ProcessStartInfo("nvidia-smi",
                           "--query-gpu=name,memory.total --format=csv,noheader,nounits")
                       {
                           UseShellExecute = false,
                           CreateNoWindow = true,
                           RedirectStandardOutput = true
                       }))
                {
                    // Only the first output line is read, so on a machine with several GPUs only
                    // the first one is recorded. No output becomes an empty string, which splits
                    // into one element and fails the length check.
                    string[] parca = (surec.StandardOutput.ReadLine() ?? "").Split(',');
                    surec.WaitForExit();
                    if (parca.Length == 2)
                    {
                        // The memory column is treated as MiB and converted to bytes, e.g. 8192
                        // becomes 8589934592. The parse comes before NvidiaAd is set, so a
                        // non-numeric value jumps to the catch and leaves the card unrecorded.
                        d.EkranBellegi = long.Parse(parca[1].Trim(), CultureInfo.InvariantCulture) * 1048576;
                        d.NvidiaAd = parca[0].Trim();
                    }
                }
            }
            catch (Exception) { }   // nvidia-smi yoksa NVIDIA kartı da yoktur
            // Only the root of the full path is used, so the directory need not exist yet. Any
            // failure leaves BosAlan at 0.
            try { d.BosAlan = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dizin))).AvailableFreeSpace; }
            catch (Exception) { }
            return d;
        }

        [StructLayout(LayoutKind.Sequential)]
        class BellekDurumu
        {
            /// <summary>
            /// The struct has two uints and seven ulongs, 4+4+7×8 = 64 bytes. GlobalMemoryStatusEx
            /// needs this length set before the call.
            /// </summary>
            public uint Uzunluk = 64;
            public uint Yuk;
            public ulong ToplamFiziksel, BosFiziksel, ToplamSayfa, BosSayfa, ToplamSanal, BosSanal, BosGenisSanal;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] BellekDurumu durum);

        // Windows'ta kernel32; onun olmadığı Mono'da Mono'nun kendi sayacı.
        static long BellekOku()
        {
            try
            {
                BellekDurumu durum = new BellekDurumu();
                // If the call returns false, control falls through to the Mono counter instead of
                // returning.
                if (GlobalMemoryStatusEx(durum))
                    return (long)durum.ToplamFiziksel;
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            // This is reached when the kernel32 DLL or entry point is missing, or when the call
            // returned false. Exceptions from the counter itself are not caught here and propagate
            // out of Tara.
            using (PerformanceCounter sayac = new PerformanceCounter("Mono Memory", "Total Physical Memory"))
                return sayac.RawValue;
        }

        public static double GB(long bayt)
        {
            // Divides by 2^30, e.g. 17179869184 bytes gives 16.0.
            return bayt / 1073741824.0;
        }

        public static string GBYazi(long bayt)
        {
            // Shows at most one decimal, using the current culture's separator. For example, 8.5
            // GB may appear as "8.5 GB" or "8,5 GB".
            return GB(bayt).ToString("0.#") + " GB";
        }

        // Raporun başı: anahtar=değer satırları.
        public string Rapor()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("isletim_sistemi=" + Environment.OSVersion);
            sb.AppendLine("bit64=" + (this.Bit64 ? "evet" : "hayir"));
            sb.AppendLine("cekirdek=" + this.Cekirdek);
            // Integer division truncates to whole MiB. The next two lines do the same.
            sb.AppendLine("bellek_mb=" + this.Bellek / 1048576);
            sb.AppendLine("nvidia=" + (this.NvidiaAd ?? "yok"));
            sb.AppendLine("ekran_bellegi_mb=" + this.EkranBellegi / 1048576);
            sb.AppendLine("bos_alan_mb=" + this.BosAlan / 1048576);
            return sb.ToString();
        }

        // Sürüm sayfası için kısa özet.
        public string Ozet()
        {
            return "Bu bilgisayar: " + this.Cekirdek + " çekirdekli işlemci, " + GBYazi(this.Bellek) + " bellek, "
                + (this.Bit64 ? "64" : "32") + " bit işletim sistemi.\n"
                + (this.NvidiaAd == null ? "NVIDIA ekran kartı bulunamadı."
                   : "Ekran kartı: " + this.NvidiaAd + " (" + GBYazi(this.EkranBellegi) + ").");
        }
    }
}
