/*
 * Part of the partial Sincronizacion hosted service, holding its database context and helpers that
 * turn minutes and hours into milliseconds.
 */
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
        private DBContext _context;
        #endregion
        #region Methods

        private void doWork(object state)
        {
            
           
        }

        /// <summary>
        /// minutes(5) = 5 * 60 * 1000 = 300000 ms; the arithmetic is int, so inputs above 35791
        /// wrap past int.MaxValue.
        /// </summary>
        static int minutes(int minutes)
        {
            return minutes * 60 * 1000;
        }

        /// <summary>
        /// hours(2) = 2 * minutes(60) = 7200000 ms; 597 hours or more exceeds the int range.
        /// </summary>
        static int hours(int hs)
        {
            return hs * minutes(60);
        }
        #endregion
    }
}
