// Stand-in du service REST de fidélité Avomark (injoignable d'ici), pour les tests et l'exemple :
// il répond au client AvomarkApi (solsaVexExternalApi/src/AvomarkApi.cs). État en mémoire, chargé
// au démarrage depuis donnees.json ; ce n'est PAS le vrai service. Écoute sur 127.0.0.1:$AVOMARK_PORT (5080).
using System.Globalization;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var inv = CultureInfo.InvariantCulture; var ic = StringComparison.OrdinalIgnoreCase;
var sortie = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
const int TaillePage = 20;

// ---- État ----
var donnees = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "donnees.json")));
List<JsonObject> Objets(string nom) => donnees[nom]?.AsArray().Select(n => n.DeepClone().AsObject()).ToList() ?? new();
var reglages = donnees["parametres"].AsObject();
var terminaux = Objets("terminaux"); var boutiques = Objets("boutiques"); var clients = Objets("clients");
var cartes = Objets("cartes"); var avoirs = Objets("avoirs"); var ventes = new List<JsonObject>();
var acces = new Dictionary<string, (long Terminal, DateTime Fin)>(); var rafraich = new Dictionary<string, long>();
var amorces = new HashSet<long>(); var envoisPass = new List<(string Carte, string Tel)>();
long compteurClient = clients.Max(c => (long?)Id(c["id"])) ?? 1000, compteurVente = 0, compteurAchat = 0;
long compteurCarte = cartes.Max(c => (long?)long.Parse((string)c["composition"]?["number"] ?? "0", inv)) ?? 0;
long compteurDebit = avoirs.SelectMany(a => a["detailsTickOff"]?.AsArray() ?? new()).Max(d => (long?)Id(d["id"])) ?? 9000;

// Schémas des corps reçus, champ=genre : s chaîne, b booléen, e entier, n nombre, o:schéma objet, a:genre tableau.
var schemas = new Dictionary<string, Dictionary<string, string>>();
void Schema(string nom, string champs) => schemas[nom] = champs.Split(' ').Select(c => c.Split('=')).ToDictionary(c => c[0], c => c[1]);
Schema("client", "id=e civility=s lastname=s firstname=s phone=s mobile=s code=s email=s smsAuthorized=b emailAuthorized=b address=o:adresse "
    + "postalMailAuthorizationDate=s postalMailInvalidDate=s checkEmail=s checkEmailDate=s dayBirthday=s monthBirthday=s yearBirthday=s "
    + "pushAuthorized=b source=s noFidelity=b isActive=b imageUri=s rgpd=e rgpdDate=s rgpdSignature=s createdDate=s updatedDate=s");
Schema("adresse", "address1=s address2=s address3=s address4=s zipCode=s city=s country=s");
Schema("vente", "id=e card=s receipt=s comment=s date=s sellerId=e purchases=a:o:achat vouchersUsed=a:s shop=o:ref");
Schema("achat", "id=e operation=o:ref amount=n quantity=n percentageDiscount=n isValid=b date=s voucher=s item=o:ref itemType=o:ref");
Schema("ref", "id=e code=s label=s isActive=b"); // operation, item, itemType, shop
var lectureSeule = new HashSet<string> { "id", "code", "createdDate", "updatedDate" };

