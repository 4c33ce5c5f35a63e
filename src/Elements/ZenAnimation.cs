/*
 * Fades a button's background from its current colour to a target colour and returns a task that
 * completes when the fade ends, so callers can await one colour change before starting the next.
 */
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Core.Elements
{
    public static class ZenAnimation
    {
        /// <summary>
        /// Fades the button's background to color; the task ends with the animation, leaving
        /// exactly color set unless the animation was cancelled.
        /// </summary>
        public static Task ChangeButtonBackgroundColorTo(Button button, Color color, uint length = 250, Easing easing = null)
        {
            Color from = button.BackgroundColor ?? Colors.Transparent;
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();

            // Each channel, alpha included, moves linearly with t; for example red 0.2 to 1.0 at t
            // = 0.5 gives 0.6.
            Animation animation = new Animation(t => button.BackgroundColor = Color.FromRgba(
                from.Red + (color.Red - from.Red) * t,
                from.Green + (color.Green - from.Green) * t,
                from.Blue + (color.Blue - from.Blue) * t,
                from.Alpha + (color.Alpha - from.Alpha) * t));

            animation.Commit(button, nameof(ChangeButtonBackgroundColorTo), 16, length, easing, (value, cancelled) =>
            {
                if (!cancelled)
                {
                    button.BackgroundColor = color;
                }
                done.TrySetResult(cancelled);
            });

            return done.Task;
        }
    }
}
