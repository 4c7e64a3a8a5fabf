using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Full-screen black cover shown while a verified capsule's game starts; it spans the whole virtual
/// desktop so every monitor is covered.
/// </summary>
public class BootScreen : Form
{
    private PictureBox _pictureBox;

    public BootScreen()
    {
        this.FormBorderStyle = FormBorderStyle.None;
        this.StartPosition = FormStartPosition.Manual;
        this.Bounds = SystemInformation.VirtualScreen;
        this.ShowInTaskbar = false;
        this.TopMost = true;
        this.BackColor = Color.Black;
        this.TransparencyKey = Color.Empty;

        _pictureBox = new PictureBox
        {
            Width = 450,
            Height = 250,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Black
        };

        Rectangle screen = Screen.PrimaryScreen.Bounds;
        // Centred on the primary screen, not on the form. The picture's position is in the form's
        // coordinates, whose origin is the virtual screen's; that origin is negative when monitors
        // sit left of or above the primary, so it is taken off.
        _pictureBox.Left = screen.Left - this.Left + (screen.Width - _pictureBox.Width) / 2;
        _pictureBox.Top = screen.Top - this.Top + (screen.Height - _pictureBox.Height) / 2;

        string bootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "splash.png");
        if (File.Exists(bootPath))
        {
            _pictureBox.Image = Image.FromFile(bootPath);
        }

        this.Controls.Add(_pictureBox);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The image is disposed here because the PictureBox does not own it.
            _pictureBox?.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
