/*
 * Draws a round, owner-painted button with three looks: idle, connected (an extra halo) and busy
 * (a spinning arc). Connected and Busy store the state and repaint. Busy also starts or stops a 32
 * ms timer, and each tick moves the arc angle and repaints. OnResize clips the control to an
 * ellipse so corners are neither drawn nor clickable. OnPaint sizes every margin and stroke from a
 * 116-pixel reference button, so any size keeps the same proportions.
 */
using System.Drawing.Drawing2D;

namespace LansaNix.Windows;

internal sealed class PowerButton : Button
{
    private readonly System.Windows.Forms.Timer _animation = new()
    {
        Interval = 32,
    };
    private bool _connected;
    private bool _busy;
    private bool _hover;
    private int _angle;

    public PowerButton()
    {
        // UserPaint with double buffering lets OnPaint draw everything without flicker.
        // SupportsTransparentBackColor must be set before the transparent BackColor below, which
        // WinForms otherwise rejects.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.UserPaint,
            true
        );
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        _animation.Tick += (_, _) =>
        {
            // 8 degrees per 32 ms tick is 250 degrees a second. The modulo keeps the angle within
            // 0–359.
            _angle = (_angle + 8) % 360;
            Invalidate();
        };
    }

    public bool Connected
    {
        get => _connected;
        set
        {
            _connected = value;
            Invalidate();
        }
    }

    public bool Busy
    {
        get => _busy;
        set
        {
            _busy = value;
            // The timer runs only while busy and when Windows menu animations are on. Otherwise
            // the arc stays still at its last angle.
            _animation.Enabled = value && SystemInformation.IsMenuAnimationEnabled;
            Invalidate();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A region built from an ellipse this small is degenerate, so the previous clip is kept.
        if (Width < 2 || Height < 2)
        {
            return;
        }

        using GraphicsPath path = new();
        path.AddEllipse(ClientRectangle);
        // The old region is disposed only after the new one is assigned, so the control never
        // points at a disposed region.
        Region? previous = Region;
        Region = new Region(path);
        previous?.Dispose();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs args)
    {
        // The back colour is transparent, so the parent's background is painted first and shows
        // around the circle.
        OnPaintBackground(args);
        Graphics graphics = args.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        int side = Math.Min(Width, Height);
        if (side < 4)
        {
            return;
        }

        Color accent = Color.FromArgb(255, 137, 65);
        // With a 58-pixel button, scale is 0.5, so Ring(15) has radius 29 − 7.5 = 21.5.
        float scale = side / 116f;
        PointF center = new(Width / 2f, Height / 2f);
        // Returns a square centered on the control whose radius is half the side minus margin
        // scaled units. At side 116, Ring(15) has radius 43.
        RectangleF Ring(float margin)
        {
            float radius = side / 2f - margin * scale;
            return new RectangleF(center.X - radius, center.Y - radius, radius * 2, radius * 2);
        }

        RectangleF outer = Ring(15);
        using LinearGradientBrush brush = new(
            outer,
            _connected ? Color.FromArgb(114, 52, 27) : Color.FromArgb(49, 36, 31),
            Color.FromArgb(14, 17, 23),
            60
        );
        graphics.FillEllipse(brush, outer);
        using Pen edge = new(
            _hover || _connected ? accent : Color.FromArgb(194, 100, 57),
            2f * scale
        );
        graphics.DrawEllipse(edge, outer);

        // Busy wins over connected: the halo is not drawn while busy. Glow is drawn before beam so
        // the thin bright arc sits on the wide faint one, both sweeping 83 degrees from _angle.
        if (_busy)
        {
            RectangleF loading = Ring(7);
            using Pen track = new(Color.FromArgb(102, accent), 1.5f * scale);
            graphics.DrawEllipse(track, loading);
            using Pen glow = new(Color.FromArgb(94, accent), 6f * scale)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
            };
            using Pen beam = new(Color.FromArgb(255, 176, 108), 2.75f * scale)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
            };
            graphics.DrawArc(glow, loading, _angle, 83);
            graphics.DrawArc(beam, loading, _angle, 83);
        }
        else if (_connected)
        {
            using Pen halo = new(Color.FromArgb(160, accent), 2f * scale);
            graphics.DrawEllipse(halo, Ring(8));
        }

        RectangleF symbol = Ring(41);
        // Lowers the symbol ring by 4 units so the line and arc sit visually centered.
        symbol.Y += 4f * scale;
        using Pen iconPen = new(
            _hover ? Color.White : Color.FromArgb(255, 225, 201),
            4.5f * scale
        )
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        // Starting at −48 and sweeping 276 degrees ends at 228, leaving an 84-degree gap centered
        // at 270, the top, through which the line below runs.
        graphics.DrawArc(iconPen, symbol, -48, 276);
        graphics.DrawLine(
            iconPen,
            center.X,
            center.Y - 20 * scale,
            center.X,
            center.Y - 2 * scale
        );
        // The dotted focus ring appears only when the control has focus and Windows asks for focus
        // cues, such as after keyboard navigation.
        if (Focused && ShowFocusCues)
        {
            using Pen focus = new(Color.White, 1.25f * scale) { DashStyle = DashStyle.Dot };
            graphics.DrawEllipse(focus, Ring(3));
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed with the button so it cannot tick on a disposed control.
            _animation.Dispose();
        }
        base.Dispose(disposing);
    }
}
