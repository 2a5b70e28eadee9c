using System.Windows;

namespace CyroZo;

internal sealed class MainWindow : Window
{
    private readonly bool standalone;
    private bool shutdownAllowed;

    internal MainWindow(string? target, bool standalone)
    {
        this.standalone = standalone;
        Title = "VelmeTix";
    }

    internal void Start(bool hidden) { if (!hidden) Show(); }

    internal void Reveal() { Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate(); }

    internal void AllowSystemShutdown() => shutdownAllowed = true;
}