// ---- Outils ----
decimal Nb(JsonNode n) => n == null ? 0 : decimal.Parse(n.ToJsonString(), NumberStyles.Float, inv);
long Id(JsonNode n) => (long)Nb(n);
bool Vrai(JsonNode n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.True;
string Maintenant() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", inv);
JsonArray Tableau(IEnumerable<JsonNode> n) => new(n.Select(x => x.DeepClone()).ToArray());
JsonNode SansNuls(JsonNode n)
{
    if (n is JsonObject o) foreach (var k in o.Where(p => p.Value == null).Select(p => p.Key).ToList()) o.Remove(k);
    foreach (var e in n is JsonObject ob ? ob.Select(p => p.Value) : n as JsonArray ?? Enumerable.Empty<JsonNode>()) if (e != null) SansNuls(e);
    return n;
}
IResult Json(JsonNode n, int statut = 200) => Results.Text(SansNuls(n.DeepClone()).ToJsonString(sortie), "application/json; charset=utf-8", null, statut);
IResult Erreur(int statut, string message) => Json(new JsonObject { ["code"] = statut, ["message"] = message }, statut);
IResult Inconnu(string quoi) => Erreur(404, quoi + " inconnu(e)");

// Copie du corps reçu, réduite aux champs connus non nuls ; FormatException si un type ne va pas.
JsonNode Conforme(JsonNode n, string genre)
{
    if (genre.StartsWith("o:") && n is JsonObject o)
    {
        var schema = schemas[genre[2..]]; var r = new JsonObject();
        foreach (var (k, v) in o) if (v != null && schema.TryGetValue(k, out var g)) r[k] = Conforme(v, g);
        return r;
    }
    if (genre.StartsWith("a:") && n is JsonArray a) return new JsonArray(a.Where(x => x != null).Select(x => Conforme(x, genre[2..])).ToArray());
    var sorte = (n as JsonValue)?.GetValueKind();
    if (genre == "s" && sorte == JsonValueKind.String || genre == "b" && sorte is JsonValueKind.True or JsonValueKind.False
        || genre == "n" && sorte == JsonValueKind.Number || genre == "e" && sorte == JsonValueKind.Number && ((JsonValue)n).TryGetValue<long>(out _))
        return n.DeepClone();
    throw new FormatException($"{n?.ToJsonString(sortie)} : genre {genre} attendu");
}
async Task<JsonNode> Corps(HttpContext ctx, string genre)
{
    try { var n = await JsonNode.ParseAsync(ctx.Request.Body); return genre == null ? n : Conforme(n, genre); }
    catch (Exception e) when (e is JsonException or FormatException) { return null; }
}
async Task<IFormCollection> Formulaire(HttpContext ctx) => ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;

JsonObject Terminal(long id) => terminaux.FirstOrDefault(t => Id(t["id"]) == id);
JsonObject Client(string id) => long.TryParse(id, out var n) ? clients.FirstOrDefault(c => Id(c["id"]) == n) : null;
JsonObject Carte(string numero) => cartes.FirstOrDefault(c => (string)c["number"] == numero);
JsonObject Avoir(string numero) => avoirs.FirstOrDefault(a => (string)a["number"] == numero);
JsonObject Vente(string carte, string id) => long.TryParse(id, out var n) ? ventes.FirstOrDefault(v => (string)v["card"] == carte && Id(v["id"]) == n) : null;
JsonArray CartesDe(long client) => new(cartes.Where(k => Id(k["customerId"]) == client).Select(k => k["number"].DeepClone()).ToArray());
long Boutique(HttpContext ctx) => Id(Terminal((long)ctx.Items["terminal"])["shopId"]);
JsonObject RefBoutique(long id) => new() { ["id"] = id, ["label"] = (string)boutiques.FirstOrDefault(b => Id(b["id"]) == id)?["name"] };
string Tel(string t)
{
    var c = new string((t ?? "").Where(char.IsDigit).ToArray());
    return c.Length == 0 ? null : c.StartsWith("33") && c.Length == 11 ? "0" + c[2..] : c;
}

string NouveauRafraich(long terminal) { var r = "avkr_" + Guid.NewGuid().ToString("N"); rafraich[r] = terminal; return r; }
JsonObject Jetons(long terminal)
{
    var a = "avka_" + Guid.NewGuid().ToString("N"); var duree = (int)Nb(reglages["dureeJeton"]);
    acces[a] = (terminal, DateTime.UtcNow.AddSeconds(duree));
    return new() { ["access_token"] = a, ["expires_in"] = duree, ["token_type"] = "Bearer", ["refresh_token"] = NouveauRafraich(terminal) };
}

JsonObject NouvelleCarte(long client, int type, long boutique)
{
    var prefixe = (string)reglages["prefixeCarte"]; var corps = (++compteurCarte).ToString("D7", inv); var somme = 0;
    var s = prefixe + corps; // chiffre de contrôle de Luhn
    for (var i = 0; i < s.Length; i++) { var d = (s[^(i + 1)] - '0') * (2 - i % 2); somme += d > 9 ? d - 9 : d; }
    var crc = ((10 - somme % 10) % 10).ToString(inv);
    var carte = new JsonObject { ["number"] = s + crc, ["customerId"] = client, ["type"] = type, ["programId"] = Id(reglages["programId"]),
        ["isActive"] = true, ["composition"] = new JsonObject { ["prefix"] = prefixe, ["number"] = corps, ["crc"] = crc }, ["shop"] = RefBoutique(boutique) };
    cartes.Add(carte);
    return carte;
}

// Solde d'une carte, calculé sur les ventes qui y sont enregistrées (lignes valides : montant, remise, cagnotte).
JsonObject Solde(JsonObject carte)
{
    var lot = ventes.Where(v => (string)v["card"] == (string)carte["number"]).ToList();
    var lignes = lot.SelectMany(v => v["purchases"]?.AsArray() ?? new()).Where(l => l["isValid"]?.GetValue<bool>() != false).ToList();
    decimal montant = lignes.Sum(l => Nb(l["amount"])), remise = Math.Round(lignes.Sum(l => Nb(l["amount"]) * Nb(l["percentageDiscount"]) / 100), 2);
    var dates = lot.Select(v => (string)v["date"]).Order(StringComparer.Ordinal).ToList();
    return new()
    {
        ["shopId"] = Id(carte["shop"]?["id"]), ["available"] = Vrai(carte["isActive"]), ["discount"] = remise, ["purchases"] = lot.Count, ["purchaseAmount"] = montant,
        ["discountCumulative"] = remise, ["purchasesCumulative"] = lot.Count, ["purchaseAmountCumulative"] = montant,
        ["primaryLoyaltyBalance"] = new JsonObject { ["label"] = "Cagnotte", ["type"] = "money", ["value"] = Math.Round(montant * Nb(reglages["tauxCagnotte"]), 2),
            ["moneyCurrency"] = (string)reglages["devise"], ["step"] = 0.01m },
        ["dateFirstPurchase"] = dates.FirstOrDefault(), ["dateLastPurchase"] = dates.LastOrDefault()
    };
}
JsonObject AvecSoldes(JsonObject carte) { var r = carte.DeepClone().AsObject(); r["balances"] = new JsonArray(Solde(carte)); return r; }
JsonObject Resultat(JsonObject c)
{
    var nums = CartesDe(Id(c["id"]));
    var r = new JsonObject { ["fidelityAvomark"] = nums.Count > 0 && !Vrai(c["noFidelity"]), ["zipcode"] = c["address"]?["zipCode"]?.DeepClone(), ["cards"] = nums,
        ["city"] = c["address"]?["city"]?.DeepClone(), ["balance"] = nums.Sum(n => Nb(Solde(Carte((string)n))["primaryLoyaltyBalance"]["value"])) };
    foreach (var k in "id civility lastname firstname mobile phone email code rgpd".Split(' ')) r[k] = c[k]?.DeepClone();
    return r;
}

// Patch : "/city", "/zipCode"… (champs d'adresse) ou "/address/x" visent l'adresse, les autres chemins un champ du client.
string Appliquer(JsonObject c, JsonNode op)
{
    var chemin = op?["path"]?.GetValue<string>() ?? ""; var nom = op?["op"]?.GetValue<string>();
    if (!chemin.StartsWith('/')) return $"chemin « {chemin} » invalide";
    var adresse = chemin.StartsWith("/address/") || schemas["adresse"].ContainsKey(chemin[1..]);
    var champ = chemin.StartsWith("/address/") ? chemin[9..] : chemin[1..];
    if (!schemas[adresse ? "adresse" : "client"].TryGetValue(champ, out var genre) || !adresse && lectureSeule.Contains(champ)) return $"champ {chemin} non modifiable";
    if (nom is not ("replace" or "add" or "remove")) return $"opération « {nom} » non prise en charge";
    var cible = adresse ? (JsonObject)(c["address"] ??= new JsonObject()) : c; var v = op["value"];
    // la valeur arrive en chaîne (PatchOperation.Value) : convertie selon le genre du champ
    if (v is JsonValue j && j.GetValueKind() == JsonValueKind.String)
        v = genre == "b" && bool.TryParse(j.GetValue<string>(), out var b) ? b : genre == "e" && long.TryParse(j.GetValue<string>(), inv, out var l) ? l : v;
    if (nom == "remove" || v == null) cible.Remove(champ); else cible[champ] = Conforme(v, genre);
    return null;
}

void Debiter(JsonObject a, string date)
{
    var utilise = (int)Nb(a["usedTickoff"]) + 1;
    a["usedTickoff"] = utilise;
    if (a["detailsTickOff"] is not JsonArray details) a["detailsTickOff"] = details = new JsonArray();
    details.Add(new JsonObject { ["id"] = ++compteurDebit, ["dateTickOff"] = date });
    if (utilise >= (int)Nb(a["totalTickoff"])) { a["tickoff"] = true; a["canBeTickoff"] = false; a["tickoffDate"] = date; }
}
IResult Avoirs(HttpContext ctx, bool debitables)
{
    string carte = ctx.Request.Query["numberCard"], client = ctx.Request.Query["customerId"];
    bool parCarte = !string.IsNullOrEmpty(carte), parClient = !string.IsNullOrEmpty(client);
    if (!parCarte && !parClient) return Erreur(400, "numberCard ou customerId requis");
    if (parCarte && Carte(carte) == null || parClient && Client(client) == null) return Inconnu("carte ou client");
    return Json(Tableau(avoirs.Where(a => (!parCarte || (string)a["card"] == carte) && (!parClient || Id(a["customerId"]) == long.Parse(client, inv))
        && (!debitables || Vrai(a["canBeTickoff"])))));
}

// ---- Serveur ----
var port = int.TryParse(Environment.GetEnvironmentVariable("AVOMARK_PORT"), out var p) ? p : 5080;
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var verrou = new SemaphoreSlim(1, 1); // une requête à la fois : l'état n'est pas protégé autrement
app.Use(async (ctx, suite) => { await verrou.WaitAsync(); try { await suite(ctx); } finally { verrou.Release(); } });

app.MapPost("/api/token", async (HttpContext ctx) =>
{
    var f = await Formulaire(ctx);
    string login = f?["username"], mdp = f?["password"], terminal = f?["terminal"];
    if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(mdp)) return Erreur(400, "username et password requis");
    var t = terminaux.FirstOrDefault(x => (string)x["login"] == login && (string)x["password"] == mdp
        && (string.IsNullOrEmpty(terminal) || Id(x["id"]).ToString(inv) == terminal));
    return t == null ? Erreur(401, "identifiants refusés") : Json(Jetons(Id(t["id"])));
});
app.MapPost("/api/token/refresh", async (HttpContext ctx) =>
{
    string jeton = (await Formulaire(ctx))?["refresh_token"];
    if (string.IsNullOrEmpty(jeton)) return Erreur(400, "refresh_token requis");
    return rafraich.Remove(jeton, out var terminal) ? Json(Jetons(terminal)) : Erreur(401, "refresh_token inconnu ou déjà utilisé");
});
// Amorçage, sans jeton : une seule réponse par terminal, ensuite 404 comme le service réel.
app.MapGet("/api/v1/terminals/{id}", (string id) =>
{
    var t = long.TryParse(id, out var n) ? Terminal(n) : null;
    if (t == null || !amorces.Add(n)) return t == null ? Inconnu("terminal") : Erreur(404, "terminal déjà amorcé");
    var r = t.DeepClone().AsObject(); r["refresh_token"] = NouveauRafraich(n);
    return Json(r);
});
app.MapGet("/api/v1/tools/ping", () => Results.Text("pong " + Maintenant()));

