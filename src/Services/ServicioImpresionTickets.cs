/*
 * Builds a plain-text ticket at a fixed column width and sends it to a Bluetooth printer found by
 * name. CrearTicket lays out a header, then one description line and one quantity line per item,
 * then the totals. Centrar, Recortar and Renglon fit the lines to Columnas, which the 58 mm
 * subclass lowers from 48 to 32.
 */
using System.Text;
using MauiApp6.Hardware;
using MauiApp6.Models;

namespace MauiApp6.Services
{
    /// <summary>Prints a sale's ticket on the named Bluetooth printer, 48 columns wide (80 mm paper).</summary>
    public class ServicioImpresionTickets
    {
        protected virtual int Columnas => 48;

        public async Task ImprimirTicketAsync(string impresoraNombre, Ventas venta, Clientes cliente, List<VentasDetalle> detalles)
        {
            // If no printer has that name, this throws before anything is sent.
            var impresora = BluetoothHelper.BuscarImpresora(impresoraNombre)
                ?? throw new InvalidOperationException($"No se encontró la impresora \"{impresoraNombre}\".");
            await BluetoothHelper.ImprimirTextoAsync(impresora, CrearTicket(venta, cliente, detalles));
        }

        public string CrearTicket(Ventas venta, Clientes cliente, List<VentasDetalle> detalles)
        {
            var separador = new string('-', Columnas);
            var ticket = new StringBuilder();
            ticket.AppendLine(Centrar("TICKET DE VENTA"));
            ticket.AppendLine(separador);
            ticket.AppendLine(Renglon($"Venta #{venta.Id}", $"Caja {venta.VentaNumero}"));
            ticket.AppendLine(venta.Fecha.ToString("dd/MM/yyyy HH:mm"));
            ticket.AppendLine($"Cliente #{cliente.IdCliente}");
            ticket.AppendLine(separador);
            foreach (var detalle in detalles)
            {
                ticket.AppendLine(Recortar(detalle.Descripcion));
                ticket.AppendLine(Renglon($"  {detalle.Cantidad:0.###} x {detalle.Precio:C2}", detalle.ImporteTotal.ToString("C2")));
            }
            ticket.AppendLine(separador);
            ticket.AppendLine(Renglon("TOTAL", venta.Total.ToString("C2")));
            ticket.AppendLine(Renglon("Pagó con", venta.PagoCon.ToString("C2")));
            ticket.AppendLine(Renglon("Cambio", venta.Cambio.ToString("C2")));
            ticket.AppendLine(Centrar("¡Gracias por su compra!"));
            return ticket.ToString();
        }

        private string Recortar(string texto) => texto.Length > Columnas ? texto[..Columnas] : texto;

        /// <summary>
        /// Padding to this width centres the text. With 48 columns, "TICKET DE VENTA" (15
        /// characters) pads to (48 + 15) / 2 = 31, which leaves 16 spaces before it.
        /// </summary>
        private string Centrar(string texto) => Recortar(texto).PadLeft((Columnas + Math.Min(texto.Length, Columnas)) / 2);

        private string Renglon(string izquierda, string derecha) => Renglon(izquierda, derecha, Columnas);

        /// <summary>Left text and right-aligned amount on one line; the left text gives way to the amount.</summary>
        public static string Renglon(string izquierda, string derecha, int columnas)
        {
            // With 48 columns and a 7-character amount, espacio is 40. The left text is cut or
            // padded to 40 characters, then a space and the amount bring the line to 48. An amount
            // of 47 or more characters leaves espacio at 0.
            var espacio = Math.Max(columnas - derecha.Length - 1, 0);
            return (izquierda.Length > espacio ? izquierda[..espacio] : izquierda).PadRight(espacio) + " " + derecha;
        }
    }

    /// <summary>The same ticket for 58 mm paper: 32 columns.</summary>
    public class ServicioImpresionTickets58mm : ServicioImpresionTickets
    {
        protected override int Columnas => 32;
    }
}
