/*
 * Draws a loading indicator. TileWave paints a 3x3 grid of rounded tiles whose size and opacity
 * pulse in a diagonal wave. OpeningLoader places a 32x32 TileWave beside a dimmed text label, with
 * a second copy of the text over it that a moving gradient mask sweeps across. Both start
 * animating when they become visible or loaded, but only if the system client-area animation
 * setting is on, and both stop on Unloaded. When not animating, the tiles draw at a fixed phase
 * and the text shows at full opacity with no shine.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PDFX;

/// <summary>Tiles-wave indicator with a locked orange gradient.</summary>
internal sealed class TileWave : FrameworkElement
{
    /// <summary>
    /// Elapsed time drives the wave phase; it restarts from zero each time animation starts.
    /// </summary>
    private readonly Stopwatch _clock = new Stopwatch();
    /// <summary>
    /// Records whether Frame is subscribed, so Stop unsubscribes only once and OnRender can pick
    /// between the animated and the static phase.
    /// </summary>
    private bool _running;
    public TileWave()
    {
        IsVisibleChanged += (_, _) => UpdateAnimation();
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => Stop();
    }
    private void UpdateAnimation()
    {
        // Stopping first keeps repeated Loaded and IsVisibleChanged events from subscribing Frame
        // twice.
        Stop();
        if (IsVisible && IsLoaded && SystemParameters.ClientAreaAnimation)
        {
            _clock.Restart();
            _running = true;
            CompositionTarget.Rendering += Frame;
        }
        // Redraws even when not started, so the static phase replaces the last animated frame.
        InvalidateVisual();
    }
    private void Stop()
    {
        if (_running) CompositionTarget.Rendering -= Frame;
        _running = false;
        _clock.Stop();
    }
    private void Frame(object? sender, EventArgs e) => InvalidateVisual();
    protected override void OnRender(DrawingContext context)
    {
        // Tiles are laid out on a 32-unit square: 8-unit cells at 0, 12 and 24, stretched to the
        // actual size.
        context.PushTransform(new ScaleTransform(ActualWidth / 32.0, ActualHeight / 32.0));
        Brush brush = OrangeGradient;
        double t = _clock.Elapsed.TotalSeconds;
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                // Phase lies in 0..1 with a one-second period, and each diagonal step lags by 0.5
                // rad; at t=0 the top-left tile gets 0.5 and the bottom-right tile gets
                // (1+sin(-2))/2 ≈ 0.045.
                double phase = _running ? (1.0 + Math.Sin(t * Math.PI * 2.0 / 1.0 - (row + col) * 0.5)) / 2.0 : 0.75;
                // Size ranges from 6.5 to 8, centred in its cell; phase 0.5 gives size 7.25 and
                // offset 0.375.
                double size = 6.5 + phase * 1.5;
                double offset = (8 - size) / 2;
                context.PushOpacity(0.22 + phase * 0.78);
                context.DrawRoundedRectangle(brush, null, new Rect(col * 12 + offset, row * 12 + offset, size, size), 1.5, 1.5);
                // Pops this tile's opacity; the Pop after the loops removes the scale.
                context.Pop();
            }
        }
        context.Pop();
    }
    private static readonly Brush OrangeGradient = CreateGradient();
    private static Brush CreateGradient()
    {
        LinearGradientBrush brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops = new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString("#FFAC72")!, 0),
                new GradientStop((Color)ColorConverter.ConvertFromString("#ED713C")!, 0.5),
                new GradientStop((Color)ColorConverter.ConvertFromString("#C84D20")!, 1)
            }
        };
        // Freezing makes the single static brush immutable so it can be shared by every instance.
        brush.Freeze();
        return brush;
    }
}

/// <summary>Wave loader with a centered shimmering text label.</summary>
public sealed class OpeningLoader : StackPanel
{
    /// <summary>
    /// The change callback copies each new value into both text blocks.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(OpeningLoader), new PropertyMetadata("Opening your document…", (o, e) => ((OpeningLoader)o).UpdateText((string)e.NewValue)));
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
    private readonly TextBlock _label = new TextBlock();
    private readonly TextBlock _shine = new TextBlock();
    /// <summary>
    /// The mask's RelativeTransform works in units of the text's width, so X = -1 starts the bright
    /// band fully off to the left.
    /// </summary>
    private readonly TranslateTransform _sweep = new TranslateTransform(-1, 0);
    private readonly TileWave _tiles = new TileWave();
    public OpeningLoader()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Center;
        _tiles.Width = _tiles.Height = 32;
        _tiles.HorizontalAlignment = HorizontalAlignment.Center;
        _tiles.Margin = new Thickness(0, 0, 16, 0);
        Children.Add(_tiles);
        Grid textHost = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // Both blocks share one Grid cell, so the shine sits exactly over the label.
        foreach (TextBlock block in new[] { _label, _shine })
        {
            block.FontSize = 16;
            block.FontWeight = FontWeights.Medium;
            block.HorizontalAlignment = HorizontalAlignment.Center;
            block.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            textHost.Children.Add(block);
        }
        _label.Opacity = 0.65;
        _shine.OpacityMask = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            RelativeTransform = _sweep,
            GradientStops = new GradientStopCollection(
            [
                new GradientStop(Colors.Transparent, 0.1),
                new GradientStop(Color.FromArgb(65, 255, 255, 255), 0.35),
                new GradientStop(Colors.White, 0.5),
                new GradientStop(Color.FromArgb(65, 255, 255, 255), 0.65),
                new GradientStop(Colors.Transparent, 0.9)
            ])
        };
        Children.Add(textHost);
        // The callback fires only on changes, so the default text is applied here by hand.
        UpdateText(Text);
        IsVisibleChanged += (_, _) => UpdateAnimation();
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => _sweep.BeginAnimation(TranslateTransform.XProperty, null);
    }
    private void UpdateText(string text)
    {
        _label.Text = text;
        _shine.Text = text;
    }
    private void UpdateAnimation()
    {
        // Passing null removes any running sweep, so a restart never stacks animations.
        _sweep.BeginAnimation(TranslateTransform.XProperty, null);
        if (!IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            _shine.Visibility = Visibility.Collapsed;
            _label.Opacity = 1;
            return;
        }
        _label.Opacity = 0.65;
        _shine.Visibility = Visibility.Visible;
        // Each 1.8 s cycle holds the band at -1 for 0.35 s, eases it to 1.2 by 1.1 s, then holds
        // it off to the right until the cycle repeats.
        DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(1.8), RepeatBehavior = RepeatBehavior.Forever };
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.35))));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.1)), new SineEase { EasingMode = EasingMode.EaseInOut }));
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.8))));
        _sweep.BeginAnimation(TranslateTransform.XProperty, animation);
    }
}
