/*
 * Declares contracts a page can implement to report or take initial focus.
 */
using System.Windows;
namespace VelnoNex.Win;
public interface IA11yFocusTarget { bool InitialFocus { get; } }
public interface IFocusablePage { void FocusInitial(); }
