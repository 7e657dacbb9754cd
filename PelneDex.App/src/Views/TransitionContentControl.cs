/*
 * Content host that animates each new piece of content in, fading from transparent to opaque while
 * sliding up 16 pixels over 280 ms with an ease-out curve.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PelneDex.App.Views;

public sealed class TransitionContentControl : ContentControl
{
    private readonly TranslateTransform _translate = new();

    public TransitionContentControl() => RenderTransform = _translate;

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);

        // Clearing the content plays no animation.
        if (newContent is null)
        {
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = ease,
        });

        // The slide uses the same duration and easing as the fade, so both finish together with
        // the content at its normal position.
        _translate.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
    }
}
