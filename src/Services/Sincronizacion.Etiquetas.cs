/*
 * Pulls a patient's tags from the internment host over HTTP and mirrors them into the local
 * tables: each returned code/name pair creates or renames a tag row, links it to the patient, and
 * a new link also records a patient news entry. Failures are only written to the console, and
 * pending tracked changes are discarded so the shared context is not left dirty. The same class
 * stops and disposes the shared timer on host shutdown, and holds a helper that re-encodes text
 * through Latin-1 and UTF-8.
 */
using Microsoft.Extensions.Configuration;
using Endpoints.Models;

namespace Endpoints.Services
{
    public partial class Sincronizacion : IHostedService, IDisposable
    {
        /// <summary>
        /// Each tag is saved as soon as it is processed, so a failure midway keeps the tags and
        /// links already committed; only unsaved changes are dropped in the catch.
        /// </summary>
        private static void procesarEtiquetas(DBContext dbContext, Paciente pActual) {
            using (var httpClient = new HttpClient())
            {
                try {
                    // The episode is appended as the last path segment; a missing host setting
                    // concatenates as empty, leaving a path-only URL that Send rejects, which
                    // lands in the catch.
                    String url = Startup.Configuration["Sincronizacion:InternacionHost"] + "/InterfazInternacion/api/Paciente/GetEtiquetas/API_KEY_PLACEHOLDER/";
                    url += pActual.episodio;
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Add("Accept", "application/json");

                    // Send is synchronous and blocks the caller for up to the 30 second timeout; a
                    // timeout throws and is handled by the catch below.
                    var response = httpClient.Send(request);
                    var contentEtiquetas = "";
                    if (response.IsSuccessStatusCode)
                    {
                        contentEtiquetas = response.Content.ReadAsStringAsync().Result;
                        if (contentEtiquetas != null) {
                            dynamic respEtiquetas = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(contentEtiquetas);
                            // Only a result of 0 is processed; data is walked as a JSON object, so
                            // a body like {"result":0,"data":{"X1":"Sample"}} yields code "X1" and
                            // name "Sample".
                            if ( respEtiquetas != null && (respEtiquetas.result == 0) ) {
                                foreach(var etiqueta in respEtiquetas.data) {
                                    string codigoEtiqueta = etiqueta.Name.Trim();
                                    // ToString lets numeric or boolean values become text names as
                                    // well.
                                    string nombreEtiqueta = etiqueta.Value.ToString().Trim();
                                    
                                    // Codes match exactly, so a different case or spacing creates
                                    // a separate tag.
                                    Etiqueta etiquetaActual = dbContext.ntrcn_etiquetas.FirstOrDefault(e => e.codigo.Equals(codigoEtiqueta));

                                    if (etiquetaActual != null ) {
                                        if ( ! etiquetaActual.nombre.Equals(nombreEtiqueta) ) {
                                            etiquetaActual.nombre = nombreEtiqueta;
                                            dbContext.SaveChanges();
                                        }
                                    } else {
                                        // Instanciamos la nueva etiqueta
                                        etiquetaActual = new Etiqueta();
                                        etiquetaActual.codigo = codigoEtiqueta;
                                        etiquetaActual.nombre = nombreEtiqueta;
                                        etiquetaActual.tipo = "INFORMACION";
                                        etiquetaActual.colorFrente = "#ffffff";
                                        etiquetaActual.colorFondo = "#2c2c2c";
                                        dbContext.ntrcn_etiquetas.Add(etiquetaActual);
                                        
                                        dbContext.SaveChanges();
                                        // Reload refreshes the new row from the database,
                                        // including the id used to build the patient link below.
                                        dbContext.Entry(etiquetaActual).Reload();
                                    }
                                    
                                    var peActual = dbContext.ntrcn_pacientes_etiquetas.FirstOrDefault(pe => 
                                                                                                    pe.idPaciente == pActual.id &&
                                                                                                    pe.idEtiqueta == etiquetaActual.id
                                    );
                                    // The link and its news entry are saved together, so an
                                    // existing link never produces a duplicate news entry, and
                                    // renaming an already linked tag records no news at all.
                                    if (peActual == null) {
                                        peActual = new PacienteEtiqueta();
                                        peActual.idPaciente = pActual.id;
                                        peActual.idEtiqueta = etiquetaActual.id;
                                        dbContext.ntrcn_pacientes_etiquetas.Add(peActual);
                                        
                                        PacienteNovedad pn = new PacienteNovedad();
                                        pn.idPaciente = pActual.id;
                                        pn.idPacienteNovedadTipo = 4; // Tipo etiqueta
                                        pn.valorActual = nombreEtiqueta;
                                        pn.valorAnterior = "";
                                        pn.fecha = DateTime.Now;
                                        pn.idUsuario = null;
                                        pn.leida = 0;
                                        dbContext.ntrcn_pacientes_novedades.Add(pn);
                                        
                                        dbContext.SaveChanges();
                                    }
                                    
                                }
                            }
                        }
                    } else {
                        Console.WriteLine ( $"Error en sincro etq: {url} {response.StatusCode}");
                    }
                } catch(Exception ex) {
                    Console.WriteLine ( "Error en sincro etq: " + ex.Message );
                    // Clearing the tracker detaches every pending entity so later SaveChanges
                    // calls on this context do not retry the failed inserts.
                    dbContext.ChangeTracker.Clear();
                }
            }
         
        }

        
        
        /// <summary>
        /// Encodes the text as Latin-1 bytes, converts those bytes to UTF-8, then decodes them back
        /// into a string.
        /// </summary>
        private static string ConvertToUtf8(string text)
        {
            byte[] bytes = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
            byte[] utf8Bytes = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding("ISO-8859-1"), System.Text.Encoding.UTF8, bytes);
            return System.Text.Encoding.UTF8.GetString(utf8Bytes);
        }


        public Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Servicio de sincronización de pacientes en detención.");

            // An infinite due time halts further callbacks without disposing the timer; the null
            // check covers a timer that was never created.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
