/*
 * Holds application-wide settings as static Setting objects, each built from a name and a default
 * value. The proxy password is stored only in encrypted form, protected with Windows data
 * protection for the current user, and is decrypted on each read.
 */
using System.Security.Cryptography;
using System.Text;
using Common;

namespace ArticleRatings
{
    class Glob
    {
        public static readonly Setting SelectedUserId = new Setting("SelectedUserIndex", -1);
        static readonly Setting HideDuplicatesSetting = new Setting("HideDuplicates", false);
        public static bool HideDuplicates {
            get {
                return HideDuplicatesSetting.Bool;
            }
            set {
                HideDuplicatesSetting.Set(value);
            }
        }
        public static readonly Setting PlaySounds = new Setting("PlaySounds", false);
        public static readonly Setting ProxyAddress = new Setting("ProxyAddress", string.Empty);
        public static readonly Setting ProxyUsername = new Setting("ProxyUsername", string.Empty);
        static readonly byte[] sEmpty = new byte[] { };
        /// <summary>
        /// Extra entropy given to both Protect and Unprotect, so the same bytes must be used to
        /// read any stored password back.
        /// </summary>
        static readonly byte[] sEntropy = Encoding.Unicode.GetBytes("hello, world");
        static readonly Setting ProxyPasswordEncrypted = new Setting("ProxyPassword", sEmpty);
        public static string ProxyPassword {
            get {
                try {
                    byte[] encrypted = ProxyPasswordEncrypted.Binary;
                    if (encrypted == null || encrypted.Length == 0)
                        return string.Empty;
                    return Encoding.Unicode.GetString(ProtectedData.Unprotect(encrypted, sEntropy, DataProtectionScope.CurrentUser));
                }
                catch {
                    return string.Empty;
                }
            }
            set {
                byte[] encrypted = null;
                if (!string.IsNullOrEmpty(value))
                    encrypted = ProtectedData.Protect(Encoding.Unicode.GetBytes(value), sEntropy, DataProtectionScope.CurrentUser);
                // An empty array stands for no password, and the getter maps it back to an empty
                // string.
                ProxyPasswordEncrypted.Set(encrypted ?? sEmpty);
            }
        }
    }
}
