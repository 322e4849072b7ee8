namespace MauiApp6.Tests;

public class InicioTests
{
    [Fact]
    public void LaAppAbreEnInicioYDesdeAhiSeLlegaACadaPagina()
    {
        using var s = new Sesion();
        Assert.StartsWith("=== Inicio ===", s.Pantalla);

        var paginas = new (string Boton, string Titulo)[]
        {
            ("Ventas", "VentasPage"), ("Venta rápida", "Venta rápida"), ("Nuevo producto", "Alta de Producto"),
            ("Editar producto", "Buscar producto"), ("Nueva categoría", "Registrar Nueva Categoría"),
            ("Historial de ventas", "Historial de ventas"), ("Sincronización", "SincronizacionPage"), ("Configuración", "Configuración"),
        };
        foreach (var (boton, titulo) in paginas)
        {
            s.App.Tocar(boton);
            Assert.StartsWith($"=== {titulo} ===", s.Pantalla);
            s.App.Atras();
        }

        s.App.Tocar("Configuración");
        foreach (var (boton, titulo) in new[] { ("Configurar báscula", "ConfigurarBasculaPage"), ("Probar báscula KUNHONG", "Probar Báscula KUNHONG"),
                     ("Báscula USB Rhino", "PruebaBasculaPage"), ("Vincular dispositivo", "VincularPage"), ("Registrar empresa", "RegistroPage") })
        {
            s.App.Tocar(boton);
            Assert.StartsWith($"=== {titulo} ===", s.Pantalla);
            s.App.Atras();
        }
    }
}
