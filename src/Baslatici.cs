using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

// Küçük yerel sunucu + sade uygulama penceresi.
// Sayfa gömülü (AES ile şifreli), http.sys kullanılmaz.
internal static class Baslatici
{
    // Pencere denetimi (/pencere isteğiyle gelir).
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
    private delegate bool EnumProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, IntPtr l);

    private static byte[] sayfa;
    private static Process tarayiciSureci;
    private static string yeniDosya; // güncelleme için indirilen dosya

    // Başlığı eşleşen pencereyi ara; yoksa aynı işleme ait görünür pencereyi al.
    private static IntPtr PencereBul(string baslik)
    {
        IntPtr bulunan = IntPtr.Zero, surecPenceresi = IntPtr.Zero;
        uint tarayiciPid = 0;
        try { if (tarayiciSureci != null && !tarayiciSureci.HasExited) tarayiciPid = (uint)tarayiciSureci.Id; }
        catch { }
        EnumWindows(delegate(IntPtr h, IntPtr l)
        {
            if (!IsWindowVisible(h)) return true;
            StringBuilder sb = new StringBuilder(512);
            GetWindowText(h, sb, 512);
            string t = sb.ToString();
            if (t.Length == 0) return true;
            if (baslik.Length > 0 && t.IndexOf(baslik, StringComparison.Ordinal) >= 0) { bulunan = h; return false; }
            uint pid; GetWindowThreadProcessId(h, out pid);
            if (tarayiciPid != 0 && pid == tarayiciPid && surecPenceresi == IntPtr.Zero) surecPenceresi = h;
            return true;
        }, IntPtr.Zero);
        return bulunan != IntPtr.Zero ? bulunan : surecPenceresi;
    }

    private static void F11(IntPtr h)
    {
        SetForegroundWindow(h);
        Thread.Sleep(80);
        keybd_event(0x7A, 0, 0, UIntPtr.Zero);      // F11 aşağı
        keybd_event(0x7A, 0, 0x0002, UIntPtr.Zero); // F11 yukarı
        Thread.Sleep(350);
    }

    // kucult | buyut | tam | normal
    private static void PencereKomutu(string k, string baslik, bool tamEkranda)
    {
        IntPtr h = PencereBul(baslik);
        if (h == IntPtr.Zero) return;
        if (k == "kucult") { ShowWindow(h, 6); return; } // küçült: hiç dokunmadan
        if (k == "tam") {
            if (IsIconic(h)) ShowWindow(h, 9);
            if (!tamEkranda) F11(h); // zaten tam ekrandaysa F11 tam tersini yapardı
            return;
        }
        if (tamEkranda) F11(h); // tam ekrandaysa önce çık
        if (k == "buyut") { ShowWindow(h, 3); return; }
        // normal: ölçülü boyut + ekran ortası
        ShowWindow(h, 9);
        Rectangle ekran = Screen.FromHandle(h).WorkingArea;
        int gen = (int)(ekran.Width * 0.72), yuk = (int)(ekran.Height * 0.78);
        SetWindowPos(h, IntPtr.Zero, ekran.X + (ekran.Width - gen) / 2, ekran.Y + (ekran.Height - yuk) / 2, gen, yuk, 0x0044);
    }

    private static string Sorgu(string yol, string ad)
    {
        int s = yol.IndexOf('?');
        if (s < 0) return "";
        string[] ciftler = yol.Substring(s + 1).Split('&');
        foreach (string cift in ciftler)
        {
            int e = cift.IndexOf('=');
            if (e > 0 && cift.Substring(0, e) == ad) return Uri.UnescapeDataString(cift.Substring(e + 1).Replace('+', ' '));
        }
        return "";
    }

    // Güncelleme yalnızca üreticinin sitesindeki /indir/ altındaki .exe dosyalarından alınır.
    private static string Guncelle(string url, string sha)
    {
        try
        {
            Uri u = new Uri(url);
            bool guvenli = u.Scheme == "https" && (u.Host == "pellelin.com" || u.Host == "www.pellelin.com") && u.AbsolutePath.StartsWith("/indir/") && u.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            if (!guvenli) return "hata: Güvenilmeyen güncelleme adresi.";
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            string dir = Path.Combine(Path.GetTempPath(), "cnc-guncelle");
            Directory.CreateDirectory(dir);
            string dosya = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".exe");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
            req.UserAgent = "CNC-Egitim-Guncelleme";
            req.Timeout = 30000; req.ReadWriteTimeout = 30000;
            long toplam = 0;
            using (WebResponse cevap = req.GetResponse())
            using (Stream akis = cevap.GetResponseStream())
            using (FileStream dosyaAkisi = File.Create(dosya))
            {
                byte[] tampon = new byte[65536]; int n;
                while ((n = akis.Read(tampon, 0, tampon.Length)) > 0) { dosyaAkisi.Write(tampon, 0, n); toplam += n; if (toplam > 62914560) { dosyaAkisi.Close(); File.Delete(dosya); return "hata: Dosya beklenenden büyük."; } }
            }
            FileInfo fi = new FileInfo(dosya);
            byte[] ilk = new byte[2];
            using (FileStream s = File.OpenRead(dosya)) s.Read(ilk, 0, 2);
            if (fi.Length < 204800L || ilk[0] != 0x4D || ilk[1] != 0x5A) { File.Delete(dosya); return "hata: İndirilen dosya geçerli bir program değil."; }
            if (sha != null && sha.Length == 64)
            {
                byte[] ozet; using (SHA256 sa = SHA256.Create()) using (FileStream s = File.OpenRead(dosya)) ozet = sa.ComputeHash(s);
                StringBuilder ozetMetni = new StringBuilder(); foreach (byte b in ozet) ozetMetni.Append(b.ToString("x2"));
                if (!string.Equals(ozetMetni.ToString(), sha, StringComparison.OrdinalIgnoreCase)) { File.Delete(dosya); return "hata: Dosya özeti uyuşmuyor, güncelleme iptal edildi."; }
            }
            // Dosyanın sürüm bilgisindeki şirket adı denetlenir.
            string ad = FileVersionInfo.GetVersionInfo(dosya).CompanyName ?? "";
            if (ad.IndexOf("PelleLin", StringComparison.Ordinal) < 0) { File.Delete(dosya); return "hata: İndirilen dosya bu programa ait görünmüyor."; }
            yeniDosya = dosya;
            return "ok";
        }
        catch (Exception h) { return "hata: İndirilemedi (" + h.Message + ")"; }
    }

    private static void YenidenBaslat()
    {
        try
        {
            string eski = Application.ExecutablePath;
            ProcessStartInfo psi = new ProcessStartInfo(yeniDosya, "--degistir " + Process.GetCurrentProcess().Id + " \"" + eski + "\"");
            psi.UseShellExecute = false;
            Process.Start(psi);
            try { if (tarayiciSureci != null && !tarayiciSureci.HasExited) tarayiciSureci.Kill(); } catch { }
            Environment.Exit(0);
        }
        catch (Exception h) { MessageBox.Show("Güncelleme başlatılamadı (" + h.Message + ").", "Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    private static void Degistir(int pid, string eski)
    {
        try { Process.GetProcessById(pid).WaitForExit(60000); } catch { }
        bool tamam = false;
        for (int i = 0; i < 40 && !tamam; i++) { try { File.Copy(Application.ExecutablePath, eski, true); tamam = true; } catch { Thread.Sleep(500); } }
        if (!tamam) { MessageBox.Show("Güncelleme tamamlanamadı: eski program dosyasının üzerine yazılamadı.\n\nYeni sürüm şu dosyada duruyor, elle kopyalayabilirsiniz:\n" + Application.ExecutablePath, "Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        Process.Start(new ProcessStartInfo(eski) { UseShellExecute = false });
    }

    private static void EskiGuncellemeleriTemizle()
    {
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "cnc-guncelle");
            if (!Directory.Exists(dir)) return;
            foreach (string d in Directory.GetFiles(dir, "*.exe")) if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(d)).TotalHours > 24) { try { File.Delete(d); } catch { } }
        }
        catch { }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length >= 3 && args[0] == "--degistir") { int p; if (int.TryParse(args[1], out p)) Degistir(p, args[2]); return; }
        EskiGuncellemeleriTemizle();
        try { sayfa = Coz(); }
        catch
        {
            MessageBox.Show("Program dosyası bozulmuş. Lütfen orijinal CNC-Egitim.exe dosyasını tekrar alın.", "CNC Programlama Eğitim Simülatörü", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Önce sabit bağlantı noktası denenir; doluysa rastgele bir bağlantı noktası alınır.
        TcpListener dinleyici;
        try { dinleyici = new TcpListener(IPAddress.Loopback, 47384); dinleyici.Start(); }
        catch { dinleyici = new TcpListener(IPAddress.Loopback, 0); dinleyici.Start(); }
        int port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        new Thread(delegate() { Sun(dinleyici); }) { IsBackground = true }.Start();

        string url = "http://127.0.0.1:" + port + "/";

        string tarayici = TarayiciBul();
        if (tarayici != null)
        {
            string profil = Path.Combine(Path.GetTempPath(), "CNC-Egitim-profil");
            ProcessStartInfo psi = new ProcessStartInfo(tarayici,
                "--app=" + url + " --user-data-dir=\"" + profil + "\" --no-first-run --no-default-browser-check --disable-background-mode --disable-extensions --start-maximized --start-fullscreen");
            psi.UseShellExecute = false;
            tarayiciSureci = Process.Start(psi);
            tarayiciSureci.WaitForExit();
        }
        else
        {
            try { Process.Start(url); }
            catch (System.ComponentModel.Win32Exception) { Process.Start("xdg-open", url); } // Mono (Linux) adresi kabukla açamazsa
            MessageBox.Show("CNC Programlama Eğitim Simülatörü tarayıcıda açıldı.\n\nProgramla işiniz bitince bu pencereyi kapatın (Tamam).", "CNC Programlama Eğitim Simülatörü", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        try { dinleyici.Stop(); } catch { }
    }

    private static byte[] Coz()
    {
        using (Stream kaynak = Assembly.GetExecutingAssembly().GetManifestResourceStream("sayfa.bin"))
        using (MemoryStream ms = new MemoryStream())
        {
            kaynak.CopyTo(ms);
            byte[] gonder = ms.ToArray();
            byte[] anahtar = new byte[32];
            for (int i = 0; i < 32; i++) anahtar[i] = (byte)(K1[i] ^ K2[i]);
            byte[] iv = new byte[16];
            Array.Copy(gonder, 0, iv, 0, 16);
            using (Aes aes = Aes.Create())
            {
                aes.Key = anahtar; aes.IV = iv;
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(gonder, 16, gonder.Length - 16);
            }
        }
    }

    // Anahtar parçaları (yer tutucu).
    private static readonly byte[] K1 = { 0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                          0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00 };
    private static readonly byte[] K2 = { 0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
                                          0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00 };

    private static string TarayiciBul()
    {
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] aday = {
            Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(la, @"Google\Chrome\Application\chrome.exe")
        };
        foreach (string d in aday) if (File.Exists(d)) return d;
        return null;
    }

    private static void Sun(TcpListener dinleyici)
    {
        while (true)
        {
            TcpClient istemci;
            try { istemci = dinleyici.AcceptTcpClient(); }
            catch { break; }
            ThreadPool.QueueUserWorkItem(delegate(object o) { Yanitla((TcpClient)o); }, istemci);
        }
    }

    private static void Yanitla(TcpClient istemci)
    {
        try
        {
            using (TcpClient c = istemci)
            using (NetworkStream ag = c.GetStream())
            {
                ag.ReadTimeout = 5000;
                byte[] buf = new byte[8192];
                StringBuilder sb = new StringBuilder();
                while (sb.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0)
                {
                    int n = ag.Read(buf, 0, buf.Length);
                    if (n <= 0) return;
                    sb.Append(Encoding.ASCII.GetString(buf, 0, n));
                    if (sb.Length > 65536) return;
                }
                string ilkSatir = sb.ToString().Split('\n')[0];
                string[] parca = ilkSatir.Split(' ');
                string yol = parca.Length > 1 ? parca[1] : "/";
                // Komutlar yalnızca kendi sayfamızdan gelir; başka sitelerin istekleri yok sayılır.
                bool ayniKaynak = sb.ToString().IndexOf("\r\nSec-Fetch-Site: same-origin", StringComparison.OrdinalIgnoreCase) >= 0;

                if (yol.StartsWith("/pencere?"))
                {
                    string komut = Sorgu(yol, "k"), pencereBasligi = Sorgu(yol, "t");
                    bool tamEkranda = Sorgu(yol, "f") == "1";
                    byte[] cevap = Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
                    ag.Write(cevap, 0, cevap.Length); ag.Flush();
                    try { if (ayniKaynak) PencereKomutu(komut, pencereBasligi, tamEkranda); } catch { }
                    return;
                }
                if (yol.StartsWith("/guncelle?"))
                {
                    bool tamam = ayniKaynak && sb.ToString().IndexOf("\r\nHost: 127.0.0.1:", StringComparison.OrdinalIgnoreCase) >= 0;
                    string durum = tamam ? Guncelle(Sorgu(yol, "u"), Sorgu(yol, "sha")) : "hata: Geçersiz istek.";
                    bool hazir = durum == "ok";
                    byte[] govde = Encoding.UTF8.GetBytes(durum);
                    string cevapBasligi = "HTTP/1.1 " + (hazir ? "200 OK" : "500 Internal Server Error") + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + govde.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                    byte[] cevap = Encoding.ASCII.GetBytes(cevapBasligi);
                    ag.Write(cevap, 0, cevap.Length); ag.Write(govde, 0, govde.Length); ag.Flush();
                    if (hazir) { Thread.Sleep(1200); YenidenBaslat(); }
                    return;
                }
                bool adrGecerli = yol == "/" || yol.StartsWith("/?") || yol == "/index.html";
                byte[] icerik = adrGecerli ? sayfa : new byte[0];
                string baslik = adrGecerli
                    ? "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Encoding: gzip\r\n"
                    : "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\n";
                baslik += "Content-Length: " + icerik.Length + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
                byte[] gonder = Encoding.ASCII.GetBytes(baslik);
                ag.Write(gonder, 0, gonder.Length);
                if (ilkSatir.StartsWith("GET")) ag.Write(icerik, 0, icerik.Length);
                ag.Flush();
            }
        }
        catch { }
    }
}
