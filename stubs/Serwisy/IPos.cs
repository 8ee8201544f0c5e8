// Zastępczy serwer iPos (stand-in for the iPos POS server) pod /ipos/: dokumenty grupy kas czekające na eksport
// do ERP (remote_id = 0), opcjonalnie jednej definicji, i pozycje dokumentu.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Serwisy
{
    public static class IPos
    {
        public static void Mapuj(WebApplication app, JObject seed)
        {
            // Documents come only from the seed and are held in memory, and no route changes them,
            // so a document stays listed for export on every call.
            var dokumenty = seed["dokumenty"]?.Children<JObject>().ToList() ?? new List<JObject>();
            RequestDelegate doEksportu = JsonHttp.Obsluga(dokumenty, (c, j) =>
            {
                string grupa = JsonHttp.Trasa(c, "grupa"), definicja = JsonHttp.Trasa(c, "definicja");
                return (200, new JArray(dokumenty
                    .Where(d => string.Equals((string)d["group"], grupa, StringComparison.OrdinalIgnoreCase) && (int?)d["remote_id"] == 0
                                && (definicja == "" || definicja == (string)d["definition"]?["_id"]))
                    .Select(d => { var k = (JObject)d.DeepClone(); k.Remove("lines"); return k; })));
            });
            app.MapGet("/ipos/toexport/{grupa}", doEksportu);
            app.MapGet("/ipos/toexport/{grupa}/{definicja}", doEksportu);
            app.MapGet("/ipos/lines/{id}", JsonHttp.Obsluga(dokumenty, (c, j) =>
                dokumenty.FirstOrDefault(d => (string)d["_id"] == JsonHttp.Trasa(c, "id")) is { } d
                    ? (200, d["lines"] ?? new JArray())
                    : JsonHttp.Blad(404, "Nie ma dokumentu " + JsonHttp.Trasa(c, "id"))));
        }
    }
}
