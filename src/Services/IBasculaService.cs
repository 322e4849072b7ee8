namespace MauiApp6.Services
{
    /// <summary>A scale the app connects to by its model name; weights arrive in kilograms.</summary>
    public interface IBasculaService
    {
        bool EstaConectada { get; }

        event EventHandler<decimal>? PesoRecibido;

        event EventHandler<string>? EstadoCambiado;

        Task ConectarAsync(string nombreModelo);

        Task DesconectarAsync();
    }
}
