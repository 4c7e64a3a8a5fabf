/*
 * Polls local fixed and removable drives for a root-level capsule.json that verifies against
 * capsule.sig under the embedded RSA public key, and launches the executable that the verified
 * JSON names. Polling runs on a pool thread and posts each launch to the UI thread through
 * Program.UIContext, so Main must set that context before this class is built. The active drive
 * and a running flag are shared by both threads and keep the same capsule from launching again
 * while it stays inserted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace CapsuleCollection
{
    /// <summary>
    /// Only ExecutablePath is read; System.Text.Json matches the key case-sensitively by default,
    /// and a missing key leaves it empty, which means nothing to launch.
    /// </summary>
    public class CapsuleConfig
    {
        public string ExecutablePath { get; set; } = string.Empty;
    }

    public class CapsuleContext : ApplicationContext
    {
        private readonly NotifyIcon _trayIcon;
        /// <summary>
        /// Set when a launch starts; cleared by the process Exited event, a launch exception, or
        /// removal of the active drive.
        /// </summary>
        private bool _isGameRunning = false;
        /// <summary>
        /// Root name of the drive last launched, e.g. "E:\"; that drive is skipped until it
        /// disappears.
        /// </summary>
        private string? _activeCapsuleDrive = null;
        private readonly string _publicKeyXml = "<RSAKeyValue><Modulus>rz2w3osR818MH+CBbjejTzi3mgGvRlBvZe8eNq1dVl61A5Mc0AxKvhWcQCW/SQPX+0gvV6p32h0PeCApFxnZeZy4WxLfl7/MHT4wj9w7P6FBj/t4I5dWEg+ooSErL2wv4cgHg8Ao4MdioybdbAcbU6R+yKcABoBvvFixadAf9FZQpoUtUJhIRPQqgCRbWYBz6pAUDKYtWClJeR/1cFMawV3sFpCZk3AUeShwazQqjvTFBX47ICpr6KmoiKxOJHIdFbQpPWMtW/KOaCk4tDTWysw4V6H9sAq/S9mfXMst2oGQiA3M2LdvjNAEia6g1bay0fAcvBSrDBmTxVxHBcOx8Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public CapsuleContext()
        {
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add("Capsule Collection", null, (s, e) => { }).Enabled = false;
            contextMenu.Items.Add("-");
            contextMenu.Items.Add("Exit", null, ExitApp);

            _trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Capsule Collection", ContextMenuStrip = contextMenu, Visible = true };
            // Fire-and-forget: the loop never returns and ends only with the process.
            _ = Task.Run(MonitorDrivesAsync);
        }

        private async Task MonitorDrivesAsync()
        {
            while (true)
            {
                await Task.Delay(1500);
                try
                {
                    DriveInfo[] drives = DriveInfo.GetDrives();
                    foreach (var drive in drives)
                    {
                        // Drives without media report not ready; network and optical drives are
                        // skipped.
                        if (drive.IsReady && (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable))
                        {
                            string jsonPath = Path.Combine(drive.RootDirectory.FullName, "capsule.json");
                            string sigPath = Path.Combine(drive.RootDirectory.FullName, "capsule.sig");

                            // The bytes that were verified are the ones parsed later, so the file
                            // is not read a second time after the check.
                            if (File.Exists(jsonPath) && File.Exists(sigPath) && ReadVerifiedCapsule(jsonPath, sigPath) is byte[] capsuleData)
                            {
                                // Break ends this pass at the first valid capsule, even when it is
                                // skipped.
                                if (_activeCapsuleDrive == drive.Name || _isGameRunning) break;

                                // Forms must be created on the UI thread; Post queues the work and
                                // returns at once, and nothing launches if UIContext is null.
                                Program.UIContext?.Post(_ =>
                                {
                                    BootScreen boot = new BootScreen();
                                    boot.Show();
                                    // Paints the boot screen before LaunchGame's synchronous start
                                    // blocks the UI thread.
                                    boot.Refresh();

                                    // Kept even if the launch then fails, so this drive is not
                                    // retried until removed.
                                    _activeCapsuleDrive = drive.Name;
                                    string exePath = GetExecutablePathFromData(capsuleData, drive.RootDirectory.FullName);

                                    LaunchGame(exePath, boot);
                                }, null);

                                break;
                            }
                        }
                    }

                    // A drive root such as "E:\" stops existing once the drive is unplugged;
                    // clearing both fields lets a reinserted capsule launch again.
                    if (_activeCapsuleDrive != null && !Directory.Exists(_activeCapsuleDrive))
                    {
                        _activeCapsuleDrive = null;
                        _isGameRunning = false;
                    }
                }
                catch { }
            }
        }

        private bool VerifyCapsule(string jsonFilePath, string sigFilePath)
        {
            return ReadVerifiedCapsule(jsonFilePath, sigFilePath) != null;
        }

        /// <summary>
        /// Returns the JSON bytes only for a valid PKCS#1 v1.5 SHA-256 signature over the whole
        /// file; any read, key or crypto error gives null.
        /// </summary>
        private byte[]? ReadVerifiedCapsule(string jsonFilePath, string sigFilePath)
        {
            try
            {
                byte[] data = File.ReadAllBytes(jsonFilePath);
                byte[] signature = File.ReadAllBytes(sigFilePath);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(_publicKeyXml);
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature) ? data : null;
                }
            }
            catch
            {
                return null;
            }
        }

        private string GetExecutablePathFromConfig(string jsonFilePath, string driveRoot)
        {
            try
            {
                return GetExecutablePathFromData(File.ReadAllBytes(jsonFilePath), driveRoot);
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Decodes UTF-8 (or per a byte-order mark) and joins the path to the root, e.g. "E:\" and
        /// "Games\run.exe" give "E:\Games\run.exe"; an absolute path replaces the root. Any parse
        /// failure gives an empty string.
        /// </summary>
        private string GetExecutablePathFromData(byte[] data, string driveRoot)
        {
            try
            {
                string json;
                using (var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8, true))
                {
                    json = reader.ReadToEnd();
                }
                var config = JsonSerializer.Deserialize<CapsuleConfig>(json);
                if (config != null && !string.IsNullOrEmpty(config.ExecutablePath))
                {
                    return Path.Combine(driveRoot, config.ExecutablePath);
                }
            }
            catch { }
            return string.Empty;
        }

        private void LaunchGame(string exePath, BootScreen bootScreen)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                bootScreen.Close();
                return;
            }

            try
            {
                _isGameRunning = true;

                EventHandler exitHandler = (s, e) =>
                {
                    _isGameRunning = false;
                };

                // Matches by file name only, so a running "run" process blocks "E:\Games\run.exe".
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)).Length > 0)
                {
                    bootScreen.Close();
                    return;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                    UseShellExecute = true
                };

                Process? process = Process.Start(startInfo);

                if (process != null)
                {
                    // Exited fires only with this set, on a pool thread.
                    process.EnableRaisingEvents = true;
                    process.Exited += exitHandler;
                }

                // Waits off the UI thread: 2 s, then up to 100 checks of 100 ms, so the boot
                // screen stays at most about 12 s.
                _ = Task.Run(() =>
                {
                    Thread.Sleep(2000);
                    try
                    {
                        if (process != null)
                        {
                            for (int i = 0; i < 100 && process.MainWindowHandle == IntPtr.Zero; i++)
                            {
                                Thread.Sleep(100);
                                // MainWindowHandle is cached; Refresh makes the next check see a
                                // newly created window.
                                process.Refresh();
                            }
                        }
                    }
                    catch { }

                    // The form must be closed on the UI thread that created it.
                    Program.UIContext?.Post(_ =>
                    {
                        try
                        {
                            bootScreen.Close();
                        }
                        catch { }
                    }, null);
                });
            }
            catch (Exception ex)
            {
                bootScreen.Close();
                MessageBox.Show("Failed to launch Capsule: " + ex.Message, "Capsule Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _isGameRunning = false;
            }
        }

        private void ExitApp(object sender, EventArgs e)
        {
            // Hiding first removes the icon from the notification area at once.
            _trayIcon.Visible = false;
            Application.Exit();
        }
    }
}
