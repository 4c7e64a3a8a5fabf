/*
 * Drives the program's tray context through reflection, calling private members such as
 * ReadVerifiedCapsule, GetExecutablePathFromData and LaunchGame and reading fields such as
 * _trayIcon and _isGameRunning. Each test gets a fresh context and a unique temp folder; Dispose
 * hides the icon and deletes the folder. The launch tests write small shell scripts as games, so
 * they need /bin/sh, /bin/sleep and chmod. They pump messages with Support.PumpUntil so that work
 * posted to Program.UIContext and the boot screen's timing can run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CapsuleCollection.Tests
{
    public class CapsuleContextTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own context and tray icon.
        /// </summary>
        private readonly CapsuleContext _context = new CapsuleContext();
        private readonly NotifyIcon _trayIcon;
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every run gets its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "capsule-" + Guid.NewGuid().ToString("N"));

        public CapsuleContextTests()
        {
            _trayIcon = Support.Get<NotifyIcon>(_context, "_trayIcon");
            Directory.CreateDirectory(_folder);
            // The launch posts its UI work here, as Main captures it for the program.
            Support.Program.GetField("UIContext")!.SetValue(null, new WindowsFormsSynchronizationContext());
        }

        public void Dispose()
        {
            // A NotifyIcon left visible for the finalizer crashes Mono's X11 driver at exit.
            _trayIcon.Visible = false;
            // Passing true removes the scripts and any files they wrote along with the folder.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void TrayMenuHasGreyedTitleAndExitThatHidesTheIcon()
        {
            Assert.True(_trayIcon.Visible);
            ToolStripItemCollection items = _trayIcon.ContextMenuStrip.Items;
            // A separator's Text is empty, which is why the middle entry is expected as "".
            Assert.Equal(new[] { "Capsule Collection", "", "Exit" }, items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.False(items[0].Enabled);
            Assert.IsType<ToolStripSeparator>(items[1]);

            // PerformClick runs the Exit handler synchronously, so the icon's visibility can be
            // checked at once.
            items[2].PerformClick();
            Assert.False(_trayIcon.Visible);
        }

        [Fact]
        public void CapsuleCheckRefusesOtherKeyGarbageAndMissingSignature()
        {
            string json = Path.Combine(_folder, "capsule.json");
            string sig = Path.Combine(_folder, "capsule.sig");
            File.WriteAllText(json, "{\"ExecutablePath\":\"game.exe\"}");

            // A valid SHA-256 signature over the exact file bytes, but from an unrelated 2048-bit
            // key; with the garbage and missing-file cases below, each must give null rather than
            // throw.
            using (var otherKey = new RSACryptoServiceProvider(2048))
            {
                File.WriteAllBytes(sig, otherKey.SignData(File.ReadAllBytes(json), CryptoConfig.MapNameToOID("SHA256")));
            }
            Assert.Null(Support.Call(_context, "ReadVerifiedCapsule", json, sig));

            File.WriteAllBytes(sig, Encoding.ASCII.GetBytes("not a signature"));
            Assert.Null(Support.Call(_context, "ReadVerifiedCapsule", json, sig));

            File.Delete(sig);
            Assert.Null(Support.Call(_context, "ReadVerifiedCapsule", json, sig));
        }

        [Fact]
        public void ManifestGivesTheExecutablePath()
        {
            string root = Path.GetPathRoot(_folder)!;
            // The root of the temp folder, such as "/" on Unix, is the base that relative manifest
            // paths are resolved against.
            string Read(byte[] data) => (string)Support.Call(_context, "GetExecutablePathFromData", data, root)!;
            string Manifest(string path) => "{\"ExecutablePath\":\"" + path + "\"}";

            Assert.Equal(Path.Combine(root, "Games", "game.exe"), Read(Encoding.UTF8.GetBytes(Manifest("Games/game.exe"))));
            // A rooted path comes back unchanged instead of being combined with the root.
            Assert.Equal("/opt/game.exe", Read(Encoding.UTF8.GetBytes(Manifest("/opt/game.exe"))));
            // The UTF-8 and UTF-16 little-endian byte order marks must be skipped so the JSON
            // still parses.
            Assert.Equal(Path.Combine(root, "game.exe"), Read(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(Manifest("game.exe"))).ToArray()));
            Assert.Equal(Path.Combine(root, "game.exe"), Read(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(Manifest("game.exe"))).ToArray()));
            Assert.Equal(string.Empty, Read(Encoding.UTF8.GetBytes(Manifest(""))));
            // Truncated JSON yields an empty string, the same as an empty ExecutablePath, rather
            // than an exception.
            Assert.Equal(string.Empty, Read(Encoding.UTF8.GetBytes("{\"ExecutablePath\":")));
        }

        [Fact]
        public void LaunchOfMissingGameClosesBootScreen()
        {
            var boot = new BootScreen();
            boot.Show();
            // With no file to start, LaunchGame must itself dispose the boot screen and leave
            // _isGameRunning false.
            Support.Call(_context, "LaunchGame", Path.Combine(_folder, "missing.exe"), boot);
            Assert.True(boot.IsDisposed);
            Assert.False(Support.Get<bool>(_context, "_isGameRunning"));
        }

        [Fact]
        public void LaunchStartsGameInItsFolderAndTracksItUntilExit()
        {
            // The game outlives the boot screen, which closes after about 12 s under Mono.
            string game = WriteGame("game", "pwd > started.txt\nsleep 14\n");
            var boot = new BootScreen();
            boot.Show();

            Support.Call(_context, "LaunchGame", game, boot);
            // The flag is already set when LaunchGame returns, before the script has produced any
            // output.
            Assert.True(Support.Get<bool>(_context, "_isGameRunning"));

            string started = Path.Combine(_folder, "started.txt");
            // The redirection creates the file before pwd writes to it, so the wait needs a
            // non-empty file.
            Assert.True(Support.PumpUntil(() => File.Exists(started) && new FileInfo(started).Length > 0, 5000));
            // The working directory printed by the script must equal the game's own folder.
            Assert.Equal(_folder, File.ReadAllText(started).Trim());

            // Under Mono no main window is seen, so the boot screen waits out its limit.
            Assert.True(Support.PumpUntil(() => boot.IsDisposed, 15000));
            Assert.True(Support.Get<bool>(_context, "_isGameRunning"));
            // The flag clears only after the 14 s sleep ends and the exit is seen.
            Assert.True(Support.PumpUntil(() => !Support.Get<bool>(_context, "_isGameRunning"), 5000));
        }

        [Fact]
        public void LaunchStartsNothingWhileGameOfThatNameRuns()
        {
            // A name made from TickCount modulo 100000 is unlikely to match any other process
            // already running.
            string name = "cc" + Environment.TickCount % 100000;
            string running = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "running")).FullName, name);
            // The copy runs under the game's name but from a different folder, so only a name
            // match can explain a refused launch.
            File.Copy("/bin/sleep", running);
            Chmod(running);
            string game = WriteGame(name, "touch started.txt\n");

            using (Process other = Process.Start(running, "10"))
            {
                var boot = new BootScreen();
                boot.Show();
                Support.Call(_context, "LaunchGame", game, boot);

                Assert.True(boot.IsDisposed);
                // The wait gives a launch that should not have happened time to create
                // started.txt.
                Thread.Sleep(1000);
                Assert.False(File.Exists(Path.Combine(_folder, "started.txt")));
                other.Kill();
            }
        }

        private string WriteGame(string name, string script)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllText(path, "#!/bin/sh\n" + script);
            Chmod(path);
            return path;
        }

        private static void Chmod(string path)
        {
            // The path is quoted against spaces, and WaitForExit makes sure the file is executable
            // before anything starts it.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }
    }
}
