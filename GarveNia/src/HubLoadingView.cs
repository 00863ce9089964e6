using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace GarveNia
{
    /// <summary>
    /// The loading panel the form paints itself before the page is ready: a startup bar that moves
    /// with each milestone, or an error text when the interface could not open. It is no control
    /// of its own, so the browser can cover the form without a second window in between.
    /// </summary>
    internal sealed class HubLoadingView : IDisposable
    {
        private static readonly Color Track = Color.FromArgb(44, 46, 50);
        private static readonly Color Fill = Color.FromArgb(201, 162, 84);
        private static readonly Color Text = Color.FromArgb(238, 233, 220);
        private readonly Timer timer = new Timer { Interval = 16 };
        private readonly Stopwatch clock = new Stopwatch();
        private bool introEnabled;
        private bool finished;
        private string error;
        private double shownProgress;

        internal HubLoadingView()
        {
            timer.Tick += (sender, args) =>
            {
                // The bar eases toward the milestone it has reached, so each frame moves it.
                double target = finished ? 1 : (double)Milestone / (double)HubStartupMilestone.InterfaceReady;
                shownProgress += (target - shownProgress) * 0.2;
                AnimationAdvanced?.Invoke(this, EventArgs.Empty);
            };
        }

        internal event EventHandler AnimationAdvanced;

        /// <summary>The colour the form uses as its transparency key while the intro plays.</summary>
        internal Color BackColor { get; } = Color.FromArgb(1, 2, 3);

        internal bool Visible { get; set; } = true;

        internal HubStartupMilestone Milestone { get; private set; }

        internal long ElapsedMilliseconds => clock.ElapsedMilliseconds;

        /// <summary>True once two painted frames showed the bar in different places.</summary>
        internal bool PaintedMotion { get; private set; }

        internal int PaintedFrames { get; private set; }

        internal bool FirstVisiblePaintHadActivity { get; private set; }

        internal bool FirstVisiblePaintHadTransparentBackground { get; private set; }

        private double lastPaintedProgress = -1;

        internal void PrepareAnimation(bool intro)
        {
            introEnabled = intro;
        }

        internal void StartAnimation()
        {
            clock.Start();
            if (introEnabled) timer.Start();
        }

        internal void PauseAnimation()
        {
            timer.Stop();
            clock.Stop();
        }

        internal void ResumeAnimation()
        {
            if (finished || error != null) return;
            clock.Start();
            if (introEnabled) timer.Start();
        }

        internal void FinishAnimation()
        {
            finished = true;
            shownProgress = 1;
            timer.Stop();
        }

        internal void ReportMilestone(HubStartupMilestone milestone)
        {
            // Milestones only move forward; a late report of an earlier one is ignored.
            if (milestone > Milestone) Milestone = milestone;
        }

        internal void ShowError(string message)
        {
            error = message;
            timer.Stop();
            Visible = true;
        }

        internal void Render(Graphics graphics, Size client, int dpi, bool transparentBackground)
        {
            float scale = dpi / 96f;
            if (PaintedFrames == 0)
            {
                FirstVisiblePaintHadActivity = introEnabled && timer.Enabled;
                FirstVisiblePaintHadTransparentBackground = transparentBackground;
            }
            PaintedFrames++;
            if (lastPaintedProgress >= 0 && Math.Abs(lastPaintedProgress - shownProgress) > 0.0001) PaintedMotion = true;
            lastPaintedProgress = shownProgress;
            if (error != null)
            {
                using (var font = new Font("Segoe UI", 11F * scale))
                using (var brush = new SolidBrush(Text))
                {
                    var area = new RectangleF(24 * scale, 24 * scale, client.Width - 48 * scale, client.Height - 48 * scale);
                    graphics.DrawString(error, font, brush, area, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                }
                return;
            }
            float width = Math.Min(client.Width * 0.5f, 360 * scale), height = 4 * scale;
            float left = (client.Width - width) / 2, top = client.Height * 0.6f;
            using (var track = new SolidBrush(Track))
            using (var fill = new SolidBrush(Fill))
            {
                graphics.FillRectangle(track, left, top, width, height);
                graphics.FillRectangle(fill, left, top, width * (float)Math.Max(0, Math.Min(1, shownProgress)), height);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
