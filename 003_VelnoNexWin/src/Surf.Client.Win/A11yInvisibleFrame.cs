/*
 * Swaps a Frame's automation peer for one that reports it as neither a control nor a content
 * element, so UI Automation clients filtering on those views pass over the frame, while its own
 * class name keeps it identifiable.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace VelnoNex.Win;

public sealed class A11yInvisibleFrame : System.Windows.Controls.Frame
{
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new HiddenPeer(this);

    private sealed class HiddenPeer(A11yInvisibleFrame owner)
        : FrameworkElementAutomationPeer(owner)
    {
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
        protected override string GetClassNameCore() => nameof(A11yInvisibleFrame);
    }
}
