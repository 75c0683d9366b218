/*
 * Drives MainForm and the AlneTro.exe program against the shared release server. Publish puts the
 * client executable from the test output folder into the release. Open shows a form and pumps
 * messages until OnTick enables the button, which happens once the update is Done or Failed.
 * Capture renders the client area to a bitmap for pixel checks. The cases cover starting the
 * executable, launching the client with JOGAR, failure with retry, hiding unconfigured footer
 * links and the moving sparks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static AlneTro.Tests.ServerFixture;

namespace AlneTro.Tests
{
    [Collection("servidor")]
    public class WindowTests
    {
        private readonly ServerFixture fx;
        /// <summary>
        /// The test output folder, from which Tibia.exe and AlneTro.exe are copied.
        /// </summary>
        private readonly string bin = AppDomain.CurrentDomain.BaseDirectory;

        public WindowTests(ServerFixture fx)
        {
            this.fx = fx;
        }

        // Publica a release com o cliente substituto Tibia.exe.
        private void Publish()
        {
            // Release(true) empties the release first, so Tibia.exe becomes its only asset.
            File.Copy(Path.Combine(bin, "Tibia.exe"), Path.Combine(fx.Release(true), "Tibia.exe"));
        }

        // Mostra a janela e espera o botao principal ser liberado.
        private static Button Open(MainForm form)
        {
            form.Show();
            // MainForm adds its button before any link, so index 0 is the button.
            Button button = (Button)form.Controls[0];
            Wait(delegate { return button.Enabled; });
            return button;
        }

        private static Bitmap Capture(Form form)
        {
            Bitmap bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
            form.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
            return bmp;
        }

        [Fact]
        public void Inicio_AlneTroExe_AbreEAtualizaSuaPasta()
        {
            Publish();
            string dir = fx.NewFolder();
            // The fresh folder holds only the executable, so the test passes only when the started
            // process downloads Tibia.exe next to itself. The child inherits ALNETRO_API from this
            // process's environment.
            File.Copy(Path.Combine(bin, "AlneTro.exe"), Path.Combine(dir, "AlneTro.exe"));
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "AlneTro.exe"));
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                // The process is killed in finally so its window does not outlive the test, even
                // when Wait fails.
                try { Wait(delegate { return File.Exists(Path.Combine(dir, "Tibia.exe")); }); }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void Jogar_AposAtualizar_AbreOClienteEFecha()
        {
            Publish();
            string dir = fx.NewFolder();
            MainForm form = new MainForm(dir);
            Button button = Open(form);
            Assert.Equal("JOGAR", button.Text);

            button.PerformClick();
            // PerformClick runs the handler synchronously, and closing a form opened with Show
            // disposes it. IsDisposed is therefore already true here if Config.CloseOnLaunch is
            // set.
            Assert.True(form.IsDisposed);
            // The client runs as a separate process, so its log appears some time later.
            Wait(delegate { return File.Exists(Path.Combine(dir, "client.log")); });
            // The client writes its working directory and its arguments separated by a tab.
            // Matching dir shows that MainForm started it in the install folder with ClientArgs.
            Assert.Equal(dir + "\t" + Config.ClientArgs, Read(dir, "client.log").TrimEnd('\r', '\n'));
        }

        [Fact]
        public void Falha_MostraOErro_ETentarNovamenteAtualiza()
        {
            fx.Release(false);
            using (MainForm form = new MainForm(fx.NewFolder()))
            {
                Button button = Open(form);
                // With no release, the update fails and the button offers a retry.
                Assert.Equal("TENTAR NOVAMENTE", button.Text);
                Bitmap shot = Capture(form);
                bool red = false;   // a mensagem de erro, em vermelho
                // Scans the error rectangle, x 40 to 599 and y 240 to 279, for a reddish pixel (R
                // above 200, G below 140), such as the Tomato text produces.
                for (int y = 240; y < 280; y++)
                    for (int x = 40; x < 600; x++)
                        red |= shot.GetPixel(x, y).R > 200 && shot.GetPixel(x, y).G < 140;
                Assert.True(red);

                Publish();
                // The click disables the button and restarts the update; the button is enabled
                // again, showing JOGAR, once the new release is installed.
                button.PerformClick();
                Wait(delegate { return button.Enabled; });
                Assert.Equal("JOGAR", button.Text);
            }
        }

        [Fact]
        public void Rodape_SoMostraOsLinksConfigurados()
        {
            FieldInfo site = typeof(Config).GetField("SiteUrl");
            // Sets the static field through reflection and puts an empty value back in finally, so
            // later tests see no Site link.
            site.SetValue(null, "https://exemplo.invalid/");
            try
            {
                using (MainForm form = new MainForm(fx.NewFolder()))
                {
                    // The form is never shown here, so no update or timer runs, and Controls holds
                    // only what the constructor added.
                    Assert.Equal(2, form.Controls.Count);   // o botao e o Site; o Discord vazio fica oculto
                    Assert.Equal("Site", form.Controls[1].Text);
                }
            }
            finally
            {
                site.SetValue(null, "");
            }
        }

        [Fact]
        public void Fagulhas_AnimamOFundo()
        {
            // A missing release makes the update fail quickly, so Open returns without any
            // download.
            fx.Release(false);
            using (MainForm form = new MainForm(fx.NewFolder()))
            {
                Open(form);
                Bitmap before = Capture(form);
                DateTime until = DateTime.UtcNow.AddMilliseconds(300);
                // Waiting 300 ms while pumping messages lets about ten 30 ms ticks run.
                Wait(delegate { return DateTime.UtcNow > until; });
                Bitmap after = Capture(form);

                // faixa de baixo, sem texto: ha pontos claros e quentes, e eles se movem
                bool bright = false, moved = false;
                // In the bottom band from y 360, a warm pixel has red above 120 and at least 31
                // more red than blue. Any pixel that differs between the two captures counts as
                // movement.
                for (int y = 360; y < 400; y++)
                    for (int x = 0; x < 640; x++)
                    {
                        Color c = before.GetPixel(x, y);
                        bright |= c.R > 120 && c.R > c.B + 30;
                        moved |= c != after.GetPixel(x, y);
                    }
                Assert.True(bright && moved);
            }
        }
    }
}
