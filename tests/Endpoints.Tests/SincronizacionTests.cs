/*
 * Drives the hosted Sincronizacion service against the HIS data served by the stubs process and
 * checks the tables it fills. Edit rewrites the fixture's data file, which the stubs process
 * rereads on every request. Pass runs one sync pass by reflection, so results can be asserted
 * right after it. Because the data file and the database are shared, each test adds its own
 * episode numbers and looks only at rows for those.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Endpoints.Models;
using Endpoints.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Endpoints.Tests
{
    [Collection("app")]
    public class SincronizacionTests
    {
        private readonly AppFixture _app;
        public SincronizacionTests(AppFixture app) => _app = app;

        /// <summary>Stops the service's timer, waits for a pass under way, then runs one pass of the started service.</summary>
        private async Task Pass()
        {
            var sync = _app.Factory.Services.GetServices<IHostedService>().OfType<Sincronizacion>().Single();
            await sync.StopAsync(default);
            var working = typeof(Sincronizacion).GetField("_workingSync", BindingFlags.NonPublic | BindingFlags.Instance);
            while ((bool)working.GetValue(sync)) await Task.Delay(100);
            // DoWorkAsync gets a single null argument. Its Task is awaited, so the pass has
            // finished before the test asserts.
            await (Task)typeof(Sincronizacion).GetMethod("DoWorkAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sync, new object[] { null });
        }

        /// <summary>Changes the HIS stand-in's data file.</summary>
        private void Edit(Action<JsonNode> change)
        {
            var data = JsonNode.Parse(File.ReadAllText(_app.HisData));
            change(data);
            // The file is written back whole, and the next request to the stubs process sees the
            // change.
            File.WriteAllText(_app.HisData, data.ToJsonString());
        }

        private static JsonObject Admission(string episodio, string unidad) => new()
        {
            ["pacPacNumero"] = episodio, ["apellido"] = "Prueba", ["nombre"] = episodio, ["hc"] = "9" + episodio, ["edad"] = "40",
            ["cama"] = "1", ["unidad"] = unidad, ["motivoIngreso"] = "Control", ["profesional"] = "Dr. X", ["servicio"] = "Clinica",
            ["financiador"] = "OSDE", ["fechaHospi"] = "2024-05-01T10:00:00"
        };

        /// <summary>
        /// Each code becomes one procedimientosMedicos entry. The tests below expect 90001 and
        /// 90003 to pick diets 1 and 3, and 99999 to pick none.
        /// </summary>
        private static JsonObject Order(string numero, string fecha, params string[] codes) => new()
        {
            ["numeroOrden"] = numero, ["fechaIndicacion"] = fecha, ["obsSolicitud"] = "Indicacion",
            ["procedimientosMedicos"] = new JsonArray(codes.Select(c => (JsonNode)new JsonObject { ["codigoCPT"] = c, ["descripcionCPT"] = "CPA " + c }).ToArray())
        };

        private Paciente Patient(string episodio) => _app.Db(db => db.ntrcn_pacientes.SingleOrDefault(p => p.episodio == episodio));

        private List<PacienteNovedad> Novedades(Paciente p, int tipo) =>
            _app.Db(db => db.ntrcn_pacientes_novedades.Where(n => n.idPaciente == p.id && n.idPacienteNovedadTipo == tipo).OrderBy(n => n.id).ToList());

        /// <summary>
        /// Row counts of eight tables, compared before and after a pass to show that a repeated
        /// pass adds nothing.
        /// </summary>
        private int[] Counts() => _app.Db(db => new[] { db.ntrcn_pacientes.Count(), db.ntrcn_alergias.Count(), db.ntrcn_etiquetas.Count(),
            db.ntrcn_pacientes_alergias.Count(), db.ntrcn_pacientes_etiquetas.Count(), db.ntrcn_pacientes_dietas.Count(),
            db.ntrcn_cpas.Count(), db.ntrcn_pacientes_novedades.Count() });

        [Fact]
        public async Task The_started_service_brings_in_admissions_allergies_labels_and_diets_once()
        {
            // Waits up to 300 × 100 ms, about 30 s, for the service's own first pass to reach the
            // OM-21 order, unless a Pass from another test has already done so.
            for (int i = 0; i < 300 && _app.Db(db => !db.ntrcn_pacientes_dietas.Any(d => d.numeroOrdenMedica == "OM-21")); i++)
                await Task.Delay(100);

            var ana = Patient("100001");
            Assert.Equal("Pérez, Ana", ana.nombre);
            Assert.Equal("CLINICA MEDICA", ana.unidad);
            Assert.Equal("Neumonia aguda", ana.motivoInternacion);
            Assert.NotNull(Patient("100002"));
            Assert.Null(Patient("100003"));
            Assert.Equal(new[] { "AL01", "AL02" }, _app.Db(db => db.ntrcn_pacientes_alergias.Where(pa => pa.idPaciente == ana.id)
                .Join(db.ntrcn_alergias, pa => pa.idAlergia, a => a.id, (pa, a) => a.codigo).OrderBy(c => c).ToList()));
            Assert.Equal(new[] { "Penicilina", "Maní" }, Novedades(ana, 3).Select(n => n.valorActual));
            Assert.Equal("Riesgo de caída", Assert.Single(Novedades(ana, 4)).valorActual);
            var dieta = _app.Db(db => db.ntrcn_pacientes_dietas.Single(d => d.idPaciente == ana.id));
            Assert.Equal((2, "OM-12", "Sin sal agregada"), (dieta.idDieta.Value, dieta.numeroOrdenMedica, dieta.observacion));
            // The first diet appears as a type 5 novelty going from SIN DIETA to the new diet's
            // name.
            var nueva = Assert.Single(Novedades(ana, 5));
            Assert.Equal(("SIN DIETA", "DIETA HIPOSODICA"), (nueva.valorAnterior, nueva.valorActual));

            var before = Counts();
            // A second pass over unchanged data must leave every counted table as it was.
            await Pass();
            Assert.Equal(before, Counts());
        }

        [Fact]
        public async Task A_changed_admission_is_rewritten_and_a_discharge_is_stamped()
        {
            Edit(d => d["internaciones"].AsArray().Add(Admission("200001", "Guardia")));
            await Pass();
            Assert.Null(Patient("200001").fechaEliminacion);

            Edit(d =>
            {
                var admission = d["internaciones"].AsArray().Single(a => (string)a["pacPacNumero"] == "200001");
                admission["cama"] = "7C";
                admission["unidad"] = "Descarga Hospitalaria";
            });
            // Same episode, with a changed bed and a Descarga Hospitalaria unit: the row is
            // updated in place, the unit is stored upper-case and a removal date is stamped.
            await Pass();

            var patient = Patient("200001");
            Assert.Equal(("7C", "DESCARGA HOSPITALARIA"), (patient.cama, patient.unidad));
            Assert.NotNull(patient.fechaEliminacion);
        }

        [Fact]
        public async Task A_malformed_or_unsavable_record_is_skipped_and_the_pass_goes_on()
        {
            Edit(d =>
            {
                // The admission without pacPacNumero and the one whose 60-character bed is
                // expected not to save come before a valid one, so the pass must carry on past
                // both.
                var sinNumero = Admission("0", "Guardia");
                sinNumero.Remove("pacPacNumero");
                var camaLarga = Admission("200004", "Guardia");
                camaLarga["cama"] = new string('9', 60);
                d["internaciones"].AsArray().Add(sinNumero);
                d["internaciones"].AsArray().Add(camaLarga);
                d["internaciones"].AsArray().Add(Admission("200005", "Guardia"));
                // A 250-character allergy name sits beside a normal label; the label novelty must
                // still be recorded for 200005.
                d["alergias"]["200005"] = new JsonObject { ["AL91"] = new string('x', 250) };
                d["etiquetas"]["200005"] = new JsonObject { ["ET91"] = "Dieta blanda" };
            });
            await Pass();

            Assert.Null(Patient("200004"));
            Assert.Equal("Dieta blanda", Assert.Single(Novedades(Patient("200005"), 4)).valorActual);
        }

        [Fact]
        public async Task A_renamed_allergy_or_label_is_renamed_not_duplicated()
        {
            Edit(d =>
            {
                d["internaciones"].AsArray().Add(Admission("200002", "Guardia"));
                d["alergias"]["200002"] = new JsonObject { ["AL90"] = "Lactosa" };
                d["etiquetas"]["200002"] = new JsonObject { ["ET90"] = "Acompanante" };
            });
            await Pass();
            // The second pass keeps the codes AL90 and ET90 but changes their names, so rows are
            // matched by code.
            Edit(d =>
            {
                d["alergias"]["200002"]["AL90"] = "Lactosa (intolerancia)";
                d["etiquetas"]["200002"]["ET90"] = "Acompañante";
            });
            await Pass();

            var patient = Patient("200002");
            Assert.Equal("Lactosa (intolerancia)", _app.Db(db => db.ntrcn_alergias.Single(a => a.codigo == "AL90")).nombre);
            Assert.Equal("Acompañante", _app.Db(db => db.ntrcn_etiquetas.Single(e => e.codigo == "ET90")).nombre);
            Assert.Equal(1, _app.Db(db => db.ntrcn_pacientes_alergias.Count(pa => pa.idPaciente == patient.id)));
            Assert.Equal(1, _app.Db(db => db.ntrcn_pacientes_etiquetas.Count(pe => pe.idPaciente == patient.id)));
            // The rename creates no second novelty for the patient.
            Assert.Single(Novedades(patient, 3));
            Assert.Single(Novedades(patient, 4));
        }

        [Fact]
        public async Task A_later_order_changes_the_diet_and_one_with_no_diet_removes_it()
        {
            Edit(d =>
            {
                d["internaciones"].AsArray().Add(Admission("200003", "Guardia"));
                // Dated 2024-05-01 so it comes first; the orders added later carry later dates, so
                // each becomes the newest.
                d["ordenes"]["200003"] = new JsonArray(Order("OM-31", "2024-05-01T12:00:00", "90001"));
            });
            await Pass();
            var patient = Patient("200003");
            Assert.Equal(1, _app.Db(db => db.ntrcn_pacientes_dietas.Single(d => d.idPaciente == patient.id)).idDieta);

            Edit(d => d["ordenes"]["200003"].AsArray().Add(Order("OM-32", "2026-05-02T12:00:00", "90003")));
            await Pass();
            var changed = _app.Db(db => db.ntrcn_pacientes_dietas.Single(d => d.idPaciente == patient.id));
            Assert.Equal((3, "OM-32"), (changed.idDieta.Value, changed.numeroOrdenMedica));

            // An order whose only code maps to no diet removes the patient's diet row.
            Edit(d => d["ordenes"]["200003"].AsArray().Add(Order("OM-33", "2026-05-03T12:00:00", "99999")));
            await Pass();
            Assert.False(_app.Db(db => db.ntrcn_pacientes_dietas.Any(d => d.idPaciente == patient.id)));

            // Type 1 novelties record only the two changes; assigning the first diet added none of
            // this type.
            Assert.Equal(new[] { ("DIETA GENERAL", "DIETA PARA DIABETICOS"), ("DIETA PARA DIABETICOS", "SIN DIETA") },
                Novedades(patient, 1).Select(n => (n.valorAnterior, n.valorActual)));
        }
    }
}
