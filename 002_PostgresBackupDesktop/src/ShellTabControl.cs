using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace PostgresBackup.Desktop;

/// <summary>
/// A TabControl that exposes its own automation peer.
/// </summary>
public class ShellTabControl : TabControl
{
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new ShellTabControlAutomationPeer(this);
}

/// <summary>
/// Reports the tab items where the items host sits in the visual tree, alongside the
/// peers of the control's other visual children, and leaves out the selected content host.
/// </summary>
public sealed class ShellTabControlAutomationPeer : TabControlAutomationPeer
{
    public ShellTabControlAutomationPeer(ShellTabControl owner) : base(owner)
    {
    }

    /// <summary>
    /// Builds the child list in visual-tree order, with the tab items spliced in where the items
    /// panel sits.
    /// </summary>
    protected override List<AutomationPeer> GetChildrenCore()
    {
        var items = base.GetChildrenCore() ?? [];
        var children = new List<AutomationPeer>();
        var itemsAdded = false;
        AddReal(Owner, children, items, ref itemsAdded);
        // When no items host panel is found in the template, the tab items are still reported,
        // first in the list.
        if (!itemsAdded) children.InsertRange(0, items);
        return children;
    }

    private static void AddReal(DependencyObject parent, List<AutomationPeer> children,
        List<AutomationPeer> items, ref bool itemsAdded)
    {
        // The descent stops at any element that has a peer, so that peer's own subtree supplies
        // its children.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is Panel { IsItemsHost: true })
            {
                children.AddRange(items);
                itemsAdded = true;
            }
            else if (child is ContentPresenter { Name: "PART_SelectedContentHost" })
            {
                // The selected content host and everything beneath it are skipped.
                continue;
            }
            else if (child is System.Windows.UIElement element &&
                     UIElementAutomationPeer.CreatePeerForElement(element) is { } peer)
            {
                children.Add(peer);
            }
            else
            {
                AddReal(child, children, items, ref itemsAdded);
            }
        }
    }
}
