/*
 * Builds a borderless, transparent dialog for a PdfDocument, laid out as two columns of
 * label/value rows inside a rounded, shadowed card. The rows cover file facts, the current page's
 * size and view rotation, security permissions and five metadata fields. The constructor assembles
 * the whole visual tree and wraps the card in a Viewbox that only shrinks it to fit the owner. The
 * close button and Esc both go through Dismiss, which closes the window unless Embed has supplied
 * a callback. Embed must run after construction, because it takes the finished Content out of the
 * window for a host to place elsewhere.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Auto = System.Windows.Automation.AutomationProperties;
using WpfButton = System.Windows.Controls.Button;

namespace PDFX;

internal sealed class DocumentInfoWindow : Window
{
    /// <summary>
    /// Set only by Embed; while null, Dismiss closes this window itself.
    /// </summary>
    private Action? _dismiss;

    /// <summary>
    /// Returns the built Viewbox and closes the emptied window, so afterwards the close button runs
    /// dismiss instead of Close.
    /// </summary>
    internal FrameworkElement Embed(Action dismiss)
    {
        _dismiss = dismiss;
        var panel = (FrameworkElement)Content;
        // Content is cleared before returning so the panel has no parent here and can be added to
        // another container.
        Content = null;
        Close();
        return panel;
    }

    private void Dismiss()
    {
        if (_dismiss != null) _dismiss();
        else Close();
    }

    internal DocumentInfoWindow(Window owner, PdfDocument document, int page, int rotation = 0)
    {
        Owner = owner;
        Title = "Document information · PDFX";
        // Clamped to 600–860: an owner 1000 wide gives 936, so 860; an owner 500 wide gives 436,
        // so 600.
        Width = Math.Min(860, Math.Max(600, owner.ActualWidth - 64));
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF accepts AllowsTransparency only with WindowStyle.None, set above; with the
        // transparent background, only the card and its shadow are visible.
        AllowsTransparency = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Background = Brushes.Transparent;

        var card = new Border
        {
            Width = Width, // explicit so the Viewbox below scales the card down on small windows
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(30, 28, 30, 28),
            Margin = new Thickness(14),
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.20 }
        };
        card.SetResourceReference(Border.BackgroundProperty, "Panel");
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The negative top and right margins pull the close button into the card's padding, toward
        // its corner.
        var header = new Grid { Margin = new Thickness(0, -7, -7, 20) };
        header.Children.Add(new TextBlock { Text = "Document information", FontSize = 23, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        var close = new WpfButton
        {
            Content = new HugeIcon { Icon = "Cancel01", Width = 20, Height = 20, StrokeThickness = 1.5 },
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(7),
            Style = (Style)Application.Current.FindResource("GlassButton"),
            ToolTip = "Close Document information (I or Esc)"
        };
        var closeTip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        closeTip.Children.Add(new TextBlock { Text = "Close Document information", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(Color.FromRgb(248, 248, 248)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) });
        // The keycap style is looked up from the owner, so it must resolve there or FindResource
        // throws.
        var infoKeyStyle = (Style)owner.FindResource("ShortcutKeycap");
        closeTip.Children.Add(new ContentControl { Content = "I", Style = infoKeyStyle });
        closeTip.Children.Add(new TextBlock { Text = "or", Foreground = new SolidColorBrush(Color.FromRgb(248, 248, 248)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) });
        closeTip.Children.Add(new ContentControl { Content = "Esc", Style = infoKeyStyle });
        close.ToolTip = new ToolTip { Content = closeTip, Padding = new Thickness(12, 8, 12, 8), MaxWidth = 420 };
        ((HugeIcon)close.Content).SetResourceReference(HugeIcon.StrokeProperty, "Text");
        Auto.SetName(close, "Close Document information");
        close.Click += (_, _) => Dismiss();
        header.Children.Add(close);
        layout.Children.Add(header);

        var rows = new StackPanel();
        // Appends one row to rows: a fixed 115-wide muted label and a star-width value; the rows
        // are later redistributed into two columns.
        void Add(string label, string value)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(115) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var name = new TextBlock { Text = label, FontSize = 13, Margin = new Thickness(0, 2, 12, 0) };
            name.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            // Clamp long values (e.g. a freeform Title property often holds the
            // whole file path) so they can't push the dialog off screen.
            var text = new TextBlock { Text = value, FontSize = 14, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, MaxHeight = 65, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(text, 1);
            row.Children.Add(name);
            row.Children.Add(text);
            rows.Children.Add(row);
        }

        Add("File", Path.GetFileName(document.FilePath));
        Add("Location", document.FilePath);
        // Example: 3,145,728 bytes gives 3, shown as "3 MB (3,145,728 bytes)"; 524,288 bytes gives
        // 0.5, so it falls to "512 KB (524,288 bytes)".
        var size = document.FileSize / 1_048_576.0;
        Add("File size", size >= 1 ? $"{size:0.##} MB ({document.FileSize:N0} bytes)" : $"{document.FileSize / 1024.0:0.##} KB ({document.FileSize:N0} bytes)");
        Add("Pages", document.PageCount.ToString());
        // FileVersion packs major and minor as tens and units, so 17 shows "1.7"; zero or less
        // shows "Not available". Files without a .pdf extension get the "Preview PDF" label.
        Add(Path.GetExtension(document.FilePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "PDF version" : "Preview PDF", document.FileVersion > 0 ? $"{document.FileVersion / 10}.{document.FileVersion % 10}" : "Not available");
        // page is zero-based and also indexes Sizes, so it must be within the document's page
        // range.
        Add("Current page", (page + 1).ToString());
        var media = document.Sizes[page];
        // rotation counts quarter turns; an odd count swaps width and height, so rotation 1 shows
        // a landscape size and "90°".
        if (rotation % 2 != 0) media = new Size(media.Height, media.Width);
        // Sizes are in points, 72 per inch: 612 × 792 becomes 215.9 × 279.4 mm.
        Add("Page size", $"{media.Width * 25.4 / 72:0.#} × {media.Height * 25.4 / 72:0.#} mm");
        Add("View rotation", $"{rotation * 90}°");
        Add("Encrypted", document.IsEncrypted ? "Yes" : "No");
        Add("Text copying", document.CanCopy ? "Allowed" : "Restricted");
        Add("Printing", document.CanPrint ? (document.CanPrintHighQuality ? "Allowed" : "Low resolution only") : "Restricted");
        foreach (var name in new[] { "Title", "Author", "Subject", "Creator", "Producer" })
        {
            // Keys absent from Metadata show "-" so every field still gets a row.
            var value = document.Metadata.TryGetValue(name, out var known) ? known : "-";
            Add(name, value);
        }

        // Lay the rows out in two columns separated by a gap: reading
        // order along the left, then along the right. The metadata rows are
        // already in the order above.
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var entries = rows.Children.Cast<UIElement>().ToArray();
        rows.Children.Clear();
        // Rounds up so the left column takes the extra row on odd counts; the 16 rows added above
        // give 8 per column, File through Page size on the left.
        var perColumn = (entries.Length + 1) / 2;
        for (var i = 0; i < perColumn; i++) columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < entries.Length; i++)
        {
            Grid.SetColumn(entries[i], i < perColumn ? 0 : 2);
            // Right-hand rows restart at grid row 0 through the remainder.
            Grid.SetRow(entries[i], i % perColumn);
            // The last row of each column drops its bottom margin so the card padding alone spaces
            // the bottom edge.
            if (i == perColumn - 1 || i == entries.Length - 1)
                if (entries[i] is FrameworkElement last) last.Margin = new Thickness(0);
            columns.Children.Add(entries[i]);
        }
        Grid.SetRow(columns, 1);
        layout.Children.Add(columns);

        card.Child = layout;

        // Scale the whole card down, never up, when the window is small, instead
        // of clipping its contents.
        var scaler = new Viewbox { Child = card, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, MaxHeight = Math.Max(240, owner.ActualHeight - 80), MaxWidth = Width };
        Content = scaler;
        // PreviewKeyDown sees Esc before any focused child, and marking it handled stops it from
        // reaching that child.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Dismiss(); e.Handled = true; } };
    }
}
