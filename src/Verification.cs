using System;
using System.Text;
using System.Windows.Forms;

namespace freader
{
    // Dialog of reader.Verification(): verifies a new capture against the Base64 template
    // _sender.Huellab64 (the UTF-8 XML of an enrollment) and ends the capture when closed.
    public class Verification : Form
    {
        public reader _sender;
        private Label _message = new Label { Dock = DockStyle.Fill, Text = "Coloque el dedo en el lector para verificar." };

        public Verification()
        {
            Button close = new Button { Text = "Cerrar", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _message, close });
            CancelButton = close;
            Text = "Verificar huella";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try { _sender.StartVerification(Encoding.UTF8.GetString(Convert.FromBase64String(_sender.Huellab64))); }
            catch (Exception ex) { _message.Text = ex.Message; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _sender.CancelCaptureAndCloseReader(_sender.OnCapturedVerify);
            base.OnFormClosed(e);
        }
    }
}
