// STAND-IN, not the real services: one small program that answers, on loopback only, for the outside
// services the back end calls and that can't be had here.
//  - KrakenD gateway: GET /resetservervariables/{id} answers 200 and logs the id and the Claims header.
//  - HIS: admissions, allergies, labels and medical orders, served from a JSON data file that a tester
//    edits (his.json beside this file, or --data PATH); it is read again on each request.
//  - Messaging service: POST /do/mensajes keeps the message in memory, gives it an id and answers it.
// Start: dotnet run --project stubs -- --urls http://127.0.0.1:5081
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var dataFile = app.Configuration["data"] ?? Path.Combine(app.Environment.ContentRootPath, "his.json");
JsonNode Data(string section) => JsonNode.Parse(File.ReadAllText(dataFile))?[section];
object Answer(JsonNode data) => new { result = 0, data };

app.MapGet("/resetservervariables/{id}", (string id, HttpRequest request) =>
{
    Console.WriteLine($"KrakenD: resetservervariables/{id} Claims: {request.Headers["Claims"]}");
    return Results.Ok();
});

app.MapGet("/InterfazInternacion/api/Paciente/ObtenerInternaciones", () => Answer(Data("internaciones") ?? new JsonArray()));
app.MapGet("/InterfazInternacion/api/Paciente/GetAlergias/{key}/{episodio}", (string episodio) => Answer(Data("alergias")?[episodio] ?? new JsonObject()));
app.MapGet("/InterfazInternacion/api/Paciente/GetEtiquetas/{key}/{episodio}", (string episodio) => Answer(Data("etiquetas")?[episodio] ?? new JsonObject()));

// The episode's orders whose fechaIndicacion falls in [fechaDesde, fechaHasta], oldest first.
app.MapPost("/InterfazOrdenMedica/api/OrdenesMedicas/Obtener", (JsonObject query) =>
{
    var desde = DateTime.Parse((string)query["fechaDesde"]);
    var hasta = DateTime.Parse((string)query["fechaHasta"]);
    var ordenes = (Data("ordenes")?[(string)query["episodio"]] as JsonArray ?? new JsonArray())
        .Select(o => (orden: o.DeepClone(), fecha: DateTime.Parse((string)o["fechaIndicacion"])))
        .Where(o => o.fecha >= desde && o.fecha <= hasta)
        .OrderBy(o => o.fecha)
        .Select(o => o.orden);
    return Answer(new JsonArray(ordenes.ToArray()));
});

var mensajes = new List<JsonObject>();
app.MapPost("/do/mensajes", (JsonObject request) =>
{
    var mensaje = request["body"]?.DeepClone() as JsonObject ?? new JsonObject();
    lock (mensajes)
    {
        mensaje["id"] = mensajes.Count + 1;
        mensajes.Add(mensaje);
    }
    Console.WriteLine($"Mensajes: #{mensaje["id"]} {mensaje["titulo"]}");
    return mensaje;
});

app.Run();
