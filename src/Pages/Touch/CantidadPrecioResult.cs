namespace MauiApp6.Pages.Touch
{
    /// <summary>What CantidadPopup returns: the quantity and the price chosen (0 when none was chosen).</summary>
    public record CantidadPrecioResult(decimal Cantidad, decimal Precio);
}
