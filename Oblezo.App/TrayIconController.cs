/*
 * Shows the app in the Windows notification area with a themed right-click menu, and turns clicks
 * into events that the owner handles. The constructor builds the icon hidden, then wires
 * double-click and each menu item to the matching event. The icon appears only after Show is
 * called. SetRecordingLabels can later rewrite the two recording items. The static palette is
 * shared by the menu's own colours, the nested renderer and its colour table, so all three paint
 * consistently.
 */
using System.Drawing;
using System.IO;

using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WpfApplication = System.Windows.Application;
using WinFormsArrowDirection = System.Windows.Forms.ArrowDirection;
using WinFormsColor = System.Drawing.Color;
using WinFormsColorTranslator = System.Drawing.ColorTranslator;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsOrientation = System.Windows.Forms.Orientation;
using WinFormsPen = System.Drawing.Pen;
using WinFormsPoint = System.Drawing.Point;
using WinFormsProfessionalColorTable = System.Windows.Forms.ProfessionalColorTable;
using WinFormsProfessionalRenderer = System.Windows.Forms.ToolStripProfessionalRenderer;
using WinFormsRectangle = System.Drawing.Rectangle;
using WinFormsResult = System.Windows.Forms.DialogResult;
using WinFormsSolidBrush = System.Drawing.SolidBrush;
using WinFormsToolStrip = System.Windows.Forms.ToolStrip;
using WinFormsToolStripDropDownMenu = System.Windows.Forms.ToolStripDropDownMenu;
using WinFormsToolStripItem = System.Windows.Forms.ToolStripItem;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsToolStripRenderer = System.Windows.Forms.ToolStripRenderer;
using WinFormsToolStripRenderEventArgs = System.Windows.Forms.ToolStripRenderEventArgs;
using WinFormsToolStripArrowRenderEventArgs = System.Windows.Forms.ToolStripArrowRenderEventArgs;
using WinFormsToolStripItemRenderEventArgs = System.Windows.Forms.ToolStripItemRenderEventArgs;
using WinFormsToolStripItemTextRenderEventArgs = System.Windows.Forms.ToolStripItemTextRenderEventArgs;
using WinFormsToolStripSeparatorRenderEventArgs = System.Windows.Forms.ToolStripSeparatorRenderEventArgs;
using WinFormsToolStripSystemRenderer = System.Windows.Forms.ToolStripSystemRenderer;

namespace Oblezo.App;

public sealed class TrayIconController : IDisposable
{
    /// <summary>
    /// Palette read by both nested classes as well as the menu setup. A colour changed here changes
    /// every place that uses it.
    /// </summary>
    private static readonly WinFormsColor Panel = WinFormsColorTranslator.FromHtml("#17141F");
    private static readonly WinFormsColor Border = WinFormsColorTranslator.FromHtml("#2A2438");
    private static readonly WinFormsColor Accent = WinFormsColorTranslator.FromHtml("#8B5CF6");
    private static readonly WinFormsColor TextPrimary = WinFormsColorTranslator.FromHtml("#F5F3FA");

    /// <summary>
    /// Owns the context menu through its ContextMenuStrip property. Dispose releases only this
    /// object.
    /// </summary>
    private readonly WinFormsNotifyIcon _notifyIcon;
    /// <summary>
    /// The two recording items are kept as fields because SetRecordingLabels rewrites their text
    /// after construction. The other items are never touched again.
    /// </summary>
    private readonly WinFormsToolStripMenuItem _recordMicItem;
    private readonly WinFormsToolStripMenuItem _recordPcItem;

    /// <summary>
    /// The controller never acts on these itself. RestoreRequested fires from both the double-click
    /// and the first menu item, so handlers must tolerate either source.
    /// </summary>
    public event EventHandler? RestoreRequested;
    public event EventHandler? ExitRequested;
    public event EventHandler? RecordMicRequested;
    public event EventHandler? RecordPcRequested;

    public TrayIconController()
    {
        // Starts hidden, so nothing appears in the notification area until Show is called.
        _notifyIcon = new WinFormsNotifyIcon
        {
            Icon = CreateIcon(),
            Text = "Oblezo",
            Visible = false
        };
        // Double-clicking the icon does the same as the "Ouvrir Oblezo" item.
        _notifyIcon.DoubleClick += (_, _) => RestoreRequested?.Invoke(this, EventArgs.Empty);

        // The custom renderer draws backgrounds, separators and borders. ShowImageMargin is off,
        // so items have no icon column on the left.
        var menu = new WinFormsContextMenuStrip
        {
            Renderer = new OblezoMenuRenderer(),
            BackColor = Panel,
            ForeColor = TextPrimary,
            ShowImageMargin = false
        };

        var restoreItem = new WinFormsToolStripMenuItem("Ouvrir Oblezo");
        restoreItem.Click += (_, _) => RestoreRequested?.Invoke(this, EventArgs.Empty);

        _recordMicItem = new WinFormsToolStripMenuItem("Enregistrement Micro");
        _recordMicItem.Click += (_, _) => RecordMicRequested?.Invoke(this, EventArgs.Empty);

        _recordPcItem = new WinFormsToolStripMenuItem("Enregistrement Système");
        _recordPcItem.Click += (_, _) => RecordPcRequested?.Invoke(this, EventArgs.Empty);

        var exitItem = new WinFormsToolStripMenuItem("Quitter Oblezo");
        exitItem.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);

