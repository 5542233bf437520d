using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LorviNex.Shared
{
    // Dosya gönderme/alma için ortak yardımcılar. Hem gönderici hem alıcı aynı SHA-256 fonksiyonunu
    // kullanır; böylece hedef tarafı dosyayı yeniden açıp hash'lerken gönderilen dosyayla uyuşur.
    public static class FileTransferHelper
    {
        // Son '\\' veya '/' ayırıcısına kadar olan yol kısmını atar, ardından
        // Path.GetInvalidFileNameChars içindeki geçersiz karakterleri '_' ile değiştirir.
        public static string SanitizeFileName(string rawName)
        {
            // "..\cmd.exe" gibi traversal'lı girdi cmd.exe'ye iner. Path.GetFileName yolda geçersiz
            // karakterlerde .NET Framework'te hata attığı için yol elle ayrılır.
            string name = rawName ?? string.Empty;
            name = name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1).Trim();
            // Trim runs before this check, so a whitespace-only name also gets the default.
            if (string.IsNullOrEmpty(name))
            {
                name = "dosya.bin";
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                bool isInvalid = false;
                for (int k = 0; k < invalid.Length; k++)
                {
                    if (ch == invalid[k])
                    {
                        isInvalid = true;
                        break;
                    }
                }
                // Each invalid character becomes exactly one '_', so the length is kept: "a*b.txt"
                // becomes "a_b.txt".
                sb.Append(isInvalid ? '_' : ch);
            }
            return sb.ToString();
        }

        // Aynı ada ait dosya varsa "ad (1).uzantı", "ad (2).uzantı" şeklinde benzersiz yol üretir.
        public static string GetUniqueFilePath(string directory, string fileName)
        {
            string safe = SanitizeFileName(fileName);
            string candidate = Path.Combine(directory, safe);
            if (!File.Exists(candidate))
            {
                return candidate;
            }

            string baseName = Path.GetFileNameWithoutExtension(safe);
            string ext = Path.GetExtension(safe);
            // "rapor.pdf" is tried as "rapor (1).pdf", then "rapor (2).pdf", and so on up to "
            // (9999)".
            for (int i = 1; i < 10000; i++)
            {
                string next = Path.Combine(directory, baseName + " (" + i.ToString() + ")" + ext);
                if (!File.Exists(next))
                {
                    return next;
                }
            }

            // Reached only when all 9,999 numbered names exist. The name then gets a 6-hex-digit
            // random suffix, and that name is not checked for existence.
            return Path.Combine(directory, baseName + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ext);
        }

        public static string ComputeFileSha256Hex(string filePath)
        {
            // FileShare.Read lets other readers open the file while it is hashed but keeps writers
            // out. The stream uses a 64 KB read buffer.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            {
                byte[] hash = sha.ComputeHash(fs);
                // A SHA-256 digest is 32 bytes, so the result is 64 characters. "x2" makes them
                // lowercase, so a case-sensitive compare needs the same form on both sides.
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
