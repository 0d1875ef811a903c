/*
 * Gives the scroll viewer an automation peer excluded from the control and content views, so
 * clients filtering on those views pass over it, while the class name still identifies it in the
 * raw view.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace VelnoNex.Win;

/// <summary>Content host that exposes its document directly without UIA chrome.</summary>
public sealed class A11yInvisibleScrollViewer : ScrollViewer
{
    protected override AutomationPeer OnCreateAutomationPeer() => new HiddenPeer(this);

    private sealed class HiddenPeer(A11yInvisibleScrollViewer owner)
        : FrameworkElementAutomationPeer(owner)
    {
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
        protected override string GetClassNameCore() => nameof(A11yInvisibleScrollViewer);
    }
}
