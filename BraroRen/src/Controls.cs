/*
 * Custom WinForms controls that take their colours and fonts from the shared values in Ui. Section
 * and Band draw everything themselves under UserPaint with double buffering, and they scale pixel
 * sizes by the device DPI divided by 96. TButton restyles a flat Button whenever its Primary or
 * Enabled state changes. Bar is a panel that draws one divider line across its top.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraroRen {
    public class Section : GroupBox {
        /// <summary>
        /// When true, the section uses the CardSub background and paints no left stripe.
        /// </summary>
        private bool nested;
        public Section() {
            // UserPaint with AllPaintingInWmPaint sends all drawing to OnPaint, so the GroupBox's
            // own frame and caption never appear. ResizeRedraw repaints the whole box after a
            // resize.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Font = Ui.F;
            BackColor = Ui.Card;
            ForeColor = Ui.Ink;
        }

        public bool Nested {
            get { return nested; }
            set { nested = value; BackColor = value ? Ui.CardSub : Ui.Card; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // This is the DPI scale factor. At 120 DPI s is 1.25, so the stripe becomes 4 px wide
            // and the caption sits at (15, 4).
            float s = e.Graphics.DpiX / 96f;
            g.Clear(BackColor);
            using (Pen p = new Pen(Ui.Edge)) {
                // Width - 1 and Height - 1 keep the one-pixel border inside the client area.
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }
            if (!nested) {
                using (SolidBrush b = new SolidBrush(Enabled ? Ui.Amber : Ui.Edge)) {
                    // Math.Max keeps the stripe at least 3 px wide even when DPI is below 96.
                    g.FillRectangle(b, 0, 0, Math.Max(3, (int)Math.Round(3 * s)), Height);
                }
            }
            // The caption is drawn by hand, with BackColor behind the text. NoPrefix shows '&'
            // literally instead of treating it as a mnemonic.
            TextRenderer.DrawText(g, Text, Ui.FB, new Point((int)Math.Round(12 * s), (int)Math.Round(3 * s)), Enabled ? Ui.Navy : Ui.Mute, BackColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }

        /// <summary>
        /// Both handlers invalidate because OnPaint reads Enabled and Text itself, and would
        /// otherwise show stale colours or text.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    }

    public class TButton : Button {
        private bool primary;
        public TButton() {
            Font = Ui.F;
            // Flat style is set before Restyle because FlatAppearance colours only take effect
            // with FlatStyle.Flat.
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            AutoSize = false;
            FlatAppearance.BorderSize = 1;
            Restyle();
        }

        public bool Primary {
            get { return primary; }
            set { primary = value; Restyle(); }
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Restyle(); }

        /// <summary>
        /// Disabled takes precedence over Primary. When disabled, the hover and press colours equal
        /// the back colour, so the button gives no mouse feedback.
        /// </summary>
        private void Restyle() {
            if (!Enabled) {
                BackColor = Color.FromArgb(230, 233, 240);
                ForeColor = Color.FromArgb(154, 163, 181);
                FlatAppearance.BorderColor = Color.FromArgb(211, 217, 229);
                FlatAppearance.MouseOverBackColor = BackColor;
                FlatAppearance.MouseDownBackColor = BackColor;
            } else if (primary) {
                BackColor = Ui.Navy; ForeColor = Color.White;
                FlatAppearance.BorderColor = Ui.Navy;
                FlatAppearance.MouseOverBackColor = Ui.NavyHi;
                FlatAppearance.MouseDownBackColor = Ui.NavyLo;
            } else {
                BackColor = Color.White; ForeColor = Ui.Navy;
                FlatAppearance.BorderColor = Ui.Edge;
                FlatAppearance.MouseOverBackColor = Color.FromArgb(233, 238, 250);
                FlatAppearance.MouseDownBackColor = Color.FromArgb(213, 222, 244);
            }
        }
    }

    internal sealed class Band : Control {
        private readonly string title;
        private readonly string sub;
        public Band(string t, string s) {
            title = t;
            sub = s;
            TabStop = false;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            float s = e.Graphics.DpiX / 96f;
            g.Clear(Ui.Navy);
            // This is the height of the amber strip along the bottom, and by is the y where it
            // starts. The badge and text are centred in the area above it.
            int amber = Math.Max(3, (int)Math.Round(3 * s));
            int by = Height - amber;
            using (SolidBrush b = new SolidBrush(Ui.Amber)) {
                g.FillRectangle(b, 0, by, Width, amber);
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int dim = (int)Math.Round(26 * s);
            int gl = (int)Math.Round(14 * s);
            // At 96 DPI with Height 50, amber is 3, by is 47, dim is 26 and top is 10, so the
            // badge spans y 10 to 36.
            int top = (by - dim) / 2;
            Rectangle mark = new Rectangle(gl, top, dim, dim);
            using (GraphicsPath gp = Ui.RoundRect(mark, (int)Math.Round(6 * s)))
            using (SolidBrush b = new SolidBrush(Ui.Amber)) {
                g.FillPath(b, gp);
            }
            using (Font f = new Font(Ui.F.FontFamily, 9F, FontStyle.Bold)) {
                TextRenderer.DrawText(g, "IP", f, mark, Ui.Navy, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // The title starts 10 px (scaled) to the right of the badge. With the numbers above,
            // tx is 50.
            int tx = gl + dim + (int)Math.Round(10 * s);
            int rm = (int)Math.Round(16 * s);
            // The title box leaves 110 px (scaled) plus the right margin free for the sub text and
            // never narrows below 10 px. EndEllipsis shortens a title that does not fit.
            TextRenderer.DrawText(g, title, Ui.FT, new Rectangle(tx, 0, Math.Max(10, Width - tx - rm - (int)Math.Round(110 * s)), by), Color.White, Ui.Navy, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            // sub is right-aligned, so it ends rm pixels from the right edge.
            TextRenderer.DrawText(g, sub, Ui.F, new Rectangle(0, 0, Width - rm, by), Color.FromArgb(175, 187, 224), Ui.Navy, TextFormatFlags.NoPadding | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }

    internal sealed class Bar : Panel {
        public Bar() {
            BackColor = Color.FromArgb(224, 229, 239);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Pen p = new Pen(Ui.Edge)) {
                // Draws a one-pixel divider along the top edge, after the base panel has painted.
                e.Graphics.DrawLine(p, 0, 0, Width, 0);
            }
        }
    }
}
