using Endpoints.Models;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Endpoints.Classes;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using static System.Collections.Specialized.BitVector32;

namespace Endpoints.Services
{
    public partial class Sincronizacion : IHostedService, IDisposable
    {
        #region Properties
        private Timer _timer;
        private DBContext _context;
        #endregion
        #region Methods

        public Sincronizacion(DBContext context)
        {
            _context = context;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {

            _timer = new Timer(doWork, null, 0, hours(24));//cada 24 horas                                                                                                           
            return Task.CompletedTask;
        }

        private void doWork(object state)
        {
            
           
        }

        static int minutes(int minutes)
        {
            return minutes * 60 * 1000;
        }

        static int hours(int hs)
        {
            return hs * minutes(60);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
        #endregion
    }
}
