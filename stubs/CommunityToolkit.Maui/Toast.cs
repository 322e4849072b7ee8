// Stand-in for CommunityToolkit.Maui's Toast: a short message over the screen. With no screen here, showing
// one hands its text to whoever draws the screen (the host).
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        string Text { get; }

        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    public class Toast : IToast
    {
        /// <summary>Raised with the text of every toast shown.</summary>
        public static event Action<string>? Mostrado;

        public string Text { get; private init; } = string.Empty;

        public ToastDuration Duration { get; private init; }

        public double TextSize { get; private init; }

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
            new Toast { Text = message, Duration = duration, TextSize = textSize };

        public Task Show(CancellationToken token = default)
        {
            Mostrado?.Invoke(Text);
            return Task.CompletedTask;
        }
    }
}
