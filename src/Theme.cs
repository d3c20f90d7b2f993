/*
 * Defines the window's shared look: a navy palette with orange accents, a scale factor for sizes,
 * two string formats, font helpers and a slanted parallelogram path. The controls below paint
 * themselves with UserPaint and double buffering, size most offsets through Theme.S and take their
 * colors from Theme, so changing K before they lay out or paint rescales them together. OwButton
 * and ClubCard build their outlines from Slant, OwInput wraps a borderless TextBox and paints only
 * its border, StatusCard paints a colored status row, and OwMenuRenderer recolors tool-strip
 * menus.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// 색 팔레트: 네이비 배경 + 오렌지 포인트
static class Theme
{
    /// <summary>
    /// Panel, PanelHover and Line are the fill, hover fill and outline used by the controls below;
    /// Ok, Busy, Error and Idle are status accents of the kind StatusCard shows on its side bar and
    /// dot.
    /// </summary>
    public static readonly Color BgTop      = Color.FromArgb(34, 43, 64);
    public static readonly Color BgBottom   = Color.FromArgb(16, 21, 34);
    public static readonly Color Panel      = Color.FromArgb(24, 31, 48);
    public static readonly Color PanelHover = Color.FromArgb(33, 42, 64);
    public static readonly Color Line       = Color.FromArgb(58, 69, 96);
    public static readonly Color Input      = Color.FromArgb(13, 18, 30);
    public static readonly Color Orange     = Color.FromArgb(249, 158, 26);
    public static readonly Color OrangeHot  = Color.FromArgb(255, 182, 72);
    public static readonly Color Text       = Color.FromArgb(240, 243, 250);
    public static readonly Color Sub        = Color.FromArgb(146, 157, 184);
    public static readonly Color Ok         = Color.FromArgb(76, 217, 130);
    public static readonly Color Busy       = Color.FromArgb(79, 195, 247);
    public static readonly Color Error      = Color.FromArgb(255, 88, 88);
    public static readonly Color Idle       = Color.FromArgb(130, 140, 165);

    // 화면 배율
    public static float K = 1f;
    /// <summary>
    /// Scales a design size by K and rounds half to even, the default of Math.Round: with K = 1.5,
    /// S(10) is 15, S(5) gives 7.5 and rounds to 8, and S(3) gives 4.5 and rounds to 4.
    /// </summary>
    public static int S(float v) { return (int)Math.Round(v * K); }

    /// <summary>
    /// These formats are shared static instances, so a caller that disposes one breaks every later
    /// use of it.
    /// </summary>
    public static readonly StringFormat Center = new StringFormat
    {
        Alignment = StringAlignment.Center,
        LineAlignment = StringAlignment.Center,
    };
    /// <summary>
    /// The text is centered vertically, kept to one line, and trimmed with an ellipsis at the last
    /// character that fits.
    /// </summary>
    public static readonly StringFormat Left = new StringFormat
    {
        LineAlignment = StringAlignment.Center,
        Trimming = StringTrimming.EllipsisCharacter,
        FormatFlags = StringFormatFlags.NoWrap,
    };

    public static Font Head(float size)
    {
        // When the condensed family is not installed, Pick falls back to bold so headings still
        // stand out.
        return Pick("Bahnschrift SemiBold Condensed", size, FontStyle.Regular, FontStyle.Bold);
    }
    public static Font Ko(float size, FontStyle style = FontStyle.Regular)
    {
        // A new font is made on each call, and the caller owns it and must dispose it, as
        // StatusCard does with using.
        return new Font("Malgun Gothic", size, style);
    }
    static Font Pick(string family, float size, FontStyle style, FontStyle fallbackStyle)
    {
        var f = new Font(family, size, style);
        // GDI+ substitutes a default family when the requested one is missing, and Name then
        // reports that substitute, so comparing names detects the fallback.
        if (f.Name == family) return f;
        f.Dispose();
        return new Font("Malgun Gothic", size, fallbackStyle);
    }

    // 오른쪽으로 살짝 기운 평행사변형 — 버튼/클럽 카드의 공통 모티프
    public static GraphicsPath Slant(RectangleF r, float skew)
    {
        // The top edge is pushed right by skew and the bottom edge pulled left: r = (0, 0, 100,
        // 30) with skew 10 gives (10,0), (100,0), (90,30), (0,30). The caller disposes the path.
        var p = new GraphicsPath();
        p.AddPolygon(new[]
        {
            new PointF(r.Left + skew, r.Top),
            new PointF(r.Right, r.Top),
            new PointF(r.Right - skew, r.Bottom),
            new PointF(r.Left, r.Bottom),
        });
        return p;
    }

    public static void Smooth(Graphics g)
    {
        // Anti-aliasing smooths the slanted edges and circles; ClearType grid fitting keeps small
        // text crisp.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
    }
}

// 평행사변형 버튼. Primary 는 오렌지, 나머지는 윤곽선.
class OwButton : Control, IButtonControl
{
    /// <summary>
    /// Primary is a plain field, so changing it after the button is shown needs an Invalidate to
    /// repaint.
    /// </summary>
    public bool Primary;
    bool hover, down;

    // IButtonControl
    public DialogResult DialogResult { get; set; }
    /// <summary>
    /// This does nothing, so being the form's default button changes nothing in how the button
    /// looks.
    /// </summary>
    public void NotifyDefault(bool value) { }

    public OwButton()
    {
        // Transparent back color support is needed because the non-primary fill is only partly
        // opaque and the parent must show through it.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        // 배경 투명(Parent 배경이 비친다)
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Font = Theme.Ko(10.5f, FontStyle.Bold);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so dragging out while pressed does not leave the button drawn
    /// sunk.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        // The half-pixel inset puts 1-pixel lines on pixel centers, and trimming 1.5 keeps the
        // stroke inside the client area; when pressed, the shape and the text drop one pixel.
        var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        if (down) r.Offset(0, 1);
        using (var path = Theme.Slant(r, Theme.S(10)))
        {
            Color fg;
            if (Primary)
            {
                var c = !Enabled ? Color.FromArgb(110, 90, 60) : hover ? Theme.OrangeHot : Theme.Orange;
                // At 90 degrees the gradient runs from a lightened tint at the top down to the
                // base color at the bottom; a disabled primary button uses a fixed muted brown.
                using (var br = new LinearGradientBrush(ClientRectangle, ControlPaint.Light(c, 0.15f), c, 90f))
                    g.FillPath(br, path);
                fg = Color.FromArgb(28, 22, 12);
            }
            else
            {
                // With alpha 120 the idle fill lets the parent background through, and hover
                // switches to the opaque hover panel with an orange outline.
                using (var br = new SolidBrush(hover ? Theme.PanelHover : Color.FromArgb(120, Theme.Panel)))
                    g.FillPath(br, path);
                using (var pen = new Pen(hover ? Theme.Orange : Theme.Line, 1.2f))
                    g.DrawPath(pen, path);
                fg = Enabled ? Theme.Text : Theme.Sub;
            }
            // 글자는 TextRenderer 로 가운데 정렬해 그린다.
            TextRenderer.DrawText(g, Text, Font, Rectangle.Round(r), fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    public void PerformClick()
    {
        // Click is raised only while the button is enabled and visible, matching what a mouse
        // click could do.
        if (Enabled && Visible) OnClick(EventArgs.Empty);
    }
}

// 테두리 없는 TextBox 를 감싼 입력칸. 포커스 때 오렌지 테두리, 안내 문구는 cue banner.
class OwInput : Control
{
    /// <summary>
    /// A non-zero wParam asks the edit control to keep showing the cue text even while it has
    /// focus.
    /// </summary>
    const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

    public readonly TextBox Box = new TextBox { BorderStyle = BorderStyle.None };

    public OwInput(string placeholder)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Input;
        Box.BackColor = Theme.Input;
        Box.ForeColor = Theme.Text;
        Box.Font = Theme.Ko(10.5f);
        Box.GotFocus += (s, e) => Invalidate();
        Box.LostFocus += (s, e) => Invalidate();
        // The message needs a window handle, so it is sent when the handle is created, and sent
        // again whenever the handle is recreated.
        Box.HandleCreated += (s, e) => SendMessage(Box.Handle, EM_SETCUEBANNER, new IntPtr(1), placeholder);
        Controls.Add(Box);
        Cursor = Cursors.IBeam;
    }

    protected override void OnClick(EventArgs e) { Box.Focus(); base.OnClick(e); }
    protected override void OnLayout(LayoutEventArgs e)
    {
        // The box gets 12 scaled pixels of padding on each side and is centered vertically: Height
        // 40 with PreferredHeight 20 places it at Y = 10.
        Box.SetBounds(Theme.S(12), (Height - Box.PreferredHeight) / 2, Width - Theme.S(24), Box.PreferredHeight);
        base.OnLayout(e);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Only the border is drawn here; the background comes from BackColor, which matches the
        // box so the two blend.
        using (var pen = new Pen(Box.Focused ? Theme.Orange : Theme.Line))
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

// ── 클럽 선택 카드 (평행사변형 + 텍스트) ──
class ClubCard : Control
{
    /// <summary>
    /// ClubId and Selected are plain fields, so a caller that changes Selected must Invalidate the
    /// card to repaint it.
    /// </summary>
    public string ClubId;
    public bool Selected;
    bool hover;

    public ClubCard()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.BgBottom;
        Cursor = Cursors.Hand;
        Font = Theme.Ko(10.5f, FontStyle.Bold);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        // The corners outside the slanted shape are cleared to the parent's color so the card
        // looks cut out of its container.
        g.Clear(Parent != null ? Parent.BackColor : Theme.BgBottom);

        using (var path = Theme.Slant(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.S(8)))
        {
            // A selected card gets an orange tint at alpha 52 and a thicker orange outline;
            // otherwise hover decides the panel shade and the border color.
            using (var br = new SolidBrush(Selected ? Color.FromArgb(52, Theme.Orange) : hover ? Theme.PanelHover : Theme.Panel))
                g.FillPath(br, path);
            using (var pen = new Pen(Selected ? Theme.Orange : hover ? Theme.Line : Color.FromArgb(40, 50, 72), Selected ? 1.6f : 1f))
                g.DrawPath(pen, path);
        }
        if (Selected)
        {
            // The selected accent is a small slanted orange bar near the left edge, inset 8 scaled
            // pixels top and bottom.
            using (var accent = Theme.Slant(new RectangleF(Theme.S(10), Theme.S(8), Theme.S(9), Height - Theme.S(16)), Theme.S(4)))
            using (var br = new SolidBrush(Theme.Orange))
                g.FillPath(br, accent);
        }

        // 카드 이름은 넘치면 EndEllipsis 로 자른다.
        {
            // The name box starts at 30 scaled pixels and ends 80 from the right edge, which keeps
            // most of its width clear of the right-aligned SELECTED label.
            var tr = new Rectangle(Theme.S(30), 0, Width - Theme.S(110), Height);
            TextRenderer.DrawText(g, Text, Font, tr,
                Selected ? Theme.Text : Color.FromArgb(205, 212, 228),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
        if (Selected)
        {
            using (var fSel = Theme.Head(9.5f))
                TextRenderer.DrawText(g, "SELECTED", fSel,
                    new Rectangle(Width - Theme.S(100), 0, Theme.S(82), Height), Theme.Orange,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }
}

// ── 상태 카드 (왼쪽 측면 색상 막대 + 원형 인디케이터 + 제목/설명) ──
class StatusCard : Control
{
    /// <summary>
    /// Accent, Title and Detail are public fields; Set changes all three and repaints, while
    /// assigning a field directly needs a separate Invalidate.
    /// </summary>
    public Color Accent = Theme.Idle;
    public string Title = "", Detail = "";

    public StatusCard()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public void Set(Color accent, string title, string detail)
    {
        Accent = accent; Title = title; Detail = detail;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        g.Clear(Parent != null ? Parent.BackColor : Theme.BgBottom);
        using (var panel = new SolidBrush(Theme.Panel))
            g.FillRectangle(panel, 0, 0, Width, Height);
        using (var side = new SolidBrush(Accent))
            g.FillRectangle(side, 0, 0, Theme.S(4), Height);

        // 상태 인디케이터 (점 + 옅은 링)
        float cx = Theme.S(34), cy = Height / 2f, rr = Theme.S(7);
        // Three translucent circles with radii rr + 12, rr + 8 and rr + 4 overlap, so the glow
        // darkens toward the dot: at K = 1 the radii are 19, 15 and 11 around a dot of radius 7.
        // The 4-pixel step is not passed through S, so it stays fixed while rr scales.
        for (int i = 3; i >= 1; i--)
        using (var ring = new SolidBrush(Color.FromArgb(22, Accent)))
            g.FillEllipse(ring, cx - rr - i * 4, cy - rr - i * 4, (rr + i * 4) * 2, (rr + i * 4) * 2);
        using (var dot = new SolidBrush(Accent))
            g.FillEllipse(dot, cx - rr, cy - rr, rr * 2, rr * 2);

        // 제목/설명은 넘치면 EndEllipsis 로 자른다
        using (var f1 = Theme.Ko(11.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, Title, f1, new Rectangle(Theme.S(62), Theme.S(12), Width - Theme.S(74), Theme.S(24)),
                Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // The detail text wraps at word boundaries inside the space below the title and ends with
        // an ellipsis if it still overflows.
        using (var f2 = Theme.Ko(9f))
            TextRenderer.DrawText(g, Detail, f2, new Rectangle(Theme.S(62), Theme.S(38), Width - Theme.S(74), Height - Theme.S(44)),
                Theme.Sub, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
    }
}

class OwMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Colors supplies the panel-based palette, and turning off rounded edges keeps menu borders
    /// square.
    /// </summary>
    public OwMenuRenderer() : base(new Colors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items are drawn in the muted Sub color instead of the base renderer's gray.
        e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Sub;
        base.OnRenderItemText(e);
    }
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        var r = e.ImageRectangle;
        // The base check drawing is replaced by an orange tick: a 16 by 16 ImageRectangle at the
        // origin gives the points (3,8), (7,12) and (13,4).
        using (var pen = new Pen(Theme.Orange, 2f))
            g.DrawLines(pen, new[]
            {
                new Point(r.Left + 3, r.Top + r.Height / 2),
                new Point(r.Left + r.Width / 2 - 1, r.Bottom - 4),
                new Point(r.Right - 3, r.Top + 4),
            });
    }

    /// <summary>
    /// The image margin uses Panel at its start, middle and end, so the margin does not show a
    /// gradient.
    /// </summary>
    class Colors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return Theme.Panel; } }
        public override Color ImageMarginGradientBegin { get { return Theme.Panel; } }
        public override Color ImageMarginGradientMiddle { get { return Theme.Panel; } }
        public override Color ImageMarginGradientEnd { get { return Theme.Panel; } }
        public override Color MenuBorder { get { return Theme.Line; } }
        public override Color MenuItemBorder { get { return Theme.Orange; } }
        public override Color MenuItemSelected { get { return Theme.PanelHover; } }
        public override Color SeparatorDark { get { return Theme.Line; } }
        public override Color SeparatorLight { get { return Theme.Panel; } }
        public override Color CheckBackground { get { return Theme.Panel; } }
        public override Color CheckSelectedBackground { get { return Theme.PanelHover; } }
        public override Color CheckPressedBackground { get { return Theme.PanelHover; } }
    }
}
