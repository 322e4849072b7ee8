using System.Globalization;
using MauiApp6.Models;

namespace MauiApp6.Converters
{
    /// <summary>A picture's bytes (or the same bytes as base64 text) to an image source.</summary>
    public class ByteArrayToImageSourceConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
        {
            byte[] datos => ImagenDesdeBytes.Crear(datos),
            string base64 when base64.Length > 0 => ImagenDesdeBytes.Crear(System.Convert.FromBase64String(base64)),
            _ => null
        };

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
