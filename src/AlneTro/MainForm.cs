/*
 * Runs the launcher window on top of an Updater that works on the folder given to the constructor.
 * The constructor builds the button, the footer links and 70 sparks, and prepares a 30 ms timer.
 * OnShown starts both the timer and the update. Each tick moves the sparks and the marquee, polls
 * the updater's Done and Failed flags to set the button's text and enabled state, and invalidates
 * the form. OnPaint then redraws everything from the updater's Status, Detail, Error,
 * Indeterminate and byte counters. A click either restarts a failed update or starts the game
 * client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace AlneTro
{
    /// <summary>
    /// Janela do launcher: fundo com fagulhas douradas, nome do servidor,
    /// estado da atualizacao com barra de progresso, o botao principal
    /// (JOGAR / TENTAR NOVAMENTE) e os links do rodape.
    /// </summary>
    internal class MainForm : Form
    {
        private static readonly Color DarkColor = Color.FromArgb(14, 10, 8);
        private static readonly Color GoldColor = Color.FromArgb(232, 182, 64);
        private static readonly Color PaleColor = Color.FromArgb(255, 236, 196);

        private readonly string baseDir;
        private readonly Updater updater;
        private readonly System.Windows.Forms.Timer timer;
        private readonly Button button;
        /// <summary>
        /// Sparks are reused rather than replaced: one that leaves the window or fades out is reset
        /// by Respawn, so the list keeps the 70 entries the constructor adds.
        /// </summary>
        private readonly List<Spark> sparks = new List<Spark>();
        private readonly Random random = new Random();
        private readonly Font titleFont = new Font("Segoe UI", 30f, FontStyle.Bold);
        private readonly Font textFont = new Font("Segoe UI", 10f);
        private float marquee;    // posicao da faixa da barra indeterminada (0..1)
        private int linkX = 16;   // proxima posicao livre do rodape

        public MainForm(string baseDir)
        {
            this.baseDir = baseDir;
            this.updater = new Updater(baseDir);

            Text = Config.ServerName;
            ClientSize = new Size(640, 400);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = DarkColor;
            // Double buffering draws each full repaint off screen first, which matters because
            // OnTick asks for a repaint every 30 ms.
            DoubleBuffered = true;

            button = new Button();
            button.Text = "JOGAR";
            // Starts disabled; only OnTick enables it, once the updater reports Done or Failed.
            button.Enabled = false;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = GoldColor;
            button.ForeColor = DarkColor;
            button.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            // The client area is fixed at 640 by 400, so positions are absolute: 200 + 240 / 2 =
            // 320 centres the button, which sits between the progress bar at y 286 and the footer
            // links at y 372.
            button.Bounds = new Rectangle(200, 310, 240, 44);
            button.Click += OnButtonClick;
            // Added before any link, so the button is always Controls[0], the index WindowTests
            // uses to find it.
            Controls.Add(button);

            AddLink("Site", Config.SiteUrl);
            AddLink("Discord", Config.DiscordUrl);

            for (int i = 0; i < 70; i++)
            {
                Spark s = new Spark();
                Respawn(s);
                // Respawn places a spark below the bottom edge. Overwriting Y with a height inside
                // the window and Life with a random value spreads the first frame's sparks over
                // the whole window and over different fade stages, instead of starting them all
                // together from the bottom.
                s.Y = random.Next(ClientSize.Height);
                s.Life = (float)random.NextDouble();
                sparks.Add(s);
            }

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 30;
            // The timer is only created here; OnShown starts it, so a form that is constructed but
            // never shown neither animates nor polls.
            timer.Tick += OnTick;
        }

        // -------------------------------------------------------------
        // Rodape: um link por endereco configurado; vazio fica oculto.
        // -------------------------------------------------------------
        private void AddLink(string text, string url)
        {
            // A null or empty address adds no label and leaves linkX where it was, so the next
            // configured link takes the free slot: with only DiscordUrl set, Discord is placed at
            // x 16.
            if (string.IsNullOrEmpty(url)) return;
            LinkLabel link = new LinkLabel();
            link.Text = text;
            link.AutoSize = true;
            link.Location = new Point(linkX, 372);
            link.LinkColor = GoldColor;
            link.ActiveLinkColor = PaleColor;
            link.BackColor = Color.Transparent;
            link.LinkClicked += delegate { Process.Start(url); };
            Controls.Add(link);
            // Labels are spaced 80 pixels apart: Site at x 16, Discord at x 96.
            linkX += 80;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The update starts on first display rather than in the constructor, so a form that is
            // built but never shown, as in the footer test, makes no request.
            timer.Start();
            updater.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the ticks, which would otherwise keep polling the updater and invalidating the
            // closed window.
            timer.Stop();
            base.OnFormClosed(e);
        }

        // -------------------------------------------------------------
        // Botao principal: JOGAR abre o cliente; apos falha, tenta de novo.
        // -------------------------------------------------------------
        private void OnButtonClick(object sender, EventArgs e)
        {
            // A failed update is retried from the same button. It is disabled at once so that a
            // second click cannot call Start again before OnTick re-enables it on the next Done or
            // Failed.
            if (updater.Failed)
            {
                button.Enabled = false;
                updater.Start();
                return;
            }
            // Reached only while the update has neither failed nor finished; no client is started
            // then.
            if (!updater.Done) return;

            try
            {
                // The client path is ClientExe under baseDir, and the working directory is baseDir
                // as well. With UseShellExecute false, the file is started directly as a process
                // with ClientArgs as its command line.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(baseDir, Config.ClientExe), Config.ClientArgs);
                psi.WorkingDirectory = baseDir;
                psi.UseShellExecute = false;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Any failure to start, such as a missing executable, is shown in a message box.
                // The method returns before Close, so the launcher stays open even when
                // CloseOnLaunch is set.
                MessageBox.Show(this, "Não foi possível abrir o jogo: " + ex.Message, Config.ServerName,
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (Config.CloseOnLaunch) Close();
        }

        // -------------------------------------------------------------
        // Animacao: move as fagulhas, le o estado do updater e redesenha.
        // -------------------------------------------------------------
        private void OnTick(object sender, EventArgs e)
        {
            foreach (Spark s in sparks)
            {
                // Per tick a spark rises Vy pixels (0.3 to 1.5), sways through Phase and loses
                // 0.003 of Life. A fresh spark therefore fades out after about 333 ticks, roughly
                // 10 s at 30 ms. It is reset sooner once it has risen wholly above the top edge (Y
                // < -R).
                s.Y -= s.Vy;
                s.Phase += 0.05f;
                s.Life -= 0.003f;
                if (s.Life <= 0f || s.Y < -s.R) Respawn(s);
            }
            // The marquee goes from 0 to 1 in 67 ticks (67 × 0.015 = 1.005), about 2 s, then
            // restarts at 0.
            marquee += 0.015f;
            if (marquee > 1f) marquee = 0f;

            // The button state is polled rather than pushed by the updater. This is the only place
            // that enables it, and a failure takes precedence for the text.
            button.Text = updater.Failed ? "TENTAR NOVAMENTE" : "JOGAR";
            button.Enabled = updater.Done || updater.Failed;
            Invalidate();
        }

        // Nasce de novo na base da janela.
        private void Respawn(Spark s)
        {
            s.X = random.Next(ClientSize.Width);
            // Next(20) gives 0 to 19, so a new spark starts up to 19 pixels below the bottom edge
            // and rises into view.
            s.Y = ClientSize.Height + random.Next(20);
            // Ranges: radius 1 to 3.5, speed 0.3 to 1.5 pixels per tick, sway 2 to 10 pixels,
            // phase 0 to 2π. Next(3) > 0 holds for 1 and 2, so about two thirds of the sparks are
            // gold and the rest pale.
            s.R = 1f + (float)random.NextDouble() * 2.5f;
            s.Vy = 0.3f + (float)random.NextDouble() * 1.2f;
            s.Drift = 2f + (float)random.NextDouble() * 8f;
            s.Phase = (float)(random.NextDouble() * Math.PI * 2);
            s.Life = 1f;
            s.Gold = random.Next(3) > 0;
        }

        // -------------------------------------------------------------
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int width = ClientSize.Width;

            // fundo
            using (LinearGradientBrush bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(44, 30, 16),
                                                                    DarkColor, LinearGradientMode.Vertical))
                g.FillRectangle(bg, ClientRectangle);

            // fagulhas: somem conforme Life vai de 1 a 0
            foreach (Spark s in sparks)
            {
                // The drawn x swings ±Drift around X. Phase grows 0.05 per tick, so one full sway
                // takes 2π / 0.05 ≈ 126 ticks, about 3.8 s.
                float x = s.X + (float)Math.Sin(s.Phase) * s.Drift;
                // OnTick resets any spark whose Life falls to 0 or below, and Life never rises
                // above 1. Alpha therefore stays within 0 to 255, the range Color.FromArgb
                // accepts.
                int alpha = (int)(s.Life * 255);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, s.Gold ? GoldColor : PaleColor)))
                    g.FillEllipse(b, x - s.R, s.Y - s.R, s.R * 2, s.R * 2);
            }

            // nome do servidor e subtitulo
            StringFormat center = new StringFormat();
            center.Alignment = StringAlignment.Center;
            DrawText(g, Config.ServerName, titleFont, GoldColor, new RectangleF(0, 50, width, 60), center);
            DrawText(g, Config.Tagline, textFont, PaleColor, new RectangleF(0, 112, width, 24), center);

            // estado da atualizacao
            DrawText(g, updater.Status, textFont, Color.White, new RectangleF(40, 196, width - 80, 22), null);
            // Status sits at y 196, Detail at 218 and Error at 240. The error rectangle is 40
            // pixels high so a longer message can wrap to a second line, since DrawString wraps
            // inside its layout rectangle.
            DrawText(g, updater.Detail, textFont, Color.Silver, new RectangleF(40, 218, width - 80, 22), null);
            if (updater.Failed)
                DrawText(g, updater.Error, textFont, Color.Tomato, new RectangleF(40, 240, width - 80, 40), null);

            // barra de progresso
            Rectangle bar = new Rectangle(40, 286, width - 80, 10);
            // With the 640-pixel client width, the bar runs from x 40 to 600 and is 560 pixels
            // wide.
            using (SolidBrush track = new SolidBrush(Color.FromArgb(60, 48, 36)))
                g.FillRectangle(track, bar);
            Rectangle fill = Rectangle.Empty;
            // Done fills the whole bar and Failed leaves it empty, whatever the counters hold.
            // Otherwise an indeterminate update shows a sliding band, and a known size shows the
            // downloaded fraction.
            if (updater.Done)
                fill = bar;
            else if (updater.Failed)
                fill = Rectangle.Empty;
            else if (updater.Indeterminate)
            {
                // The band is 560 / 5 = 112 pixels. Its left edge moves from bar.X - band, fully
                // left of the bar, to bar.Right as marquee goes from 0 to 1; at 0.5 it is 40 - 112
                // + (int)(0.5 × 672) = 264. Intersect clips it to the bar, so it slides in at the
                // left and out at the right.
                int band = bar.Width / 5;
                fill = new Rectangle(bar.X - band + (int)(marquee * (bar.Width + band)), bar.Y, band, bar.Height);
                fill.Intersect(bar);
            }
            else
            {
                // Interlocked.Read reads each 64-bit counter as one operation, which a plain read
                // of a long does not guarantee in a 32-bit process.
                long total = Interlocked.Read(ref updater.Total);
                long done = Interlocked.Read(ref updater.Downloaded);
                // bar.Width times a long is computed as a long, so large byte counts do not
                // overflow int. Min caps the fill at the full bar, and a total of 0 draws nothing.
                // Example: 150000 of 300000 bytes gives 560 × 150000 / 300000 = 280 pixels.
                if (total > 0) fill = new Rectangle(bar.X, bar.Y, (int)(bar.Width * Math.Min(done, total) / total), bar.Height);
            }
            // An empty fill, as after a failure or while the total is still 0, is not drawn.
            if (fill.Width > 0)
                using (SolidBrush b = new SolidBrush(GoldColor))
                    g.FillRectangle(b, fill);
        }

        private static void DrawText(Graphics g, string text, Font font, Color color, RectangleF rect, StringFormat format)
        {
            using (SolidBrush b = new SolidBrush(color))
                g.DrawString(text, font, b, rect, format);
        }
    }
}