        // Order gives three groups split by separators: open, the two recording actions, then
        // quit.
        menu.Items.Add(restoreItem);
        menu.Items.Add(new WinFormsToolStripSeparator());
        menu.Items.Add(_recordMicItem);
        menu.Items.Add(_recordPcItem);
        menu.Items.Add(new WinFormsToolStripSeparator());
        menu.Items.Add(exitItem);

        _notifyIcon.ContextMenuStrip = menu;
    }

    public void Show() => _notifyIcon.Visible = true;

    public void Hide() => _notifyIcon.Visible = false;

    public void Dispose() => _notifyIcon.Dispose();

    /// <summary>
    /// Rebuilds each label from its fixed prefix rather than appending, so repeated calls never
    /// stack suffixes. For example, "Ctrl+F1" gives "Enregistrement Micro (Ctrl+F1)". Until the
    /// first call, the items show the bare labels set in the constructor.
    /// </summary>
    public void SetRecordingLabels(string micHotkeyText, string systemHotkeyText)
    {
        _recordMicItem.Text = $"Enregistrement Micro ({micHotkeyText})";
        _recordPcItem.Text = $"Enregistrement Système ({systemHotkeyText})";
    }

    /// <summary>
    /// Loads the icon from the WPF pack resources. A missing resource raises FileNotFoundException,
    /// which propagates out of the constructor.
    /// </summary>
    private static Icon CreateIcon()
    {
        var iconResource = WpfApplication.GetResourceStream(new Uri("pack://application:,,,/Assets/oblezo.ico"))
            ?? throw new FileNotFoundException("Assets/oblezo.ico is missing from the application resources.");
        // The using closes the resource stream when the method returns or if the Icon constructor
        // throws.
        using var iconStream = iconResource.Stream;
        return new Icon(iconStream);
    }

    private sealed class OblezoMenuRenderer : WinFormsProfessionalRenderer
    {
        public OblezoMenuRenderer()
            : base(new EmptyColorTable())
        {
        }

        /// <summary>
        /// Replaces the base drawing entirely, so no gradient or item border is painted. The
        /// rectangle starts at the origin because the graphics here is relative to the item.
        /// </summary>
        protected override void OnRenderMenuItemBackground(WinFormsToolStripItemRenderEventArgs e)
        {
            var rect = new WinFormsRectangle(WinFormsPoint.Empty, e.Item.Size);
            var color = e.Item.Selected || e.Item.Pressed ? Accent : Panel;
            using var brush = new WinFormsSolidBrush(color);
            e.Graphics.FillRectangle(brush, rect);
        }

        protected override void OnRenderItemText(WinFormsToolStripItemTextRenderEventArgs e)
        {
            // Forces the text colour before delegating, so base still handles layout and drawing
            // but never uses its default colour.
            e.TextColor = TextPrimary;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(WinFormsToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new Pen(Border);
            // Draws one horizontal line at mid-height, inset 4 pixels on each side. For example, a
            // separator 100 wide and 6 high gets a line from (4,3) to (96,3).
            var y = e.Item.Height / 2;
            e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
        }

        protected override void OnRenderToolStripBorder(WinFormsToolStripRenderEventArgs e)
        {
            using var pen = new Pen(Border);
            // Width and height are reduced by 1 because a one-pixel rectangle outline covers its
            // right and bottom edge pixels. A 200 by 100 menu gets an outline from (0,0) to
            // (199,99), staying inside the strip.
            e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }
    }

    /// <summary>
    /// Supplies colours for the parts the base renderer still paints from its colour table: the
    /// drop-down background, image margin and borders. These then match the palette instead of the
    /// system theme.
    /// </summary>
    private sealed class EmptyColorTable : WinFormsProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Panel;
        public override Color ImageMarginGradientBegin => Panel;
        public override Color ImageMarginGradientMiddle => Panel;
        public override Color ImageMarginGradientEnd => Panel;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Accent;
    }
}
