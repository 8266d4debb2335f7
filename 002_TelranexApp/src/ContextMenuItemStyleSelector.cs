using System.Windows;
using System.Windows.Controls;

namespace Telranex.App;

internal sealed class ContextMenuItemStyleSelector : StyleSelector
{
    public override Style? SelectStyle(object? item, DependencyObject container)
    {
        // Every MenuItem container gets the Telranex menu style; any other container keeps its own.
        if (container is not System.Windows.Controls.MenuItem menuItem) return null;
        return menuItem.TryFindResource("TelranexMenuItem") as Style;
    }
}
