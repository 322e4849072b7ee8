/*
 * Builds a plain-text ticket and sends it to the printer saved in settings. The ticket has a date
 * line, a dash rule, one line per item with its quantity, name and subtotal, another rule, and the
 * sum of all subtotals. The call does not return until the Bluetooth write finishes.
 */
using System.Text;
using MauiApp6.Models;
using MauiApp6.Services;

namespace MauiApp6.Hardware
{
    /// <summary>Prints the quick-sale ticket's lines on the connected printer (32 columns fit both papers).</summary>
    public static class PrintHelper
    {
        private const int Columnas = 32;

        public static void Imprimir(List<Producto> items)
        {
            // Throws before any text is built when the saved printer is not paired.
            var impresora = BluetoothHelper.ImpresoraConectada ?? throw new InvalidOperationException("No hay impresora conectada.");
            var texto = new StringBuilder();
            texto.AppendLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            texto.AppendLine(new string('-', Columnas));
            foreach (var item in items)
                texto.AppendLine(ServicioImpresionTickets.Renglon($"{item.Cantidad} {item.Nombre}", item.SubtotalGlobal.ToString("C2"), Columnas));
            texto.AppendLine(new string('-', Columnas));
            texto.AppendLine(ServicioImpresionTickets.Renglon("TOTAL", items.Sum(i => i.SubtotalGlobal).ToString("C2"), Columnas));
            BluetoothHelper.ImprimirTextoAsync(impresora, texto.ToString()).GetAwaiter().GetResult();
        }
    }
}
