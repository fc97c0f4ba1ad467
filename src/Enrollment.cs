/*
 * Unlike the capture dialog, it has no OnFormClosed override, so closing it changes no reader
 * state here. _sender must be set before the dialog is shown, since OnLoad calls it. An exception
 * from StartEnrollment is shown in the label and leaves the dialog open.
 */
using System;
using System.Windows.Forms;

namespace freader
{
    // Dialog of reader.Enrollment(): starts the enrollment on Load; Enrollment() closes the reader.
    public class Enrollment : Form
    {
        public reader _sender;
        private Label _message = new Label { Dock = DockStyle.Fill, Text = "Coloque el mismo dedo en el lector cuatro veces." };

        public Enrollment()
        {
            Button close = new Button { Text = "Cerrar", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _message, close });
            CancelButton = close;
            Text = "Matricular huella";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try { _sender.StartEnrollment(); }
            catch (Exception ex) { _message.Text = ex.Message; }
        }
    }
}
