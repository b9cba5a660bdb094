/*
 * A small window that passes the text and key typed into its two upper boxes to rocco.TurtleIn
 * when Encrypt is clicked, or to rocco.TurtleOut when Decrypt is clicked, and shows what comes
 * back in the read-only bottom box.
 */
using System;
using System.Windows.Forms;

namespace SetLicense
{
    public class SetLicense : Form
    {
        public SetLicense()
        {
            InitializeComponent();
        }

        private void encryptButton_Click(object sender, EventArgs e)
        {
            resultTextBox.Text = rocco.TurtleIn(textTextBox.Text, keyTextBox.Text);
        }

        private void decryptButton_Click(object sender, EventArgs e)
        {
            try
            {
                // If TurtleOut throws, the assignment never happens, so the result box keeps
                // whatever it showed before.
                resultTextBox.Text = rocco.TurtleOut(textTextBox.Text, keyTextBox.Text);
            }
            catch (Exception ex)
            {
                // text that is not Base64, or a wrong key; the window stays open
                MessageBox.Show(ex.Message, "SetLicense");
            }
        }

        #region Component Designer generated code

        private TextBox textTextBox;
        private TextBox keyTextBox;
        private Button encryptButton;
        private Button decryptButton;
        private TextBox resultTextBox;

        private void InitializeComponent()
        {
            this.textTextBox = new global::System.Windows.Forms.TextBox();
            this.keyTextBox = new global::System.Windows.Forms.TextBox();
            this.encryptButton = new global::System.Windows.Forms.Button();
            this.decryptButton = new global::System.Windows.Forms.Button();
            this.resultTextBox = new global::System.Windows.Forms.TextBox();
            // 
            // textTextBox
            // 
            this.textTextBox.Location = new global::System.Drawing.Point(12, 12);
            this.textTextBox.Name = "textTextBox";
            this.textTextBox.Size = new global::System.Drawing.Size(360, 20);
            // 
            // keyTextBox
            // 
            this.keyTextBox.Location = new global::System.Drawing.Point(12, 38);
            this.keyTextBox.Name = "keyTextBox";
            this.keyTextBox.Size = new global::System.Drawing.Size(360, 20);
            // 
            // encryptButton
            // 
            this.encryptButton.Location = new global::System.Drawing.Point(12, 64);
            this.encryptButton.Name = "encryptButton";
            this.encryptButton.Text = "Encrypt";
            this.encryptButton.Click += new global::System.EventHandler(this.encryptButton_Click);
            // 
            // decryptButton
            // 
            this.decryptButton.Location = new global::System.Drawing.Point(93, 64);
            this.decryptButton.Name = "decryptButton";
            this.decryptButton.Text = "Decrypt";
            this.decryptButton.Click += new global::System.EventHandler(this.decryptButton_Click);
            // 
            // resultTextBox
            // 
            this.resultTextBox.Location = new global::System.Drawing.Point(12, 93);
            this.resultTextBox.Name = "resultTextBox";
            this.resultTextBox.ReadOnly = true;
            this.resultTextBox.Size = new global::System.Drawing.Size(360, 20);
            // 
            // SetLicense
            // 
            this.ClientSize = new global::System.Drawing.Size(384, 125);
            this.Controls.AddRange(new global::System.Windows.Forms.Control[] {
            this.textTextBox,
            this.keyTextBox,
            this.encryptButton,
            this.decryptButton,
            this.resultTextBox});
            this.Name = "SetLicense";
            this.Text = "SetLicense";
        }

        #endregion
    }
}
