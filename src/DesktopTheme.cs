/*
 * Holds the app's colour palettes, fonts and custom-painted WinForms controls, and switches the
 * look while the app runs. A static current palette feeds the shortcut colour properties. Factory
 * methods such as Button, Label and MenuButton copy those colours into controls once, when the
 * control is made. RoundedButton, RoundedPanel, SidebarLayout and BrandMark read the current
 * palette again each time they paint. Apply swaps the current palette first, then walks an
 * existing control tree and uses Match to translate each explicitly set colour from the old
 * palette to the new one. Reading fonts are built on demand for each family and size, then cached
 * and reused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// A named set of colours, each parsed once from an HTML colour string. Find looks palettes up by
/// Id, and ToString returns Name, so list controls bound to palettes display the name.
/// </summary>
internal sealed class AppearancePalette
{
    internal readonly string Id;
    internal readonly string Name;
    internal readonly string Description;
    /// <summary>
    /// Each field is a colour role, and palettes line up field by field; that is how Match
    /// translates a control's colours from one palette to another.
    /// </summary>
    internal readonly Color Canvas, Surface, Paper, Border, Sidebar, SidebarEnd, Selected, Primary,
        Hover, Highlight, Metal, Glint, Row, Selection, Ink, Muted, Danger, ButtonText, AccentText;

    /// <summary>
    /// The last five colours are optional. Palettes that pass only the first fourteen hex strings
    /// share the default ink, muted, danger and button-text colours; the last two palettes pass
    /// them explicitly.
    /// </summary>
    internal AppearancePalette(string id, string name, string description,
        string canvas, string surface, string paper, string border, string sidebar, string sidebarEnd,
        string selected, string primary, string hover, string highlight, string metal, string glint, string row,
        string selection, string ink = "#172430", string muted = "#4E5E6B", string danger = "#A22937",
        string buttonText = "#FFFFFF", string accentText = null)
    {
        Id = id;
        Name = name;
        Description = description;
        Canvas = ColorTranslator.FromHtml(canvas);
        Surface = ColorTranslator.FromHtml(surface);
        Paper = ColorTranslator.FromHtml(paper);
        Border = ColorTranslator.FromHtml(border);
        Sidebar = ColorTranslator.FromHtml(sidebar);
        Selected = ColorTranslator.FromHtml(selected);
        SidebarEnd = ColorTranslator.FromHtml(sidebarEnd);
        Primary = ColorTranslator.FromHtml(primary);
        Hover = ColorTranslator.FromHtml(hover);
        Highlight = ColorTranslator.FromHtml(highlight);
        Metal = ColorTranslator.FromHtml(metal);
        Glint = ColorTranslator.FromHtml(glint);
        Row = ColorTranslator.FromHtml(row);
        Selection = ColorTranslator.FromHtml(selection);
        Ink = ColorTranslator.FromHtml(ink);
        Muted = ColorTranslator.FromHtml(muted);
        Danger = ColorTranslator.FromHtml(danger);
        ButtonText = ColorTranslator.FromHtml(buttonText);
        // A null accent text falls back to Primary, which is already parsed at this point.
        AccentText = accentText == null ? Primary : ColorTranslator.FromHtml(accentText);
    }

    /// <summary>
    /// Lets palette arrays bind straight to list controls that show items through ToString.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }

    // Maps a color through the outgoing palette to the corresponding color of another palette
    internal Color Match(Color value, AppearancePalette next)
    {
        // The checks run in a fixed order and the first equal field wins. If two fields of the
        // outgoing palette hold the same colour, the control takes the earlier field's
        // counterpart. ButtonText is never matched.
        if (value == Canvas) return next.Canvas;
        if (value == Surface) return next.Surface;
        if (value == Paper) return next.Paper;
        if (value == Border) return next.Border;
        if (value == Sidebar) return next.Sidebar;
        if (value == Selected) return next.Selected;
        if (value == Primary) return next.Primary;
        if (value == Hover) return next.Hover;
        if (value == Highlight) return next.Highlight;
        if (value == Metal) return next.Metal;
        if (value == Glint) return next.Glint;
        if (value == Row) return next.Row;
        if (value == Selection) return next.Selection;
        if (value == Ink) return next.Ink;
        if (value == Muted) return next.Muted;
        if (value == Danger) return next.Danger;
        if (value == AccentText) return next.AccentText;
        return value; // explicit overrides (white paper cards, selected-text color, custom swatches)
    }
}

/// <summary>
/// This static state is shared by the whole process: every form reads the same current palette and
/// the same Font objects.
/// </summary>
internal static class DesktopTheme
{
    internal const string StorageKey = "appearance-theme";
    /// <summary>
    /// Order matters here: index 0 is both the start-up palette and the palette Find returns for an
    /// unknown id.
    /// </summary>
    internal static readonly AppearancePalette[] Palettes =
    {
        new AppearancePalette("sage-gold", "Sage & Gold", "A light sage sidebar, warm paper, and brushed gold.",
            "#EDF5ED", "#FAFCF6", "#FFFFFA", "#C8D8C9", "#EAF3E2", "#CEDFC7", "#FBFFF6",
            "#206346", "#174D37", "#244C37", "#B48D48", "#FFF0C4", "#F2F8F1", "#DCEEDF"),
        new AppearancePalette("mint-silver", "Mint & Silver", "A pale mint sidebar with crisp white and satin silver.",
            "#EAF5F2", "#F7FCFB", "#FDFFFF", "#C7DBD8", "#E0F5F0", "#C2E2DC", "#F2FFFB",
            "#146561", "#104F4C", "#205851", "#829DAB", "#F1FBFF", "#F0F8F7", "#D4ECE7"),
        new AppearancePalette("navy-silver", "Navy & Silver", "A silver-blue sidebar, navy buttons, and cool paper.",
            "#EEF3FA", "#F8FAFE", "#FDFEFF", "#CBD6E5", "#E6EDF8", "#CDDDF1", "#F5FAFF",
            "#305586", "#24446D", "#294568", "#8FA6C3", "#F2F8FF", "#F1F5FB", "#DAE7F8"),
        new AppearancePalette("graphite", "Graphite", "A smoke-gray sidebar with charcoal controls.",
            "#F0F2F4", "#F9FAFB", "#FEFEFE", "#D1D6DC", "#EDEFF2", "#D6DCE3", "#FAFCFF",
            "#424D5B", "#313A46", "#313B48", "#87939F", "#F4F7FA", "#F4F6F8", "#DDE4EB"),
        new AppearancePalette("office-light", "Office Light", "Neutral white surfaces with a familiar blue accent.",
            "#F3F5F8", "#FCFDFE", "#FFFFFF", "#C9D1DC", "#EDF1F7", "#DAE2ED", "#E5EEFB",
            "#2159A6", "#1B4682", "#183F78", "#7997BA", "#E7F1FE", "#F5F8FC", "#DFEAF9"),
        new AppearancePalette("midnight", "Midnight", "Dark slate surfaces with a soft blue accent.",
            "#151B24", "#202836", "#1A2230", "#53667D", "#1C2533", "#121824", "#2D4059",
            "#A9CAF8", "#C7DEFD", "#D9E8FF", "#759BCB", "#D6E8FF", "#223045", "#354B65",
            "#F0F4FC", "#B7C6DB", "#FFAEB9", "#142238", "#B2D1FF"),
        new AppearancePalette("contrast-light", "Contrast Light", "White surfaces, dark borders, and a strong blue accent.",
            "#EFF2F6", "#FFFFFF", "#FDFEFF", "#475465", "#E2E8F0", "#D1DBE8", "#E8F0FF",
            "#174886", "#153B6A", "#14365C", "#395A88", "#E7F0FF", "#F1F4F8", "#CCDDF6",
            "#102032", "#354456", "#A22937", "#FFFFFF", null)
    };
    /// <summary>
    /// Static initializers run in textual order, so Palettes must stay above this field; otherwise
    /// this line would index an array that is still null during type initialization.
    /// </summary>
    private static AppearancePalette current = Palettes[0];
    internal static AppearancePalette Current { get { return current; } }
    /// <summary>
    /// These shortcuts read Current on every call, so they follow Apply. A colour already copied
    /// into a control property keeps its old value until Recolor maps it.
    /// </summary>
    internal static Color Ink { get { return Current.Ink; } }
    internal static Color Muted { get { return Current.Muted; } }
    internal static Color AccentText { get { return Current.AccentText; } }
    internal static Color Canvas { get { return Current.Canvas; } }
    internal static Color Surface { get { return Current.Surface; } }
    internal static Color Paper { get { return Current.Paper; } }
    internal static Color Border { get { return Current.Border; } }
    internal static Color Sidebar { get { return Current.Sidebar; } }
    internal static Color Selected { get { return Current.Selected; } }
    internal static Color Primary { get { return Current.Primary; } }
    /// <summary>
    /// Red is the palette's Danger colour under another name.
    /// </summary>
    internal static Color Red { get { return Current.Danger; } }

    /// <summary>
    /// Initialized before the fonts below and before the static constructor runs; SetReadingFont
    /// falls back to this family.
    /// </summary>
    private static readonly string Family = FindFamily();
    internal static readonly Font Body = new Font(Family, 10);
    /// <summary>
    /// A cache keyed by family and size. Each entry holds a regular, a bold and a heading font.
    /// These fonts live for the whole process and are shared by every caller that picks the same
    /// pair.
    /// </summary>
    private static readonly Dictionary<string, Font[]> ReadingFonts = new Dictionary<string, Font[]>();
    /// <summary>
    /// Only these families and sizes are accepted; SetReadingFont replaces any other value instead
    /// of rejecting it.
    /// </summary>
    internal static readonly string[] ReadingFamilies = { "Segoe UI", "Inter", "Arial", "Calibri", "Georgia", "Verdana", "Consolas" };
    internal static readonly int[] ReadingSizes = { 9, 10, 11, 12, 13, 14, 16, 18, 20, 22, 24 };
    /// <summary>
    /// These are set only through SetReadingFont, so all three always come from the same cache
    /// entry.
    /// </summary>
    internal static Font Reading { get; private set; }
    internal static Font ReadingStrong { get; private set; }
    internal static Font ReadingHeading { get; private set; }
    internal static readonly Font Small = new Font(Family, 9);
    internal static readonly Font Strong = new Font(Family, 10, FontStyle.Bold);
    internal static readonly Font Section = new Font(Family, 13, FontStyle.Bold);
    internal static readonly Font Title = new Font(Family, 24, FontStyle.Bold);
    internal static readonly Font Wordmark = new Font(Family, 16, FontStyle.Bold);

    /// <summary>
    /// Makes sure Reading, ReadingStrong and ReadingHeading are non-null before any caller uses
    /// them, using the detected UI family at size 11.
    /// </summary>
    static DesktopTheme()
    {
        SetReadingFont(null, 11);
    }

    /// <summary>
    /// Bad input is coerced, not rejected. For example, ("Georgia", 15) keeps Georgia, replaces 15
    /// with 11 and uses the key Georgia|11, while (null, 12) uses the detected UI family at 12. A
    /// pair seen before returns the cached objects instead of allocating new fonts.
    /// </summary>
    internal static void SetReadingFont(string family, int size)
    {
        if (!ReadingFamilies.Contains((family))) family = Family;
        if (!ReadingSizes.Contains(size)) size = 11;
        var key = family + "|" + size;
        Font[] fonts;
        if (!ReadingFonts.TryGetValue(key, out fonts))
        {
            // The heading font is bold and two points larger than the body size, for example 13 pt
            // bold for an 11 pt reading size.
            fonts = new[] { new Font(family, size), new Font(family, size, FontStyle.Bold), new Font(family, size + 2, FontStyle.Bold) };
            ReadingFonts.Add(key, fonts);
        }
        Reading = fonts[0];
        ReadingStrong = fonts[1];
        ReadingHeading = fonts[2];
    }

    /// <summary>
    /// When the requested family is not installed, GDI+ substitutes another one and Name reports
    /// the substitute. Comparing Name therefore tells whether Inter is present. The probe font is
    /// disposed right away.
    /// </summary>
    private static string FindFamily()
    {
        using (var candidate = new Font("Inter", 10))
            return candidate.Name == "Inter" ? "Inter" : "Segoe UI";
    }

    /// <summary>
    /// Any id that matches no palette, null included, falls back to the first palette, so a missing
    /// or stale stored value still gives a usable palette.
    /// </summary>
    internal static AppearancePalette Find(string id)
    {
        return Palettes.FirstOrDefault(palette => palette.Id == id) ?? Palettes[0];
    }

    // A single recolor keeps every existing control instance attached to its UI state
    internal static void Apply(AppearancePalette palette, Control window = null)
    {
        // current is set before Recolor because Recolor and shortcuts such as Ink read Current.
        // Without a window, only new controls and later paints see the new palette. Applying the
        // palette that is already current skips the tree walk.
        var previous = Current;
        current = palette;
        if (window != null && previous != palette)
            Recolor(window, previous, palette);
    }

    /// <summary>
    /// ShouldSerializeValue is true only for a colour set explicitly on this control. Inherited
    /// ambient colours are therefore left alone and follow the parent once the parent is mapped.
    /// Match leaves any colour that belongs to no palette role unchanged.
    /// </summary>
    private static void Recolor(Control control, AppearancePalette previous, AppearancePalette next)
    {
        var properties = TypeDescriptor.GetProperties(control);
        if (properties["BackColor"].ShouldSerializeValue(control))
            control.BackColor = previous.Match(control.BackColor, next);
        if (properties["ForeColor"].ShouldSerializeValue(control))
            control.ForeColor = previous.Match(control.ForeColor, next);
        // Flat-style border, hover and press colours live on FlatAppearance, outside BackColor and
        // ForeColor, so they are mapped separately.
        var button = control as Button;
        if (button != null)
        {
            button.FlatAppearance.BorderColor = previous.Match(button.FlatAppearance.BorderColor, next);
            button.FlatAppearance.MouseOverBackColor = previous.Match(button.FlatAppearance.MouseOverBackColor, next);
            button.FlatAppearance.MouseDownBackColor = previous.Match(button.FlatAppearance.MouseDownBackColor, next);
        }
        // A context menu is not one of the control's children, so the walk never reaches it; it is
        // set to the new surface and ink directly.
        if (control.ContextMenuStrip != null)
        {
            control.ContextMenuStrip.BackColor = next.Surface;
            control.ContextMenuStrip.ForeColor = Ink;
        }
        // Input-style controls without an explicit colour get paper and ink here. This makes the
        // colour explicit, so the next Apply maps it through Match.
        if (control is TextBoxBase || control is ComboBox || control is ListBox)
        {
            if (!properties["BackColor"].ShouldSerializeValue(control)) control.BackColor = next.Paper;
            if (!properties["ForeColor"].ShouldSerializeValue(control)) control.ForeColor = next.Ink;
        }
        // Each parent is recoloured before its children. Invalidate then makes owner-drawn
        // controls, which read Current while painting, redraw.
        foreach (Control child in control.Controls) Recolor(child, previous, next);
        control.Invalidate();
    }

    /// <summary>
    /// Builds a RoundedButton whose colour properties capture the palette current at creation.
    /// Recolor maps those properties on later palette switches, while the button's own painting
    /// reads Current directly. The hint text defaults to the label.
    /// </summary>
    internal static Button Button(string text, bool primary = false, string hintAction = null)
    {
        var button = new RoundedButton(primary)
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(58, 34),
            Padding = new Padding(6, 0, 6, 0),
            Margin = new Padding(0, 2, 6, 2),
            FlatStyle = FlatStyle.Flat,
            Font = Strong,
            UseVisualStyleBackColor = false,
            BackColor = primary ? Primary : Surface,
            ForeColor = primary ? Current.ButtonText : Ink
        };
        button.FlatAppearance.BorderColor = primary ? Primary : Border;
        button.FlatAppearance.MouseOverBackColor = primary ? Current.Hover : Canvas;
        // Only primary buttons react when Enabled changes. The handler reads Current when it
        // fires, so it uses whichever palette is active at that moment.
        if (primary)
            button.EnabledChanged += (_, __) =>
            {
                // Disabled must still look like a button, just unmistakably inert
                button.BackColor = button.Enabled ? Primary : Current.Selection;
                button.FlatAppearance.BorderColor = button.BackColor;
                button.ForeColor = button.Enabled ? Current.ButtonText : Muted;
            };
        ButtonHints.Attach(button, hintAction ?? text);
        return button;
    }

    internal static GraphicsPath RoundedPath(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // The corner diameter is capped by the shorter side. For example, bounds of 100×30 with
        // radius 20 give min(40, 30) = 30, so the short ends become half circles.
        int diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        // A diameter under two pixels would make degenerate arcs, so a plain rectangle is used
        // instead.
        if (diameter < 2)
        {
            path.AddRectangle(bounds);
            return path;
        }
        // The arcs run clockwise from the top-left corner, starting at 180, 270, 0 and 90 degrees,
        // and CloseFigure joins the last arc back to the first.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    internal static void PaintSurface(Graphics graphics, Rectangle bounds, int radius,
        Color fill, Color border)
    {
        // Bounds thinner than two pixels draw nothing. The anti-alias setting stays on the
        // Graphics after this call returns.
        if (bounds.Width < 2 || bounds.Height < 2) return;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = RoundedPath(bounds, radius))
        using (var brush = new SolidBrush(fill))
        {
            graphics.FillPath(brush, path);
            // A fully transparent border colour means no outline is drawn, which is how inactive
            // navigation buttons appear.
            if (border.A != 0)
                using (var pen = new Pen(border))
                    graphics.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// The palette is passed in rather than read from Current. The gradient runs from Sidebar to
    /// SidebarEnd at 78 degrees, so the colour changes mostly from top to bottom.
    /// </summary>
    internal static void PaintSidebar(Graphics graphics, Rectangle bounds, AppearancePalette palette)
    {
        if (bounds.Width < 1 || bounds.Height < 1) return;
        using (var brush = new LinearGradientBrush(bounds, palette.Sidebar, palette.SidebarEnd, 78f))
            graphics.FillRectangle(brush, bounds);
    }

    /// <summary>
    /// Paints the sidebar gradient as its background. It redraws on every resize because the
    /// gradient depends on the full client size.
    /// </summary>
    internal sealed class SidebarLayout : TableLayoutPanel
    {
        internal SidebarLayout()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            PaintSidebar(e.Graphics, ClientRectangle, Current);
        }
    }

    /// <summary>
    /// A panel drawn as a rounded card. Editor switches to the paper fill and a smaller radius, and
    /// Emphasized uses the metal border. The transparent back colour lets the base paint show the
    /// parent behind the rounded corners.
    /// </summary>
    internal sealed class RoundedPanel : Panel
    {
        internal bool Editor { get; set; }
        internal bool Emphasized { get; set; }

        internal RoundedPanel()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            // Inset by one pixel so the outline pen stays inside the client area.
            var bounds = Rectangle.Inflate(ClientRectangle, -1, -1);
            // The radius scales with DPI from a 96-DPI baseline, with a floor of 5. At 144 DPI,
            // for example, an editor gets round(13.5) = 14 and a normal card gets 18.
            int radius = Math.Max(5, (int)Math.Round((Editor ? 9 : 12) * e.Graphics.DpiX / 96f));
            // Focus anywhere inside the panel beats emphasis, and emphasis beats the plain border.
            var border = ContainsFocus ? Current.Primary : Emphasized ? Current.Metal : Border;
            PaintSurface(e.Graphics, bounds, radius, Editor ? Paper : Surface, border);
        }

        /// <summary>
        /// ContainsFocus changes on enter and leave, so the panel repaints to update its border.
        /// </summary>
        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            Invalidate();
        }

        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            Invalidate();
        }
    }

    /// <summary>
    /// A fully owner-drawn button. It tracks hover, press and focus itself and reads Current on
    /// every paint, so its painted look follows palette switches. Navigation marks sidebar-style
    /// buttons, and ActivePage highlights the current one.
    /// </summary>
    internal sealed class RoundedButton : Button
    {
        private readonly bool primary;
        private bool hovered;
        private bool pressed;
        internal bool Navigation { get; set; }
        internal bool ActivePage { get; set; }

        internal RoundedButton(bool primary = false)
        {
            this.primary = primary;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        /// <summary>
        /// Autosized buttons grow to fit the whole single-line label. For example, 80-pixel text
        /// with padding of 6 on each side needs at least 80 + 12 + 6 = 98 pixels.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            var preferred = base.GetPreferredSize(proposedSize);
            if (!AutoSize) return preferred;
            var textSize = TextRenderer.MeasureText(Text, Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // The complete label is required; Padding can never shorten button text
            return new Size(Math.Max(preferred.Width, textSize.Width + Padding.Horizontal + 6), preferred.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // With no parent, the canvas colour fills the corners. Otherwise the parent's
            // background is painted into this Graphics, shifted by the button's location, so the
            // corners outside the rounded shape match what lies behind them, such as the sidebar
            // gradient.
            if (Parent == null) e.Graphics.Clear(Canvas);
            else
            {
                var state = e.Graphics.Save();
                e.Graphics.TranslateTransform(-Left, -Top);
                InvokePaintBackground(Parent, new PaintEventArgs(e.Graphics, Bounds));
                e.Graphics.Restore(state);
            }
            var bounds = Rectangle.Inflate(ClientRectangle, -1, -1);
            // A button this small gets only the background.
            if (bounds.Width < 8 || bounds.Height < 8) return;

            var palette = Current;
            bool focused = Focused && ShowFocusCues;
            bool active = hovered || pressed;
            // Navigation buttons ignore Enabled for their fill: the active page uses Selected,
            // hover or press uses Selection, and otherwise the fill is transparent. Other buttons
            // use Row when disabled; when enabled they use Hover or Primary if primary, else
            // Selection or Surface, depending on state.
            Color fill;
            if (Navigation)
                fill = ActivePage ? palette.Selected : active ? palette.Selection : Color.Transparent;
            else if (!Enabled) fill = palette.Row;
            else fill = primary ? (active ? palette.Hover : palette.Primary) : (active ? palette.Selection : palette.Surface);
            // Keyboard focus outranks everything for the border. A disabled primary button falls
            // through to Metal or Border, like an ordinary button.
            Color border = focused ? palette.Primary
                : Navigation ? (ActivePage ? palette.Metal : Color.Transparent)
                : primary && Enabled ? palette.Primary : active ? palette.Metal : Border;
            // Uses the same DPI scaling as RoundedPanel, with a fixed base of 9.
            int radius = Math.Max(5, (int)Math.Round(9 * e.Graphics.DpiX / 96f));
            PaintSurface(e.Graphics, bounds, radius, fill, border);

            // Disabled text is always Muted. The active navigation page uses Highlight.
            Color foreground = !Enabled ? Muted
                : primary ? palette.ButtonText
                : Navigation && ActivePage ? palette.Highlight : Ink;
            // Text is laid out inside the padding across the full height. EndEllipsis trims text
            // that does not fit, and NoPrefix shows ampersands literally.
            var textBounds = Rectangle.FromLTRB(Padding.Left, 0, Width - Padding.Right, Height);
            var textFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                | TextFormatFlags.EndEllipsis | (Navigation ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, foreground, textFlags);

            // The dotted focus ring sits three pixels inside the surface. On primary buttons it
            // uses the button-text colour so it stays visible against the primary fill.
            if (focused)
            {
                var inset = Rectangle.Inflate(bounds, -3, -3);
                using (var focusPath = RoundedPath(inset, Math.Max(2, radius - 3)))
                using (var focusPen = new Pen(primary ? palette.ButtonText : palette.Primary)
                { DashStyle = DashStyle.Dot })
                    e.Graphics.DrawPath(focusPen, focusPath);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            Invalidate();
        }

        /// <summary>
        /// Only a left-button press shows the pressed look; any other button clears it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            pressed = e.Button == MouseButtons.Left;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            pressed = false;
            Invalidate();
        }

        /// <summary>
        /// If capture is lost without a mouse-up, this clears the pressed state so the button is
        /// not left drawn as pressed.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            if (!Capture) pressed = false;
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }

    /// <summary>
    /// A small logo drawn in a 36-by-36 design space and scaled to the control's size; at 72×72,
    /// for example, every coordinate doubles. Tab navigation skips it.
    /// </summary>
    internal sealed class BrandMark : Control
    {
        internal BrandMark()
        {
            Size = new Size(36, 36);
            TabStop = false;
            AccessibleName = "OutNet";
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Save and Restore bracket the scale transform so later painting on the same Graphics
            // is not scaled.
            var state = e.Graphics.Save();
            e.Graphics.ScaleTransform(Width / 36f, Height / 36f);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var frame = new GraphicsPath())
            using (var fill = new LinearGradientBrush(new Rectangle(0, 0, 36, 36), Current.Glint, Current.Metal, 115))
            using (var dot = new SolidBrush(Ink))
            using (var pen = new Pen(Ink, 2.4f))
            {
                // Draws a rounded square with corners of diameter 14, filled with a Glint-to-Metal
                // gradient. Over it goes a two-segment line through three nodes, each capped by a
                // six-pixel dot centred on the node.
                frame.AddArc(1, 1, 14, 14, 180, 90);
                frame.AddArc(21, 1, 14, 14, 270, 90);
                frame.AddArc(21, 21, 14, 14, 0, 90);
                frame.AddArc(1, 21, 14, 14, 90, 90);
                frame.CloseFigure();
                e.Graphics.FillPath(fill, frame);
                e.Graphics.DrawLines(pen, new[]
                {
                    new Point(10, 23), new Point(18, 14), new Point(26, 18)
                });
                foreach (var node in new[] { new Point(10, 23), new Point(18, 14), new Point(26, 18) })
                    e.Graphics.FillEllipse(dot, node.X - 3, node.Y - 3, 6, 6);
            }
            e.Graphics.Restore(state);
        }
    }

    /// <summary>
    /// The label fills its cell, truncates with an ellipsis and shows ampersands literally instead
    /// of as mnemonic markers.
    /// </summary>
    internal static Label Label(string text, Font font, Color color)
    {
        return new Label
        {
            Text = text,
            Font = font,
            ForeColor = color,
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0),
            UseMnemonic = false
        };
    }

    internal static Button MenuButton(string text, params ToolStripItem[] commands)
    {
        // The arrow is added to the visible text, but the hint keeps the plain label. A click
        // opens the menu under the button's left edge, and since the menu is also the
        // ContextMenuStrip, right-clicking opens it too. The menu is not in the control tree, so
        // it is disposed along with the button.
        var button = Button(text + "  ▾", false, text);
        var menu = new ContextMenuStrip { Font = Body, BackColor = Surface, ForeColor = Ink };
        menu.Items.AddRange(commands);
        button.ContextMenuStrip = menu;
        button.Click += (_, __) => menu.Show(button, 0, button.Height);
        button.Disposed += (_, __) => menu.Dispose();
        return button;
    }
}
