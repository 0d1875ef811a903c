/*
 * Replaces the default UI Automation peer of a content control with one that reports a Pane of
 * class "BoardHost".
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace VelnoNex.Win;

/// <summary>
/// Custom UIA peer for the shell content host.
/// Ensures board content is discoverable in UIA tree.
/// </summary>
public class BoardHost : ContentControl
{
    /// <summary>
    /// WPF calls this when automation first asks for the element's peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new BoardHostPeer(this);
    }

    private sealed class BoardHostPeer : FrameworkElementAutomationPeer
    {
        public BoardHostPeer(BoardHost owner) : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Pane;
        }

        protected override string GetClassNameCore()
        {
            return "BoardHost";
        }

        protected override bool IsControlElementCore()
        {
            return true;
        }

        /// <summary>
        /// Returning true here and in IsControlElementCore keeps the element in UIA's control and
        /// content views, which filtered tree walkers use.
        /// </summary>
        protected override bool IsContentElementCore()
        {
            return true;
        }
    }
}
