/*
 * Starts the launcher: it loads referenced assemblies from embedded resources, then runs a
 * self-test, renders the window to a PNG, or opens the interactive window as a single instance.
 * Main only installs the resolver, and Run holds the code that needs those assemblies.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using MessageBox = System.Windows.MessageBox;

namespace Jarvis.Launcher;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A missing assembly is looked up as the embedded resource `Dependencies.<name>.dll` and
        // loaded from memory, and returning null leaves the load to fail normally.
        AppDomain.CurrentDomain.AssemblyResolve += static (_, e) =>
        {
            string resource = "Dependencies." + new AssemblyName(e.Name).Name + ".dll";
            using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (source is null) return null;
            using var buffer = new MemoryStream();
            source.CopyTo(buffer);
            return Assembly.Load(buffer.ToArray());
        };
        return Run(args);
    }

    private static int Run(string[] args)
    {
        // Arguments after `--self-test` are passed on unchanged, and its result becomes the exit
        // code.
        if (args.Length > 0 && args[0] == "--self-test")
            return LauncherChecks.Run(args.Skip(1).ToArray());
        // Render mode lays out a preview MainWindow at 940x650 without showing it, then writes a
        // PNG to the path in the second argument, with or without the settings view.
        if (args.Length == 2 && (args[0] == "--render" || args[0] == "--render-settings"))
        {
            new Application();
            var window = new MainWindow(preview: true);
            window.ShowSettings(args[0] == "--render-settings");
            var content = (FrameworkElement)window.Content;
            content.Measure(new Size(940, 650));
            content.Arrange(new Rect(0, 0, 940, 650));
            content.UpdateLayout();
            var capture = new RenderTargetBitmap(940, 650, 96, 96, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(16, 13, 11)), null, new Rect(0, 0, 940, 650));
                // The content is drawn as a brush into an 868x597 inset at (36, 28), so a dark
                // border surrounds the scaled window.
                context.DrawRectangle(new VisualBrush(content), null, new Rect(36, 28, 868, 597));
            }
            capture.Render(drawing);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(capture));
            using var output = File.Create(args[1]);
            encoder.Save(output);
            return 0;
        }
        // The `Local\` mutex limits the launcher to one instance per session, and the `using`
        // holds it until Run returns after the window closes.
        using var mutex = new Mutex(initiallyOwned: true, "Local\\JarvisAssistantLauncher", out bool first);
        if (!first)
        {
            MessageBox.Show("Лаунчер Jarvis уже открыт.", "Jarvis Launcher");
            return 0;
        }
        var app = new Application();
        // Marking the exception handled shows its message and keeps the application running.
        app.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show("Не удалось завершить операцию. " + e.Exception.Message, "Jarvis Launcher");
            e.Handled = true;
        };
        app.Run(new MainWindow());
        return 0;
    }
}
