/*
 * Builds a borderless modal password window from a XAML string parsed at runtime, then looks up
 * its parts by name and wires their events. A masked PasswordBox and a plain TextBox hold the same
 * text, and the eye button switches which one is visible. Unlock is enabled only while the
 * password is non-empty, and clicking it accepts the dialog. Cancel, the close button and Escape
 * all close it without accepting. On close both fields are wiped, except that the masked box keeps
 * its text when the dialog was accepted so Password can still be read. Two extra methods let the
 * toggle be checked on its own and the rendered card be saved as a PNG.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PDFX;

/// <summary>In-app password prompt styled to match PDFX (no native OS dialog).</summary>
internal sealed class PasswordPrompt : Window
{
    /// <summary>
    /// Masked field and the only source that Password reads.
    /// </summary>
    private readonly PasswordBox _input;
    /// <summary>
    /// Plain-text twin of _input, shown only while _showPassword is true.
    /// </summary>
    private readonly TextBox _revealed;
    private bool _showPassword;
    /// <summary>
    /// Guard for copying text between the two fields: writing to one raises the other's change
    /// event, and this flag stops that event from writing straight back.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// After an accepted close this still returns the typed text, because Closed clears _input only
    /// when DialogResult is not true.
    /// </summary>
    internal string Password => _input.Password;

    internal PasswordPrompt(Window owner, bool incorrect)
    {
        Owner = owner;
        Title = "Enter password · PDFX";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        // AllowsTransparency requires WindowStyle.None, and WPF throws if it is combined with any
        // other style. Together with the transparent Background, only the rounded card and its
        // 16-unit margin are visible.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Applies the app's implicit Window style. FindResource throws if no such resource exists.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Background = Brushes.Transparent;
        Cursor = Cursors.Arrow;

        // Every x:Name in this markup is looked up later through FindName and cast, so renaming an
        // element here breaks those casts at runtime. UnlockButton starts disabled and has
        // IsDefault set, so Enter submits only after something has been typed. CancelButton has
        // IsCancel set.
        var card = (Border)XamlReader.Parse(@"<Border xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" Background=""#141414"" CornerRadius=""22"" Padding=""26"" Margin=""16"">
  <Border.Resources>
    <ControlTemplate x:Key=""FieldTemplate"" TargetType=""PasswordBox""><ScrollViewer x:Name=""PART_ContentHost"" Padding=""{TemplateBinding Padding}""/></ControlTemplate>
    <ControlTemplate x:Key=""RevealTemplate"" TargetType=""TextBox""><ScrollViewer x:Name=""PART_ContentHost"" Padding=""{TemplateBinding Padding}""/></ControlTemplate>
    <Style x:Key=""PlainButton"" TargetType=""Button"">
      <Setter Property=""Cursor"" Value=""Arrow""/><Setter Property=""FocusVisualStyle"" Value=""{x:Null}""/>
      <Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""Button""><Border x:Name=""Surface"" Background=""{TemplateBinding Background}"" CornerRadius=""10"" Padding=""{TemplateBinding Padding}""><ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/></Border><ControlTemplate.Triggers><Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Surface"" Property=""Opacity"" Value=""0.8""/></Trigger><Trigger Property=""IsEnabled"" Value=""False""><Setter TargetName=""Surface"" Property=""Opacity"" Value=""0.45""/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>
    </Style>
  </Border.Resources>
  <StackPanel>
    <Grid Margin=""0,0,0,22"">
      <Grid.ColumnDefinitions><ColumnDefinition Width=""82""/><ColumnDefinition Width=""*""/><ColumnDefinition Width=""28""/></Grid.ColumnDefinitions>
      <Grid Width=""72"" Height=""76"" HorizontalAlignment=""Left"">
        <Path Data=""M 12,4 L 48,4 L 64,20 L 64,64 Q 64,72 56,72 L 12,72 Q 4,72 4,64 L 4,12 Q 4,4 12,4 Z"">
          <Path.Fill><LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1""><GradientStop Color=""#FFAC72"" Offset=""0""/><GradientStop Color=""#ED713C"" Offset=""0.5""/><GradientStop Color=""#C84D20"" Offset=""1""/></LinearGradientBrush></Path.Fill>
        </Path>
        <Path Data=""M 48,4 L 48,14 Q 48,20 54,20 L 64,20 Z"" Fill=""#FFC69D""/>
        <Path Data=""M 13,23 L 13,17 C 13,10 25,10 25,17 L 25,23 M 11,23 L 27,23 L 27,37 L 11,37 Z M 19,28 L 19,32"" Stroke=""White"" StrokeThickness=""2.3"" StrokeLineJoin=""Round"" StrokeStartLineCap=""Round"" StrokeEndLineCap=""Round""/>
        <TextBlock Text=""***"" Foreground=""White"" FontSize=""17"" FontWeight=""Bold"" HorizontalAlignment=""Left"" VerticalAlignment=""Top"" Margin=""34,23,0,0""/>
        <Path Data=""M 12,51 L 40,51 M 12,57 L 50,57 M 12,63 L 31,63"" Stroke=""#FFF1E6"" StrokeThickness=""3"" StrokeStartLineCap=""Round"" StrokeEndLineCap=""Round""/>
      </Grid>
      <StackPanel Grid.Column=""1"" VerticalAlignment=""Center"" Margin=""0,0,8,0"">
        <TextBlock Text=""Enter password"" Foreground=""White"" FontSize=""25"" FontWeight=""SemiBold""/>
        <TextBlock Text=""This PDF is protected. Enter its password to unlock it."" Foreground=""#99FFFFFF"" FontSize=""14"" TextWrapping=""NoWrap"" Margin=""0,7,0,0""/>
      </StackPanel>
      <Button x:Name=""CloseButton"" Grid.Column=""2"" Style=""{StaticResource PlainButton}"" Background=""Transparent"" Padding=""4"" Width=""28"" Height=""28"" VerticalAlignment=""Top"" ToolTip=""Close (Esc)""><Path Data=""M 1,1 L 15,15 M 15,1 L 1,15"" Stroke=""#B3FFFFFF"" StrokeThickness=""1.6"" Width=""16"" Height=""16""/></Button>
    </Grid>
    <Border Background=""#242424"" CornerRadius=""11"" Height=""48"">
      <Grid><Grid.ColumnDefinitions><ColumnDefinition Width=""*""/><ColumnDefinition Width=""44""/></Grid.ColumnDefinitions>
        <PasswordBox x:Name=""PasswordInput"" PasswordChar=""*"" FontSize=""17"" Foreground=""White"" CaretBrush=""White"" Background=""Transparent"" BorderThickness=""0"" Padding=""14,12"" Cursor=""IBeam"" Template=""{StaticResource FieldTemplate}""/>
        <TextBox x:Name=""RevealedInput"" Visibility=""Collapsed"" FontSize=""17"" Foreground=""White"" CaretBrush=""White"" Background=""Transparent"" BorderThickness=""0"" Padding=""14,12"" Cursor=""IBeam"" Template=""{StaticResource RevealTemplate}""/>
        <Button x:Name=""EyeButton"" Grid.Column=""1"" Style=""{StaticResource PlainButton}"" Background=""Transparent"" Padding=""10"" ToolTip=""Show password""><Path x:Name=""EyePath"" Data=""M 1,10 C 5,0 15,0 19,10 C 15,20 5,20 1,10 Z M 13,10 A 3,3 0 1 1 7,10 A 3,3 0 1 1 13,10"" Stroke=""#B3FFFFFF"" StrokeThickness=""1.5"" Width=""20"" Height=""20""/></Button>
      </Grid>
    </Border>
    <TextBlock x:Name=""ErrorLabel"" Foreground=""#FFAC72"" FontSize=""13"" TextWrapping=""Wrap"" Margin=""0,10,0,0"" Visibility=""Collapsed""/>
    <Grid Margin=""0,20,0,0""><Grid.ColumnDefinitions><ColumnDefinition Width=""*""/><ColumnDefinition Width=""*""/></Grid.ColumnDefinitions>
      <Button x:Name=""CancelButton"" Style=""{StaticResource PlainButton}"" Content=""Cancel"" Foreground=""White"" FontSize=""14"" Background=""#242424"" Padding=""12"" Margin=""0,0,6,0"" IsCancel=""True""/>
      <Button x:Name=""UnlockButton"" Grid.Column=""1"" Style=""{StaticResource PlainButton}"" Content=""Unlock document"" Foreground=""#141414"" FontSize=""14"" FontWeight=""SemiBold"" Background=""#ED713C"" Padding=""12"" Margin=""6,0,0,0"" IsDefault=""True"" IsEnabled=""False""/>
    </Grid>
  </StackPanel>
</Border>");
        Content = card;
        _input = (PasswordBox)card.FindName("PasswordInput");
        _revealed = (TextBox)card.FindName("RevealedInput");
        var open = (Button)card.FindName("UnlockButton");
        var eye = (Button)card.FindName("EyeButton");
        foreach (var b in new[] { open, eye, (Button)card.FindName("CancelButton"), (Button)card.FindName("CloseButton") })
            b.Cursor = Cursor;
        _input.PasswordChanged += (_, _) =>
        {
            // This runs before the _syncing check so it still fires when the change comes from the
            // revealed box. For example, typing "a" there sets Password during a sync, and Unlock
            // is enabled anyway.
            open.IsEnabled = _input.Password.Length > 0;
            if (_syncing) return;
            _syncing = true;
            _revealed.Text = _input.Password;
            _syncing = false;
        };
        _revealed.TextChanged += (_, _) =>
        {
            // Mirrors edits made in the visible box back into the masked one.
            if (_syncing) return;
            _syncing = true;
            _input.Password = _revealed.Text;
            _syncing = false;
        };
        eye.Click += (_, _) =>
        {
            _showPassword = !_showPassword;
            // Both fields always hold the same text, so swapping their visibility loses nothing.
            _input.Visibility = _showPassword ? Visibility.Collapsed : Visibility.Visible;
            _revealed.Visibility = _showPassword ? Visibility.Visible : Visibility.Collapsed;
            eye.ToolTip = _showPassword ? "Hide password" : "Show password";
            // Keeps the screen-reader name equal to the tooltip.
            AutomationProperties.SetName(eye, eye.ToolTip as string);
            ((System.Windows.Shapes.Path)card.FindName("EyePath")).Data = Geometry.Parse(_showPassword
                ? "M 1,10 C 5,0 15,0 19,10 C 15,20 5,20 1,10 Z M 2,2 L 18,18"
                : "M 1,10 C 5,0 15,0 19,10 C 15,20 5,20 1,10 Z M 13,10 A 3,3 0 1 1 7,10 A 3,3 0 1 1 13,10");
            if (_showPassword)
            {
                _revealed.Focus();
                // Puts the caret after the last character so typing continues at the end.
                _revealed.CaretIndex = _revealed.Text.Length;
            }
            else _input.Focus();
        };
        ((Button)card.FindName("CloseButton")).Click += (_, _) => Close();
        ((Button)card.FindName("CancelButton")).Click += (_, _) => Close();
        // Setting DialogResult closes a window opened with ShowDialog.
        open.Click += (_, _) => DialogResult = true;
        // Set by the caller when the previous attempt failed, so the retry shows the error line.
        if (incorrect)
        {
            var error = (TextBlock)card.FindName("ErrorLabel");
            error.Text = "That password didn’t work. Please try again.";
            error.Visibility = Visibility.Visible;
        }
        AutomationProperties.SetName(_input, "PDF password");
        AutomationProperties.SetName(_revealed, "Visible PDF password");
        AutomationProperties.SetName(eye, "Show password");
        // Focuses the masked field once the window is loaded, so the user can type immediately.
        Loaded += (_, _) => _input.Focus();
        // PreviewKeyDown catches Escape before the focused field sees it, and marks the key as
        // handled.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        Closed += (_, _) =>
        {
            // Raising _syncing first stops the clears from copying text across through the change
            // handlers.
            _syncing = true;
            // Accepting with "abc" leaves Password as "abc". Cancelling or closing leaves it as an
            // empty string.
            if (DialogResult != true) _input.Clear();
            _revealed.Clear();
            _syncing = false;
        };
    }

    /// <summary>
    /// Self-check of the reveal toggle. It types a sample value and toggles on, then checks that
    /// the plain box is visible and holds the same text. It edits the plain box and toggles off,
    /// then checks that the masked box is visible again and has taken the edit. It throws on any
    /// mismatch and finally clears the field.
    /// </summary>
    internal void VerifyInputToggle()
    {
        _input.Password = "sample-password";
        var eye = (Button)((Border)Content).FindName("EyeButton");
        eye.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The PasswordChar test confirms that revealing swaps controls rather than changing the
        // mask character.
        if (_input.PasswordChar != '*' || _revealed.Visibility != Visibility.Visible || _revealed.Text != Password)
            throw new Exception("Password reveal failed.");
        _revealed.Text = "changed-password";
        eye.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        if (_input.Visibility != Visibility.Visible || Password != "changed-password")
            throw new Exception("Password masking or synchronization failed.");
        _input.Clear();
    }

    internal void CapturePreview(string path)
    {
        // ActualWidth and ActualHeight are truncated to whole pixels at 96 DPI, so the window must
        // already be laid out. Only Content is rendered.
        var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight,
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(Content as FrameworkElement);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any existing file, and the using declaration disposes the stream
        // after Save.
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
