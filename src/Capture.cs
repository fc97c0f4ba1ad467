/*
 * A WinForms dialog whose reader, _sender, must be set before it is shown, because both overrides
 * call it. An exception from StartCapture only changes the label and leaves the dialog open for
 * the user. Closing it cancels with the OnCaptured handler in every case.
 */
using System;
using System.Windows.Forms;

namespace freader
{
    // Dialog of reader.Capture(): starts the capture on Load and ends it when closed.
    public class Capture : Form
    {
        public reader _sender;
        private Label _message = new Label { Dock = DockStyle.Fill, Text = "Coloque el dedo en el lector." };

        public Capture()
        {
            Button close = new Button { Text = "Cerrar", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _message, close });
            // Escape closes the dialog as Cerrar does.
            CancelButton = close;
            Text = "Captura de huella";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try { _sender.StartCapture(); }
            catch (Exception ex) { _message.Text = ex.Message; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _sender.CancelCaptureAndCloseReader(_sender.OnCaptured);
            base.OnFormClosed(e);
        }
    }
}
