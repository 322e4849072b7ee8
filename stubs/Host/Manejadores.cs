// Part of the host (MAUI's platform layer): handlers with no native view behind them, so the app's
// Application, Window and pages have a MauiContext, get their appearing events and can show alerts.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace RenreRo.Host
{
    public sealed class ManejadorNulo : ElementHandler<IElement, object>
    {
        public ManejadorNulo() : base(new PropertyMapper<IElement>(), new CommandMapper<IElement>())
        {
        }

        protected override object CreatePlatformElement() => new();
    }

    public sealed class ManejadorVistaNulo : ViewHandler<IView, object>
    {
        // A navigation page's handler finishes each push and pop at once.
        private static readonly CommandMapper<IView> Comandos = new()
        {
            [nameof(IStackNavigation.RequestNavigation)] = (h, v, a) => ((IStackNavigation)v).NavigationFinished(((NavigationRequest)a!).NavigationStack)
        };

        public ManejadorVistaNulo() : base(new PropertyMapper<IView>(), Comandos)
        {
        }

        protected override object CreatePlatformView() => new();
    }

    /// <summary>The app's services, plus the alert dialog that MAUI asks the platform for.</summary>
    public sealed class ServiciosHost : IServiceProvider, IKeyedServiceProvider
    {
        public const string ClaveAlerta = "Microsoft.Maui.Controls.DisplayAlert";

        private readonly IServiceProvider _app;
        private readonly Func<Page, AlertArguments, Task<bool>> _alerta;

        public ServiciosHost(IServiceProvider app, Func<Page, AlertArguments, Task<bool>> alerta)
        {
            _app = app;
            _alerta = alerta;
        }

        public object? GetService(Type serviceType) => _app.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            ClaveAlerta.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? _alerta
                : ((IKeyedServiceProvider)_app).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType}.");
    }
}
