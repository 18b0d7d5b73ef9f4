/*
 * A Border that presents itself to UI automation as one Group element with the class name
 * StatusTile, hiding whatever it contains.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace PostgresBackup.Desktop;

/// <summary>
/// A header status tile, exposed to UI automation as a single group without children.
/// </summary>
public class StatusTile : Border
{
    protected override AutomationPeer OnCreateAutomationPeer() => new StatusTileAutomationPeer(this);

    private sealed class StatusTileAutomationPeer : FrameworkElementAutomationPeer
    {
        public StatusTileAutomationPeer(StatusTile owner) : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Group;

        protected override string GetClassNameCore() => "StatusTile";

        protected override bool IsControlElementCore() => true;

        protected override bool IsContentElementCore() => true;

        /// <summary>
        /// Returning null gives the peer no children, so automation clients see the tile as one
        /// element rather than walking its contents.
        /// </summary>
        protected override List<AutomationPeer>? GetChildrenCore() => null;
    }
}
