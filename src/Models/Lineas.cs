using System.ComponentModel;
using SQLite;

namespace MauiApp6.Models
{
    /// <summary>A product line (category). Lines made on the tablet have negative ids until synced.</summary>
    public class Lineas : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        [PrimaryKey]
        public int IdLinea { get; set; }

        public string NombreLinea { get; set; } = string.Empty;

        public int? IdImagenLinea { get; set; }

        [Ignore]
        public ImageSource? ImgSource { get; set; }

        /// <summary>The line chosen on the sales screen.</summary>
        [Ignore]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public override string ToString() => NombreLinea;
    }
}
