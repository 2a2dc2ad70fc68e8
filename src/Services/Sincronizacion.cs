/*
 * Hosted service that, on start, registers code-page encodings and then runs DoWorkAsync on a
 * timer, first at once and then every 120 seconds.
 */
using Endpoints.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System.Text;
using Newtonsoft;

namespace Endpoints.Services
{
    public partial class Sincronizacion : IHostedService, IDisposable
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<Sincronizacion> _logger;
        private bool _workingSync = false;
        private Timer _timer;
        public Sincronizacion(ILogger<Sincronizacion> logger, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            _scopeFactory = scopeFactory;
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Servicio de sincronización de pacientes arrancado.");

            // Registrar CodePages
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // The Timer does not await the async callback, so a tick can begin while the previous
            // DoWorkAsync is still running.
            _timer = new Timer(
            async state => await DoWorkAsync(state),
            null,
            TimeSpan.Zero,
            TimeSpan.FromSeconds(120));

            // Returns at once; all later work runs on timer threads.
            return Task.CompletedTask;
        }
    }
}
