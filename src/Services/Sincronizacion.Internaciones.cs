/*
 * Pulls the current list of hospitalizations from a remote HTTP service and mirrors it into the
 * patient table, one record at a time. DoWorkAsync is guarded by the shared _workingSync flag so
 * an overlapping call returns at once, then builds its own DI scope and DBContext and fetches the
 * JSON list. Each record updates the matching Paciente, inserts a new one, or stamps a removal
 * date when its unit reads as a hospital discharge. For patients still admitted it then runs
 * procesarAlergias, procesarEtiquetas and procesarDietas on the same context. A failing record is
 * logged and its pending changes cleared, and the loop goes on.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

using System.Linq.Expressions;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text.RegularExpressions;

using Endpoints.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Endpoints.Services {
    public partial class Sincronizacion : IHostedService, IDisposable
    {
        async Task DoWorkAsync(object state) 
        {
            // The flag is checked and set before any work; a call that finds it already true
            // returns without touching the database.
            if(_workingSync==false){
                _workingSync = true;
            }
            else{
                return;
            }
            // A fresh scope per run gives each pass its own DBContext, which is disposed when the
            // run ends.
            using(var scope = _scopeFactory.CreateScope()){
                var dbContext =  scope.ServiceProvider.GetRequiredService<DBContext>();
                using (var client = new HttpClient())
                {
                    try{
                        // The host is read from configuration on every run, so a changed setting
                        // applies from the next pass.
                        string url = Startup.Configuration["Sincronizacion:InternacionHost"] + "/InterfazInternacion/api/Paciente/ObtenerInternaciones";
                        url+="?apiKey=YOUR_API_KEY";
                        // A request slower than 30 seconds throws, and the outer catch only logs
                        // it.
                        client.Timeout = TimeSpan.FromSeconds(30);
                        var request = new HttpRequestMessage(HttpMethod.Get, url);
                        request.Headers.Add("Accept", "application/json");

                        var response = await client.SendAsync(request);
                        if (response.IsSuccessStatusCode)
                        {
                            string responseBody = await response.Content.ReadAsStringAsync();
                            // Deserializing to dynamic lets fields be read by name; absent fields
                            // come back null, which is why every read below uses ?. with ?? "".
                            dynamic obj = JsonConvert.DeserializeObject(responseBody);
                            // Only a result of 0 counts as a good payload; anything else leaves
                            // the database untouched.
                            if(obj!=null && obj.result==0){
                                foreach(var pacJson in obj.data){
                                    // The record is serialized before the inner try so the catch
                                    // can still print it.
                                    string json = JsonConvert.SerializeObject(pacJson,Formatting.Indented);

                                    try{
                                        // A null pacPacNumero throws here and is handled by the
                                        // per-record catch.
                                        string admision = pacJson.pacPacNumero.ToString().Trim();
                                        
                                        // The admission number is matched against episodio; with
                                        // several matches only the first is used.
                                        Paciente paciente = dbContext.ntrcn_pacientes.FirstOrDefault(p => p.episodio.Equals(admision));

                                        // Computed once so the comparison and the assignment use
                                        // the same value; after conversion, any backslash followed
                                        // by x and two hex digits is removed, so "fiebre\x41"
                                        // becomes "fiebre".
                                        var motivoI = Regex.Replace(ConvertToUtf8(pacJson.motivoIngreso?.ToString().Trim() ?? ""),"\\\\x[0-9A-Fa-f]{2}", string.Empty);
                                        if(paciente!=null){
                                            // Changes are saved only when one of these compared
                                            // fields differs, so an unchanged record causes no
                                            // write; fechaInternacion is neither compared nor
                                            // updated for an existing patient.
                                            if(paciente.nombre != ConvertToUtf8($"{pacJson.apellido?.ToString().Trim() ?? ""}, {pacJson.nombre?.ToString().Trim() ?? ""}") || paciente.episodio!=admision
                                                || paciente.nhc!=(pacJson.hc?.ToString().Trim() ?? "")
                                                || paciente.edad!=(pacJson.edad?.ToString().Trim() ?? "")
                                                || paciente.cama!=ConvertToUtf8(pacJson.cama?.ToString().Trim() ?? "")
                                                || paciente.unidad!=ConvertToUtf8(pacJson.unidad?.ToString().Trim().ToUpper() ?? "")
                                                || paciente.motivoInternacion!=motivoI
                                                || paciente.profesionalResponsable!=(pacJson.profesional?.ToString().Trim() ?? "")
                                                || paciente.servicio!=(pacJson.servicio?.ToString().Trim() ?? "")
                                                || paciente.financiador!=(pacJson.financiador?.ToString().Trim() ?? "")){
                                                paciente.nombre=ConvertToUtf8($"{pacJson.apellido?.ToString().Trim() ?? ""}, {pacJson.nombre?.ToString().Trim() ?? ""}");
                                                paciente.episodio=admision;
                                                paciente.nhc=pacJson.hc?.ToString().Trim() ?? "";
                                                paciente.edad=pacJson.edad?.ToString().Trim() ?? "";
                                                paciente.cama=ConvertToUtf8(pacJson.cama?.ToString().Trim() ?? "");
                                                paciente.unidad=ConvertToUtf8(pacJson.unidad?.ToString().Trim().ToUpper() ?? "");
                                                paciente.servicio=ConvertToUtf8(pacJson.servicio?.ToString().Trim() ?? "");
                                                paciente.motivoInternacion = motivoI;
                                                paciente.profesionalResponsable=pacJson.profesional?.ToString().Trim() ?? "";
                                                paciente.financiador=pacJson.financiador?.ToString().Trim() ?? "";
                                                // A discharged patient is kept but gets a removal
                                                // timestamp instead of being deleted.
                                                if(ConvertToUtf8(pacJson.unidad?.ToString().Trim().ToUpper() ?? "") == "DESCARGA HOSPITALARIA"){
                                                    paciente.fechaEliminacion=DateTime.Now;
                                                }
                                                dbContext.SaveChanges();
                                            }
                                        }
                                        else{
                                            // A discharged record with no stored patient is not
                                            // inserted, and paciente stays null.
                                            if(ConvertToUtf8(pacJson.unidad?.ToString().Trim().ToUpper() ?? "") != "DESCARGA HOSPITALARIA"){
                                                paciente = new Paciente
                                                {
                                                    nombre = ConvertToUtf8($"{pacJson.apellido?.ToString().Trim() ?? ""}, {pacJson.nombre?.ToString().Trim() ?? ""}"),
                                                    episodio=admision,
                                                    nhc=pacJson.hc?.ToString().Trim() ?? "",
                                                    edad=pacJson.edad?.ToString().Trim() ?? "",
                                                    cama=ConvertToUtf8(pacJson.cama?.ToString().Trim() ?? ""),
                                                    unidad=ConvertToUtf8(pacJson.unidad?.ToString().Trim().ToUpper() ?? ""),
                                                    servicio=ConvertToUtf8(pacJson.servicio?.ToString().Trim() ?? ""),
                                                    motivoInternacion = motivoI,
                                                    fechaInternacion=pacJson.fechaHospi,
                                                    profesionalResponsable=pacJson.profesional?.ToString().Trim() ?? "",
                                                    financiador=pacJson.financiador?.ToString().Trim() ?? "",
                                                    seguimientoDieta = 0,
                                                    obsGeneral = "",
                                                    ayuno = 0
                                                };
                                                dbContext.ntrcn_pacientes.Add(paciente);
                                                dbContext.SaveChanges();
                                                // Reload re-reads the new row from the database
                                                // before it is handed to the helpers below.
                                                dbContext.Entry(paciente).Reload();
                                            }
                                        }
                                        if(ConvertToUtf8(pacJson.unidad?.ToString().Trim().ToUpper() ?? "") != "DESCARGA HOSPITALARIA"){
                                            procesarAlergias(dbContext,paciente);
                                            procesarEtiquetas(dbContext,paciente);
                                            procesarDietas(dbContext,paciente);
                                        }
                                    }
                                    catch(Exception){
                                        // The record is logged as serialized JSON so the failing
                                        // input can be inspected. What it left unsaved in the
                                        // context is dropped, so later saves don't fail with it.
                                        Console.WriteLine($"Error-JSON: {json}");
                                        dbContext.ChangeTracker.Clear();
                                    }
                                }

                            }
                            
                        }
                        else
                        {
                            // A non-success status only prints the code; no record is processed.
                            Console.WriteLine($"Error: {response.StatusCode}");
                        }
                    }
                    catch(Exception e){
                        // Network, timeout and parsing failures for the whole list land here and
                        // are logged with their message only.
                        _logger.LogInformation("Error "+e.Message);
                    }
                }
                // Clearing the flag lets the next call do work; it is reached after both catch
                // blocks.
                _workingSync = false;
            }
        }    
    }
}
