/*
 * Checks the startup pieces: Main's exit when a named global mutex is already held, the splash
 * form's image or fallback label and its self-closing, and the boot screen's layout. Main is
 * reached by reflection and run on an STA background thread, so a hang shows as a failed Join
 * instead of a blocked test run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CapsuleCollection.Tests
{
    public class StartupTests
    {
        private static readonly string SplashPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "splash.png");

        [Fact]
        public void MainReturnsAtOnceWhileAnotherCopyHoldsTheMutex()
        {
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                var holder = new Thread(() =>
                {
                    // A mutex belongs to the thread that owns it, so a separate thread takes it
                    // and later releases it.
                    using (var mutex = new Mutex(true, "Global\\CapsuleCollection_Mutex"))
                    {
                        held.Set();
                        release.Wait();
                        mutex.ReleaseMutex();
                    }
                });
                holder.Start();
                held.Wait();

                MethodInfo main = Support.Program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
                // The thread is a background thread so a Main that never returns cannot keep the
                // process alive, and it is STA as Windows Forms needs.
                var copy = new Thread(() => main.Invoke(null, null)) { IsBackground = true };
                copy.SetApartmentState(ApartmentState.STA);
                copy.Start();

                // The splash alone would hold Main for 3 s.
                Assert.True(copy.Join(2000));
                release.Set();
                holder.Join();
            }
        }

        [Fact]
        public void SplashShowsImageOrFallbackLabelAndClosesItself()
        {
            using (var splash = new SplashForm(SplashPath))
            {
                Assert.NotNull(splash.Controls.OfType<PictureBox>().Single().Image);
                Assert.Empty(splash.Controls.OfType<Label>());
            }

            Stopwatch watch = Stopwatch.StartNew();
            // A path under a file name cannot exist, so the image load fails and the label
            // appears; 300 is how long ShowDialog is expected to stay open before the splash
            // closes itself.
            using (var splash = new SplashForm(Path.Combine(SplashPath, "missing.png"), 300))
            // Closes a splash that would not close itself, so the test fails rather than hangs.
            using (new System.Threading.Timer(_ => splash.BeginInvoke(new Action(splash.Close)), null, 5000, Timeout.Infinite))
            {
                splash.ShowDialog();
                Assert.Equal("Capsule Collection Loading...", splash.Controls.OfType<Label>().Single().Text);
            }
            // The lower bound matches the 300 passed in, and the upper bound stays below the 5000
            // ms guard.
            Assert.InRange(watch.ElapsedMilliseconds, 300, 2500);
        }

        [Fact]
        public void BootScreenCoversTheVirtualScreenWithPictureCentredOnPrimary()
        {
            using (var boot = new BootScreen())
            {
                Assert.Equal(SystemInformation.VirtualScreen, boot.Bounds);

                PictureBox picture = boot.Controls.OfType<PictureBox>().Single();
                Assert.NotNull(picture.Image);
                Rectangle primary = Screen.PrimaryScreen.Bounds;
                // A screen coordinate is the form origin plus the picture offset plus half its
                // size: with the virtual screen at -1920, the picture at 2560 and 640 wide, that
                // gives 960, the centre of a 1920-wide primary screen at 0.
                int centreX = boot.Left + picture.Left + picture.Width / 2;
                int centreY = boot.Top + picture.Top + picture.Height / 2;
                // A margin of one pixel allows for rounding when halving odd sizes.
                Assert.InRange(centreX, primary.Left + primary.Width / 2 - 1, primary.Left + primary.Width / 2 + 1);
                Assert.InRange(centreY, primary.Top + primary.Height / 2 - 1, primary.Top + primary.Height / 2 + 1);
            }
        }
    }
}
