/*
 * Changes the sound and proxy options and checks that they read back. It also checks that the
 * proxy password under HKCU\Software\ArticleRatings is stored as bytes whose UTF-16 text does not
 * contain the plain password. The original values are put back in finally.
 */
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ArticleRatings.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Opens the key read-only and returns the raw registry value, so the test sees what is
        /// stored rather than what Glob.ProxyPassword decodes.
        /// </summary>
        static object StoredPassword()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\ArticleRatings"))
                return key.GetValue("ProxyPassword");
        }

        [Fact]
        public void OptionsReadBackAndThePasswordIsStoredEncrypted()
        {
            bool playSounds = Glob.PlaySounds.Bool;
            string address = Glob.ProxyAddress.String;
            string username = Glob.ProxyUsername.String;
            string password = Glob.ProxyPassword;
            try
            {
                // Setting the inverse makes sure the value changes, whatever it was before.
                Glob.PlaySounds.Set(!playSounds);
                Glob.ProxyAddress.Set("http://proxy.example:8080/");
                Glob.ProxyUsername.Set("jane");
                Glob.ProxyPassword = "s3cret";

                Assert.Equal(!playSounds, Glob.PlaySounds.Bool);
                Assert.Equal("http://proxy.example:8080/", Glob.ProxyAddress.String);
                Assert.Equal("jane", Glob.ProxyUsername.String);
                Assert.Equal("s3cret", Glob.ProxyPassword);
                byte[] stored = Assert.IsType<byte[]>(StoredPassword());
                Assert.DoesNotContain("s3cret", Encoding.Unicode.GetString(stored));

                // An empty password must round-trip as well.
                Glob.ProxyPassword = string.Empty;
                Assert.Equal(string.Empty, Glob.ProxyPassword);
            }
            finally
            {
                Glob.PlaySounds.Set(playSounds);
                Glob.ProxyAddress.Set(address);
                Glob.ProxyUsername.Set(username);
                Glob.ProxyPassword = password;
            }
        }
    }
}
