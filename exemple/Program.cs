// Exemple : le parcours d'un appelant. Paramètres -> client Avomark (amorçage du terminal au premier
// lancement) -> client, carte, vente avec un avoir ; facture d'une vente puis son annulation ; part du
// démon : vues du showroom (arrêtées par la licence) et paramètre du contrôle de stock négatif.
using System;
using System.Collections.Generic;
using System.IO;
using norteRo.Metier.Mouvement;
using norteRo.Utilitaire;
using Npgsql;
using RepGestionBase;
using RepGestionBase.BDDObjet;
using solsaVex.ExternalApi;

// Every later step shares this context and its UserParams; the replicator and Afficher open their
// own connections on the same default connection string.
var ctx = new ContexteMetier(ContexteMetier.ChaineParDefaut);
// The sample script, read from the program's own folder, runs first because the invoices below
// refer to store, member and sale line number 1.
ctx.SQLReader(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "donnees_exemple.sql")));

// Avomark
ctx.UserParams.SetValue(AvomarkApi.ParamUse, true);
ctx.UserParams.SetValue(AvomarkApi.ParamAdresseServeur, Environment.GetEnvironmentVariable("AVOMARK_HOST"));
ctx.UserParams.SetValue(AvomarkApi.ParamTerminal, "9488");
// The parameters are saved before IsEnabled and CreateFromParams, which both take ctx; the login
// printed below is read back from UserParams only after CreateFromParams has run.
ctx.UserParams.Sauvegarde(ctx);
if (AvomarkApi.IsEnabled(ctx))
{
    AvomarkApi api = AvomarkApi.CreateFromParams(ctx);
    Console.WriteLine($"Terminal amorcé : login {ctx.UserParams.GetString(AvomarkApi.ParamLogin)}, jeton dans {AvomarkApi.RefreshTokenFilePath}");

    var client = api.CreateCustomer(new AvomarkApi.Customer { Civility = "Mme", Lastname = "DURAND", Firstname = "Léa", Email = "lea.durand@example.com" });
    AvomarkApi.Card carte = api.AddVirtualCard(client.Id.ToString());
    Console.WriteLine($"Client {client.Id} ({client.Code}) créé, carte virtuelle {carte.Number}");

    // vente sur la carte d'un client fidèle, avec un de ses avoirs
    string numero = api.SearchCustomers("AUB")[0].Cards[0];
    AvomarkApi.Voucher avoir = api.GetVouchersCanBeTickoff(numero)[0];
    // The sale has one purchase on operation 1, with amount 60 and quantity 2, and uses the
    // voucher chosen above; it is posted to the card number, not to the customer id.
    AvomarkApi.Sale vente = api.CreateSale(numero, new AvomarkApi.Sale
    {
        Receipt = "T-0001",
        VouchersUsed = new[] { avoir.Number },
        Purchases = new List<AvomarkApi.Purchase> { new AvomarkApi.Purchase { Operation = new AvomarkApi.Operation { Id = 1 }, Amount = 60m, Quantity = 2 } }
    });
    Console.WriteLine($"Vente {vente.Id} sur la carte {numero}, avoir {avoir.Number} utilisé");
    foreach (AvomarkApi.Voucher restant in api.GetVouchersCanBeTickoff(numero))
        Console.WriteLine($"  avoir restant {restant.Number} : {restant.Name} ({restant.UsedTickoff}/{restant.TotalTickoff})");
}

// norteRo : facture de la vente 1, puis son annulation
var facture = new MetierFacture();
// The root row from New must hold the store, the member and at least one linked sale line before
// Load takes it in, and Save comes after Load.
TClassTable ligne = facture.New(ctx);
ligne["no_magasin_e"] = 1L;
ligne["no_membre"] = 1L;
ligne.GetTables("ligvtefacture").AddNewClassTable()["no_ligvte"] = 1L;
facture.Load(ctx, ligne);
facture.Save(ctx);
Afficher("Facture", facture);

var annulation = new MetierFacture();
ligne = annulation.New(ctx);
// The cancellation copies the member and store from the saved invoice and points no_lastfacture at
// it; _ForceAC sets Annulation for any invoice whose no_lastfacture is not null, so no flag is set
// here.
foreach (string colonne in new[] { "no_membre", "no_magasin_e" })
    ligne[colonne] = facture.Racine[colonne];
ligne["no_lastfacture"] = facture.Racine["no_facture"];
ligne.GetTables("ligvtefacture").AddNewClassTable()["no_ligvte"] = 1L;
annulation.Load(ctx, ligne);
annulation.Save(ctx);
Afficher("Annulation", annulation);

// démon : vues du showroom et paramètre du contrôle de stock négatif
var replicateur = new ContexteReplicateur(ContexteMetier.ChaineParDefaut);
MaterialView.traitement(replicateur);
// pg_matviews is the PostgreSQL catalog of materialized views, so the count is taken over the
// database that ctx points to.
Console.WriteLine($"Vues du showroom : licence « {replicateur.RepEnvironment.Daemon.Licence.LicenceID} », {ctx.SQLReader("SELECT count(*) FROM pg_matviews")} vue créée");

string fichier = Path.Combine(Path.GetTempPath(), "ParametreCtrlNegatif.xml");
new ParametreCtrlNegatif { Filtre = "stock < 0" }.Sauvegarde(fichier);
Console.WriteLine($"ParametreCtrlNegatif relu : Filtre « {ParametreCtrlNegatif.Charger(fichier).Filtre} »");

// Prints the root row's totals, then reads the invoice lines back from the database, ordered by
// line number.
void Afficher(string titre, MetierFacture f)
{
    Console.WriteLine($"{titre} {f.Racine["no_facture"]} : HT {f.Racine["pvtht"]} TVA {f.Racine["tva"]} TTC {f.Racine["pvtttc"]} net {f.Racine["montantnet"]} par taux {f.Racine["montantpartaux"]}");
    using var cnx = new NpgsqlConnection(ContexteMetier.ChaineParDefaut);
    cnx.Open();
    // facturelig rows carry only no_facturelien, so they are reached through facturelien, which
    // holds no_facture; CalculFrais links its fee line the same way.
    using var cmd = new NpgsqlCommand("SELECT l.nligne, l.libelleproduit, l.qt_vte, l.pvtttc FROM facturelig l JOIN facturelien USING(no_facturelien) WHERE no_facture = @p0 ORDER BY nligne", cnx);
    cmd.Parameters.AddWithValue("p0", f.Racine["no_facture"]);
    using var r = cmd.ExecuteReader();
    while (r.Read())
        Console.WriteLine($"  ligne {r.GetInt32(0)} : {r.GetString(1)} × {r.GetDecimal(2)} = {r.GetDecimal(3)}");
}
