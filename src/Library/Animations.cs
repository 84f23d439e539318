/*
 * Fades a WPF element in or out by animating its Opacity with a one-child Storyboard over the
 * given number of milliseconds. FadeIn makes the element visible before the fade starts. FadeOut
 * waits the same duration and then hides the element.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace Dalnerex.Library;
internal class Animations
{
    public static void FadeIn(FrameworkElement element, int millisecondsDuration)
    {
        element.Visibility = Visibility.Visible;
        Storyboard storyboard = new Storyboard();
        // Because From is fixed at 0, an element that is already partly visible first jumps to
        // fully transparent and then fades up.
        DoubleAnimation opacityAnimation = new DoubleAnimation
        {
            Duration = TimeSpan.FromMilliseconds(millisecondsDuration),
            From = 0,
            To = 1,
        };

        Storyboard.SetTarget(opacityAnimation, element);
        Storyboard.SetTargetProperty(opacityAnimation,
            new PropertyPath(UIElement.OpacityProperty));
        storyboard.Children.Add(opacityAnimation);
        storyboard.Begin();
    }

    public static async void FadeOut(FrameworkElement element, int millisecondsDuration)
    {
        Storyboard storyboard = new Storyboard();
        DoubleAnimation opacityAnimation = new DoubleAnimation
        {
            Duration = TimeSpan.FromMilliseconds(millisecondsDuration),
            From = 1,
            To = 0,
        };

        Storyboard.SetTarget(opacityAnimation, element);
        Storyboard.SetTargetProperty(opacityAnimation,
            new PropertyPath(UIElement.OpacityProperty));
        storyboard.Children.Add(opacityAnimation);
        storyboard.Begin();
        // The delay matches the animation length, so the element is hidden only once it has faded
        // out. Being async void, the method returns to its caller here, before the element is
        // hidden.
        await Task.Delay(millisecondsDuration);
        element.Visibility = Visibility.Hidden;
    }
}
