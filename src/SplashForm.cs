using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Small centred splash that closes itself after durationMs; a missing image file shows a text
/// label instead.
/// </summary>
public class SplashForm : Form
{
    private System.Windows.Forms.Timer _closeTimer;
    private Image? _image;

    public SplashForm(string imagePath, int durationMs = 10000)
    {
        this.FormBorderStyle = FormBorderStyle.None;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.ShowInTaskbar = false;
        this.TopMost = true;
        this.Width = 450;
        this.Height = 250;
        this.BackColor = Color.Black;

        PictureBox pb = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Black
        };

        if (File.Exists(imagePath))
        {
            // No 'using' block: the PictureBox shows it until the form is disposed, which disposes it.
            _image = Image.FromFile(imagePath);
            pb.Image = _image;
        }
        else
        {
            // Fallback if image is missing
            Label lbl = new Label
            {
                Text = "Capsule Collection Loading...",
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };
            this.Controls.Add(lbl);
        }

        // Added after the label, so the label sits on top in z-order and the empty PictureBox
        // stays behind it.
        this.Controls.Add(pb);

        _closeTimer = new System.Windows.Forms.Timer();
        // Timer.Interval must be positive; a zero or negative durationMs throws here.
        _closeTimer.Interval = durationMs;
        _closeTimer.Tick += (s, e) =>
        {
            // Stopped before Close so the tick cannot fire again while the form is closing.
            _closeTimer.Stop();
            this.Close();
        };
        _closeTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        // Dispose the timer and call the base class
        if (disposing && _closeTimer != null)
        {
            // The PictureBox does not own its image, so it is disposed here.
            _image?.Dispose();
            _closeTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
