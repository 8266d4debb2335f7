using System.Windows;
using System.Windows.Controls;

namespace Telranex.App;

internal sealed class ContextMenuItemStyleSelector : StyleSelector
{
    public override Style? SelectStyle(object? item, DependencyObject container)
    {
        // Plain MenuItem containers return null and keep the default style; only subclasses of
        // MenuItem get the Telranex menu style.
        if (container is not System.Windows.Controls.MenuItem menuItem || menuItem.GetType() == typeof(System.Windows.Controls.MenuItem)) return null;
        return menuItem.TryFindResource("TelranexMenuItem") as Style;
    }
}
