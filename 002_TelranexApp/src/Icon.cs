using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telranex.App;

/// <summary>The icon glyphs the controls of a page carry.</summary>
internal static class Icon
{
    static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>A glyph of the icon font at the size of a control's label; it takes the text colour around it.</summary>
    internal static TextBlock ControlIcon(string glyph) => new()
    {
        Text = glyph,
        FontFamily = IconFont,
        FontSize = 16,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
}
