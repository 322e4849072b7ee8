using MauiApp6.Models;
using MauiApp6.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace MauiApp6.ViewModels;

/// <summary>
/// View model for the touch sales screen. It loads lines and products once from the local database,
/// then filters products in memory when a line is chosen.
/// </summary>
public class VentasTouchViewModel : BindableObject
{
    private readonly DatabaseService _dbService;

    // Variable de estado para el spinner de carga
    private bool _isLoading = true;
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            _isLoading = value;
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    // Conexión de solo lectura
    private SQLite.SQLiteAsyncConnection? _dbLectura;

    // Colecciones
    public ObservableCollection<Lineas> Lineas { get; set; } = new();
    /// <summary>
    /// Holds every loaded product. Filtering reads from this list, so switching line never queries
    /// the database again.
    /// </summary>
    private List<Producto> _todosLosProductos = new List<Producto>(); // Memoria temporal

    // Propiedades de UI
    private Lineas _lineaSeleccionada;
    public Lineas LineaSeleccionada
    {
        get => _lineaSeleccionada;
        // The previous line is unmarked before the new one is stored, so only one line has
        // IsSelected true. Assigning null clears the mark but leaves ProductosVisibles as it was.
        set
        {
            // 1. Desmarcamos la anterior si existía
            if (_lineaSeleccionada != null)
            {
                _lineaSeleccionada.IsSelected = false;
            }

            _lineaSeleccionada = value;

            // 2. Marcamos la nueva
            if (_lineaSeleccionada != null)
            {
                _lineaSeleccionada.IsSelected = true;
            }

            OnPropertyChanged(nameof(LineaSeleccionada));

            // Disparamos el filtrado
            if (_lineaSeleccionada != null)
            {
                OnFiltrarPorLinea(_lineaSeleccionada);
            }
        }
    }

    private ObservableCollection<Producto> _productosVisibles = new ObservableCollection<Producto>();
    public ObservableCollection<Producto> ProductosVisibles
    {
        get => _productosVisibles;
        set { _productosVisibles = value; OnPropertyChanged(nameof(ProductosVisibles)); }
    }

    private Producto _productoSeleccionado;
    public Producto ProductoSeleccionado
    {
        get => _productoSeleccionado;
        set { _productoSeleccionado = value; OnPropertyChanged(nameof(ProductoSeleccionado)); }
    }

    // Comandos
    public ICommand AgregarProductoCommand { get; }
    public ICommand FiltrarPorLineaCommand { get; }

    public VentasTouchViewModel(DatabaseService dbService)
    {
        _dbService = dbService;

        // Comando para filtrar al tocar una línea
        FiltrarPorLineaCommand = new Command<Lineas>((lineaTocada) =>
        {
            // Simplemente asignamos la línea. El 'set' de arriba hace el trabajo de desmarcar la anterior.
            LineaSeleccionada = lineaTocada;
        });

        // The load is started without awaiting. IsLoading begins as true, so the spinner shows
        // before the load runs.
        CargarLineasAsync();
    }

    private async void CargarLineasAsync()
    {
        IsLoading = true;
        try
        {
            // 1. Conexión de Lectura
            string dbPath = Path.Combine(FileSystem.AppDataDirectory, "RenreRo.db3");
            // The screen only reads, so the connection is opened read-only.
            _dbLectura = new SQLite.SQLiteAsyncConnection(dbPath, SQLite.SQLiteOpenFlags.ReadOnly);

            // 2. Cargar LÍNEAS
            var lineasDb = await _dbLectura.Table<Lineas>().ToListAsync();

            // Traemos productos Y TODAS SUS IMÁGENES
            _todosLosProductos = await _dbLectura.Table<Producto>().ToListAsync();

            // Creamos un diccionario de imágenes de inventario: Clave=Id, Valor=Bytes
            var imagenesInventario = (await _dbLectura.Table<ImagenesInventario>().ToListAsync())
                                     .ToDictionary(img => img.IdImagen, img => img.DatosImagen);

            // Asignamos la imagen byte[] a cada producto basándonos en su IdImagen
            foreach (var p in _todosLosProductos)
            {
                if (p.IdImagen.HasValue)
                {
                    if (imagenesInventario.TryGetValue(p.IdImagen.Value, out byte[] imgData))
                    {
                        if (imgData != null && imgData.Length > 0)
                        {
                            // FromStream calls the factory each time the picture is read, so it
                            // must return a new stream over the bytes rather than one shared
                            // stream.
                            p.ImgSource = ImageSource.FromStream(() => new MemoryStream(imgData));
                        }
                    }
                }
            }

            // 3. Asignamos las imágenes a las LÍNEAS
            Lineas.Clear();
            // A repeated IdImagenLinea makes ToDictionary throw. The catch below then ends the
            // load with no lines shown.
            var imagenesLinea = (await _dbLectura.Table<ImagenLinea>().ToListAsync())
                                .ToDictionary(img => img.IdImagenLinea, img => img.DatosImagen);

            // Each line gets its ImgSource before it is added, so it appears in the list with its
            // picture already set.
            foreach (var linea in lineasDb)
            {
                if (linea.IdImagenLinea.HasValue)
                {
                    if (imagenesLinea.TryGetValue(linea.IdImagenLinea.Value, out byte[] imgData))
                    {
                        if (imgData != null && imgData.Length > 0)
                        {
                            linea.ImgSource = ImageSource.FromStream(() => new MemoryStream(imgData));
                        }
                    }
                }

                // 🔥 SOLO DESPUÉS DE TENER IMAGEN
                Lineas.Add(linea);
            }
            // 4. TRUCO VISUAL: Seleccionar la primera línea automáticamente
            LineaSeleccionada = Lineas.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Errors are only logged. Lines already added stay on screen.
            Console.WriteLine($"Error al cargar líneas: {ex.Message}");
        }
        finally
        {
            // Runs on error too, so the spinner never stays visible.
            IsLoading = false; // 👈 esto oculta el spinner
        }
    }

    private void OnFiltrarPorLinea(Lineas linea)
    {
        if (linea == null)
        {
            return;
        }

        // Si el ID es 0 (Todos), usamos todos los productos sin filtrar
        IEnumerable<Producto> productosEnLinea;

        // A line with IdLinea 0 stands for all products.
        if (linea.IdLinea == 0)
        {
            productosEnLinea = _todosLosProductos;
        }
        else
        {
            productosEnLinea = _todosLosProductos.Where(p => p.IdLinea == linea.IdLinea);
        }

        // Replacing the collection raises one PropertyChanged for the whole list instead of one
        // change per item.
        ProductosVisibles = new ObservableCollection<Producto>(productosEnLinea);

        System.Console.WriteLine($"El usuario seleccionó: {linea.NombreLinea}");
    }

}
