/*
 * Downloads the manifest JSON from a URL and builds a Manifest from it: the version, the packages
 * in server order, and optional thresholds. Network failures and parse failures are each rethrown
 * as InvalidOperationException with a Turkish message for the user, keeping the original as the
 * inner exception. A manifest with no packages is rejected the same way. Bul then finds a package
 * by key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PelreTec
{
    // Sunucudaki sürüm bilgisi: paketler sunucunun verdiği sırayla.
    internal class Manifest
    {
        public string Surum;
        public List<PaketBilgisi> Paketler = new List<PaketBilgisi>();
        public Esikler Esikler;     // manifestte yoksa null

        public static Manifest Yukle(string adres, string kurulumSurumu)
        {
            Uri uri;
            string metin;
            try
            {
                uri = new Uri(adres);
                // ORs TLS 1.2 into the process-wide protocol set, leaving protocols that are
                // already enabled in place.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                WebRequest istek = WebRequest.Create(uri);
                // Only HTTP(S) requests get a User-Agent carrying the installer version. Other URI
                // schemes skip it.
                HttpWebRequest http = istek as HttpWebRequest;
                if (http != null)
                    http.UserAgent = "PelreTec/" + kurulumSurumu;
                using (WebResponse yanit = istek.GetResponse())
                using (StreamReader okuyucu = new StreamReader(yanit.GetResponseStream(), Encoding.UTF8))
                    metin = okuyucu.ReadToEnd();
            }
            catch (Exception hata)
            {
                throw new InvalidOperationException(
                    "Sürüm bilgisi alınamadı. İnternet bağlantınızı denetleyip yeniden deneyin.\n"
                    + "(" + adres + ": " + hata.Message + ")", hata);
            }

            Manifest m = new Manifest();
            try
            {
                // JavaScriptSerializer returns objects as Dictionary<string, object> and arrays as
                // object[], which is why the as-casts below are used.
                Dictionary<string, object> kok = Json.Nesne(new JavaScriptSerializer().DeserializeObject(metin));
                m.Surum = Json.Metin(kok, "surum");
                // A missing or non-array paketler yields an empty list, which is rejected after
                // parsing.
                object[] paketler = Json.Al(kok, "paketler") as object[] ?? new object[0];
                foreach (object p in paketler)
                    m.Paketler.Add(new PaketBilgisi(Json.Nesne(p), uri, m.Surum));
                Dictionary<string, object> esikler = Json.Al(kok, "esikler") as Dictionary<string, object>;
                if (esikler != null)
                    m.Esikler = new Esikler(esikler);
            }
            catch (Exception hata)
            {
                throw new InvalidOperationException(
                    "Sunucudan gelen sürüm bilgisi okunamadı. Biraz sonra yeniden deneyin.\n(" + hata.Message + ")", hata);
            }
            // This check sits outside the parse try, so its own message is not wrapped in the
            // parse-failure message.
            if (m.Paketler.Count == 0)
                throw new InvalidOperationException(
                    "Sunucuda kurulabilecek bir sürüm bulunamadı. Biraz sonra yeniden deneyin.");
            return m;
        }

        // Anahtarı verilen paket; yoksa null.
        public PaketBilgisi Bul(string anahtar)
        {
            // A linear search; with duplicate keys, the first package in server order wins.
            foreach (PaketBilgisi p in this.Paketler)
                if (p.Anahtar == anahtar)
                    return p;
            return null;
        }
    }
}