var prive = app.MapGroup("/api/v1").AddEndpointFilter(async (f, suite) =>
{
    var entete = f.HttpContext.Request.Headers.Authorization.ToString();
    if (!entete.StartsWith("Bearer ") || !acces.TryGetValue(entete[7..].Trim(), out var j) || j.Fin < DateTime.UtcNow)
        return Erreur(401, "jeton absent, inconnu ou expiré");
    f.HttpContext.Items["terminal"] = j.Terminal;
    return await suite(f);
});
prive.MapGet("/terminals", (HttpContext ctx) =>
{
    var r = Terminal((long)ctx.Items["terminal"]).DeepClone().AsObject(); r.Remove("login"); r.Remove("password");
    return Json(r);
});
prive.MapGet("/shops", () => Json(Tableau(boutiques)));

prive.MapPost("/customers", async (HttpContext ctx) =>
{
    var type = 0; string typeCarte = ctx.Request.Query["typeCard"];
    if (!string.IsNullOrEmpty(typeCarte) && !int.TryParse(typeCarte, inv, out type)) return Erreur(400, "typeCard invalide");
    if (await Corps(ctx, "o:client") is not JsonObject c) return Erreur(400, "client JSON invalide");
    var id = ++compteurClient; var date = Maintenant();
    c["id"] = id; c["code"] = "AV" + id.ToString("D8", inv); c["createdDate"] = date; c["updatedDate"] = date; c["isActive"] ??= true;
    clients.Add(c);
    if (!string.IsNullOrEmpty(typeCarte)) NouvelleCarte(id, type, Boutique(ctx));
    return Json(c, 201);
});
prive.MapGet("/customers/{id}", (string id) => Client(id) is { } c ? Json(c) : Inconnu("client"));
prive.MapPatch("/customers/{id}", async (string id, HttpContext ctx) =>
{
    var c = Client(id); if (c == null) return Inconnu("client");
    if (await Corps(ctx, null) is not JsonArray ops) return Erreur(400, "tableau d'opérations JSON attendu");
    var copie = c.DeepClone().AsObject(); // appliqué en entier ou pas du tout
    foreach (var op in ops)
    {
        string faute;
        try { faute = Appliquer(copie, op); } catch (Exception e) when (e is FormatException or InvalidOperationException) { faute = "valeur invalide : " + e.Message; }
        if (faute != null) return Erreur(400, faute);
    }
    copie["updatedDate"] = Maintenant();
    clients[clients.IndexOf(c)] = copie;
    return Results.NoContent();
});
// Le code à barres lu peut être le code client ou le numéro d'une de ses cartes.
prive.MapGet("/customers/code/{code}", (string code) =>
{
    var id = Id(clients.FirstOrDefault(x => string.Equals((string)x["code"], code, ic))?["id"] ?? Carte(code)?["customerId"]);
    var c = clients.FirstOrDefault(x => Id(x["id"]) == id); var court = (string)c?["code"] ?? "";
    return c == null ? Inconnu("code") : Json(new JsonObject { ["id"] = id, ["short_code"] = court[Math.Max(0, court.Length - 6)..], ["cards"] = CartesDe(id) });
});
prive.MapGet("/customers/search", (HttpContext ctx) =>
{
    string Q(string n) { string v = ctx.Request.Query[n]; return string.IsNullOrWhiteSpace(v) ? null : v.Trim(); }
    string nom = Q("nameBeginBy"), email = Q("email"), tel = Tel(Q("phone")), ville = Q("city"), page = Q("page");
    var numero = 1;
    if (page != null && (!int.TryParse(page, inv, out numero) || numero < 1)) return Erreur(400, "page invalide");
    bool Egal(JsonNode n, string v) => string.Equals((string)n, v, ic);
    var trouves = clients.Where(c => (nom == null || ((string)c["lastname"] ?? "").StartsWith(nom, ic))
            && (email == null || Egal(c["email"], email)) && (ville == null || Egal(c["address"]?["city"], ville))
            && (tel == null || Tel((string)c["phone"]) == tel || Tel((string)c["mobile"]) == tel))
        .OrderBy(c => (string)c["lastname"], StringComparer.OrdinalIgnoreCase).ThenBy(c => Id(c["id"]));
    return Json(new JsonArray(trouves.Skip((numero - 1) * TaillePage).Take(TaillePage).Select(c => (JsonNode)Resultat(c)).ToArray()));
});
prive.MapPost("/customers/{id}/cards", (string id, HttpContext ctx) =>
    Client(id) is { } c ? Json(AvecSoldes(NouvelleCarte(Id(c["id"]), (int)Nb(reglages["typeCarteVirtuelle"]), Boutique(ctx))), 201) : Inconnu("client"));

