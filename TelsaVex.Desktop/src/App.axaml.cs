using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace TelsaVex.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Closing the window only minimizes it (MainWindow.OnClosing); the app ends when the window
        // really closes after RequestExit.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    MainWindow? Workbench => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;
    void Restore_Click(object? sender, EventArgs e) => Workbench?.RestoreWorkbench();
    void Exit_Click(object? sender, EventArgs e) => Workbench?.RequestExit();
}
