/*
 * Checks that the SetLicense form round-trips text: encrypting with a key must change the text,
 * and decrypting that result with the same key must restore it.
 */
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class SetLicenseTests
    {
        [Fact]
        public void DecryptOfWhatEncryptShowsGivesTheTextBack()
        {
            using (var form = new SetLicense.SetLicense())
            {
                // Show is needed because PerformClick only raises Click on a button that can be
                // selected, which requires a visible form.
                form.Show();
                form.Controls["textTextBox"].Text = "Monitor Reset";
                form.Controls["keyTextBox"].Text = "test key";
                ((Button)form.Controls["encryptButton"]).PerformClick();
                string encrypted = form.Controls["resultTextBox"].Text;
                Assert.NotEqual("Monitor Reset", encrypted);

                // The key box still holds "test key", so decryption uses the same key as
                // encryption.
                form.Controls["textTextBox"].Text = encrypted;
                ((Button)form.Controls["decryptButton"]).PerformClick();
                Assert.Equal("Monitor Reset", form.Controls["resultTextBox"].Text);
            }
        }
    }
}