prive.MapGet("/cards", () => Json(Tableau(cartes.Select(c => c["number"]))));
prive.MapGet("/cards/{numero}", (string numero) => Carte(numero) is { } c ? Json(AvecSoldes(c)) : Inconnu("carte"));
prive.MapPost("/cards/{numero}/virtualpass", (string numero, HttpContext ctx) =>
{
    if (Carte(numero) == null) return Inconnu("carte");
    envoisPass.Add((numero, ctx.Request.Query["phone"]));
    return Results.NoContent();
});
prive.MapPost("/cards/{numero}/sales", async (string numero, HttpContext ctx) =>
{
    var carte = Carte(numero); if (carte == null) return Inconnu("carte");
    if (await Corps(ctx, "o:vente") is not JsonObject v) return Erreur(400, "vente JSON invalide");
    // Tous les avoirs sont vérifiés avant tout débit : une vente refusée ne laisse aucune trace.
    var utilises = (v["vouchersUsed"]?.AsArray() ?? new()).GroupBy(n => (string)n).ToList();
    foreach (var g in utilises)
    {
        var a = Avoir(g.Key);
        if (a == null) return Erreur(400, $"avoir {g.Key} inconnu");
        if ((string)a["card"] != numero && (a["customerId"] == null || Id(a["customerId"]) != Id(carte["customerId"])))
            return Erreur(409, $"avoir {g.Key} rattaché à une autre carte");
        if (!Vrai(a["canBeTickoff"]) || Nb(a["totalTickoff"]) - Nb(a["usedTickoff"]) < g.Count()) return Erreur(409, $"avoir {g.Key} non débitable");
    }
    var date = Maintenant();
    v["id"] = ++compteurVente; v["card"] = numero; v["date"] ??= date; v["shop"] ??= RefBoutique(Boutique(ctx));
    foreach (var l in v["purchases"]?.AsArray() ?? new()) { l["id"] = ++compteurAchat; l["isValid"] ??= true; l["date"] ??= (string)v["date"]; }
    foreach (var g in utilises) foreach (var _ in g) Debiter(Avoir(g.Key), date);
    ventes.Add(v);
    return Json(v, 201);
});
prive.MapGet("/cards/{numero}/sales/{id}", (string numero, string id) => Vente(numero, id) is { } v ? Json(v) : Inconnu("vente"));
prive.MapDelete("/cards/{numero}/sales/{id}", (string numero, string id) => Vente(numero, id) is { } v && ventes.Remove(v) ? Results.NoContent() : Inconnu("vente"));

prive.MapGet("/vouchers", (HttpContext ctx) => Avoirs(ctx, false));
prive.MapGet("/vouchers/canBeTickoff", (HttpContext ctx) => Avoirs(ctx, true));
prive.MapGet("/vouchers/{numero}", (string numero) => Avoir(numero) is { } a ? Json(a) : Inconnu("avoir"));

app.Run();
