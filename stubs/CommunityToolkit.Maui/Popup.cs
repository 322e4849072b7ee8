// Stand-in for CommunityToolkit.Maui's Popup: a view shown over the page until it closes with a result.
// Here it is shown as a modal page holding the popup's content.
namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        internal TaskCompletionSource<object?> Resultado { get; } = new();

        public void Close(object? result = null) => Resultado.TrySetResult(result);
    }

    public static class PopupExtensions
    {
        public static async Task<object?> ShowPopupAsync(this Page page, Popup popup)
        {
            var contenedor = new ContentPage { Content = popup, BackgroundColor = Colors.Transparent };
            await page.Navigation.PushModalAsync(contenedor, false);
            var resultado = await popup.Resultado.Task;
            await page.Navigation.PopModalAsync(false);
            return resultado;
        }
    }
}
