/*
 * Reconciles one patient's assigned diet with the latest medical order returned by an external
 * order service. procesarDietas posts the patient's episode to the service and keeps only the last
 * entry of the returned data. It upserts each procedure code of that entry into ntrcn_cpas and
 * joins the codes into a sorted list, which it matches against v_ntrcn_dietas_cpa_reversa to find
 * a diet. The patient's ntrcn_pacientes_dietas row is then inserted, updated or deleted to follow
 * that match, and each such change also adds a ntrcn_pacientes_novedades record. Each write is
 * saved at once and its entity detached, and an exception clears the shared change tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Endpoints.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Endpoints.Services
{
    public partial class Sincronizacion : IHostedService, IDisposable
    {
        /// <summary>
        /// Runs synchronously on the caller's DbContext and returns nothing; only pActual.episodio
        /// goes to the service, and pActual.id keys every database row read or written. Failures
        /// are printed to the console, not thrown.
        /// </summary>
        private static void procesarDietas(DBContext dbContext, Paciente pActual)
        {
            // A new client is created per call and disposed when the using block ends.
            using (var httpClient = new HttpClient())
            {
                try
                {
                    // The host comes from the configuration key Sincronizacion:OrdenesMedicasHost,
                    // and the fixed path is appended to it as plain text.
                    var url = Startup.Configuration["Sincronizacion:OrdenesMedicasHost"] + "/InterfazOrdenMedica/api/OrdenesMedicas/Obtener";

                    // The order type, the empty encounter and the range from 2023 up to now are
                    // sent as they stand, so orders outside this window are never seen.
                    var payload = new
                    {
                        episodio = pActual.episodio,
                        tipoOrden = "N",
                        encuentro = "",
                        fechaDesde = "2023-01-01T00:00:00Z",
                        fechaHasta = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
                    };

                    // Newtonsoft serializes the anonymous object with its property names exactly
                    // as written, so the lowercase names are the ones sent.
                    var jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                    var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                    // Result blocks until the response arrives; a failed request throws here and
                    // lands in the catch below.
                    var response = httpClient.PostAsync(url, content).Result;

                    // A non-success status skips all database work.
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = response.Content.ReadAsStringAsync().Result;

                        if (responseContent != null)
                        {
                            // The body is parsed into a dynamic JSON tree, so result and data are
                            // looked up by name at run time, and a missing or mistyped member
                            // throws into the catch.
                            dynamic resp = JsonConvert.DeserializeObject(responseContent);

                            // Nothing changes unless result is 0 and data holds at least one
                            // entry.
                            if (resp != null && resp.result == 0 && resp.data.Count > 0)
                            {
                                // Only the last entry is used, in whatever order the service
                                // returns them; with three entries this is index 2.
                                dynamic dataResult = resp.data[resp.data.Count - 1];

                                    List<dynamic> procedimientosCPT = new List<dynamic>();

                                    var obsSolicitud = dataResult.obsSolicitud;

                                    // A null obsSolicitud becomes an empty string before
                                    // ConvertToUtf8 runs.
                                    string observacion = ConvertToUtf8(obsSolicitud?.ToString().Trim() ?? "");

                                    foreach (dynamic procedimiento in dataResult.procedimientosMedicos)
                                    {
                                        string codigoCPT = ConvertToUtf8(procedimiento.codigoCPT?.ToString().Trim() ?? "");

                                        string nombreCPT = ConvertToUtf8(procedimiento.descripcionCPT?.ToString().Trim() ?? "");

                                        // An observation shorter than three characters is dropped,
                                        // so "ok" becomes "" while "dieta" stays.
                                        observacion = observacion.Length < 3 ? "" : observacion;

                                        // The lookup is untracked, so any update below must attach
                                        // the entity through Entry.
                                        Cpa? cpaActual = dbContext.ntrcn_cpas.AsNoTracking().FirstOrDefault(d => d.codigo == codigoCPT);

                                        if (cpaActual != null)
                                        {
                                            // The stored name is refreshed only when it differs by
                                            // ordinal, case-sensitive comparison from the
                                            // service's description.
                                            if (!cpaActual.nombre.Equals(nombreCPT))
                                            {
                                                cpaActual.nombre = nombreCPT;

                                                // Setting Modified attaches the untracked entity and
                                                // marks all its properties changed; detaching after
                                                // the save keeps later steps from meeting a second
                                                // tracked instance with the same key.
                                                dbContext.Entry(cpaActual).State = EntityState.Modified;
                                                dbContext.SaveChanges();
                                                dbContext.Entry(cpaActual).State = EntityState.Detached;
                                            }
                                        }
                                        else
                                        {
                                            cpaActual = new Cpa()
                                            {
                                                codigo = codigoCPT,
                                                nombre = nombreCPT
                                            };

                                            dbContext.Entry(cpaActual).State = EntityState.Added;
                                            dbContext.ntrcn_cpas.Add(cpaActual);
                                            dbContext.SaveChanges();
                                            // Reload re-reads the saved row, so cpaActual.id used
                                            // below carries the stored key.
                                            dbContext.Entry(cpaActual).Reload();
                                            dbContext.Entry(cpaActual).State = EntityState.Detached;
                                        }

                                        // Every procedure gets the same observation, taken from
                                        // the order itself.
                                        procedimientosCPT.Add(new
                                        {
                                            id = cpaActual.id,
                                            codigo = codigoCPT,
                                            nombre = nombreCPT,
                                            observacion = observacion
                                        });
                                    }

                                    // Sorting makes the match independent of response order, so
                                    // procedures B20 and A10 give "A10,B20"; repeated codes stay
                                    // repeated, as in "A10,A10".
                                    string codigosCpaOrdered = string.Join(",", procedimientosCPT.OrderBy(cpt => cpt.codigo).Select(cpt => cpt.codigo));

                                    // The sorted list must equal cpasOrdered exactly, and the
                                    // first matching row supplies idDieta and nombreDieta.
                                    DietaCpa? dietaCpaReversa = dbContext.v_ntrcn_dietas_cpa_reversa.AsNoTracking().FirstOrDefault(dcr => dcr.cpasOrdered == codigosCpaOrdered);

                                    // Only the first diet row found for the patient is considered.
                                    PacienteDieta? pacienteDietaActual = dbContext.ntrcn_pacientes_dietas.AsNoTracking().FirstOrDefault(pd => pd.idPaciente == pActual.id);

                                    Dieta? dietaActual = null;

                                    if (pacienteDietaActual != null)
                                    {
                                        // The current diet is loaded for its name, which becomes
                                        // valorAnterior in the change records.
                                        dietaActual = dbContext.ntrcn_dietas.AsNoTracking().FirstOrDefault(d => d.id == pacienteDietaActual.idDieta);
                                    }

                                    // Four cases follow: a matched diet with an existing row
                                    // updates it when the diet differs, a matched diet with no row
                                    // inserts one, no match with a row records the removal and
                                    // deletes it, and no match with no row writes nothing.
                                    if (dietaCpaReversa != null)
                                    {
                                        //TIENE DIETA DE CPA

                                        if (pacienteDietaActual != null)
                                        {
                                            // When the matched diet already equals the assigned
                                            // one, neither the row nor a change record is written.
                                            if (dietaCpaReversa.idDieta != pacienteDietaActual.idDieta)
                                            {
                                                //TIENE DIETA CPA DISTINTA A LA ACTUAL
                                                pacienteDietaActual.idDieta = dietaCpaReversa.idDieta;
                                                // Order date and number are copied from the same
                                                // last data entry used for the procedures.
                                                pacienteDietaActual.fechaOrdenMedica = dataResult.fechaIndicacion;
                                                pacienteDietaActual.numeroOrdenMedica = dataResult.numeroOrden;
                                                pacienteDietaActual.observacion = observacion;

                                                dbContext.Entry(pacienteDietaActual).State = EntityState.Modified;
                                                dbContext.SaveChanges();
                                                dbContext.Entry(pacienteDietaActual).State = EntityState.Detached;

                                                // Change type 1 stores the new and previous diet
                                                // names, dated by the order's fechaIndicacion, with
                                                // no user and leida 0.
                                                PacienteNovedad novedadPd = new PacienteNovedad()
                                                {
                                                    idPaciente = pActual.id,
                                                    idPacienteNovedadTipo = 1,
                                                    valorActual = dietaCpaReversa.nombreDieta,
                                                    valorAnterior = dietaActual.nombre,
                                                    fecha = dataResult.fechaIndicacion,
                                                    idUsuario = null,
                                                    leida = 0
                                                };

                                                dbContext.Entry(novedadPd).State = EntityState.Added;
                                                dbContext.ntrcn_pacientes_novedades.Add(novedadPd);
                                                dbContext.SaveChanges();
                                                dbContext.Entry(novedadPd).State = EntityState.Detached;
                                            }
                                        }
                                        else
                                        {
                                            // With no current row, a new assignment is inserted
                                            // from the matched diet and the order's data.
                                            pacienteDietaActual = new PacienteDieta()
                                            {
                                                idPaciente = pActual.id,
                                                idDieta = dietaCpaReversa.idDieta,
                                                fechaOrdenMedica = dataResult.fechaIndicacion,
                                                numeroOrdenMedica = dataResult.numeroOrden,
                                                observacion = observacion
                                            };

                                            dbContext.Entry(pacienteDietaActual).State = EntityState.Added;
                                            dbContext.ntrcn_pacientes_dietas.Add(pacienteDietaActual);
                                            dbContext.SaveChanges();
                                            dbContext.Entry(pacienteDietaActual).State = EntityState.Detached;

                                            // Change type 5 records the first assignment, with
                                            // "SIN DIETA" as the previous value.
                                            PacienteNovedad novedadPd = new PacienteNovedad()
                                            {
                                                idPaciente = pActual.id,
                                                idPacienteNovedadTipo = 5,
                                                valorActual = dietaCpaReversa.nombreDieta,
                                                valorAnterior = "SIN DIETA",
                                                fecha = dataResult.fechaIndicacion,
                                                idUsuario = null,
                                                leida = 0
                                            };

                                            dbContext.Entry(novedadPd).State = EntityState.Added;
                                            dbContext.ntrcn_pacientes_novedades.Add(novedadPd);
                                            dbContext.SaveChanges();
                                            dbContext.Entry(novedadPd).State = EntityState.Detached;
                                        }
                                    }
                                    else if (pacienteDietaActual != null)
                                    {
                                        //NO TIENE DIETA CPA, PERO TIENE DISTIDTA A NULL

                                        PacienteNovedad novedadPd = new PacienteNovedad()
                                        {
                                            idPaciente = pActual.id,
                                            idPacienteNovedadTipo = 1,
                                            valorActual = "SIN DIETA",
                                            valorAnterior = dietaActual.nombre,
                                            fecha = dataResult.fechaIndicacion,
                                            idUsuario = null,
                                            leida = 0
                                        };

                                        // The change record is saved before the deletion, so the
                                        // previous diet name is still written even though the row
                                        // is removed next.
                                        dbContext.Entry(novedadPd).State = EntityState.Added;
                                        dbContext.ntrcn_pacientes_novedades.Add(novedadPd);
                                        dbContext.SaveChanges();
                                        dbContext.Entry(novedadPd).State = EntityState.Detached;

                                        // The assignment row is removed in its own save, separate
                                        // from the change record.
                                        dbContext.Entry(pacienteDietaActual).State = EntityState.Deleted;
                                        dbContext.Remove(pacienteDietaActual);
                                        dbContext.SaveChanges();
                                        dbContext.Entry(pacienteDietaActual).State = EntityState.Detached;
                                    }
                            }
                        }
                    }
                    else
                    {
                        // Only the status code is printed; the body is not read.
                        Console.WriteLine($"Error: {response.StatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception: " + ex.Message);
                    // Clearing drops every tracked entity so the shared context starts empty for
                    // the next call; changes already saved by earlier steps stay in the database,
                    // since each step committed on its own.
                    dbContext.ChangeTracker.Clear();
                }
            }
        }
    }
}
