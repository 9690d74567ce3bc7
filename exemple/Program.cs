// Exemple : le parcours d'un appelant (paramètres, client Avomark, facture et annulation, vues du showroom).
using System;
using System.IO;
using norteRo.Metier.Mouvement;
using RepGestionBase;
using RepGestionBase.BDDObjet;

var ctx = new ContexteMetier(ContexteMetier.ChaineParDefaut);
ctx.SQLReader(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "donnees_exemple.sql")));

// norteRo : facture de la vente 1, puis son annulation
var facture = new MetierFacture();
TClassTable ligne = facture.New(ctx);
ligne["no_magasin_e"] = 1L;
ligne["no_membre"] = 1L;
ligne.GetTables("ligvtefacture").AddNewClassTable()["no_ligvte"] = 1L;
facture.Load(ctx, ligne);
facture.Save(ctx);
Afficher("Facture", facture);

var annulation = new MetierFacture();
ligne = annulation.New(ctx);
foreach (string colonne in new[] { "no_membre", "no_magasin_e" })
    ligne[colonne] = facture.Racine[colonne];
ligne["no_lastfacture"] = facture.Racine["no_facture"];
ligne.GetTables("ligvtefacture").AddNewClassTable()["no_ligvte"] = 1L;
annulation.Load(ctx, ligne);
annulation.Save(ctx);
Afficher("Annulation", annulation);

void Afficher(string titre, MetierFacture f)
{
    Console.WriteLine($"{titre} {f.Racine["no_facture"]} : HT {f.Racine["pvtht"]} TVA {f.Racine["tva"]} TTC {f.Racine["pvtttc"]} net {f.Racine["montantnet"]} par taux {f.Racine["montantpartaux"]}");
    ctx.SQLReader("SELECT l.nligne, l.libelleproduit, l.qt_vte, l.pvtttc FROM facturelig l JOIN facturelien USING(no_facturelien) WHERE no_facture = " + f.Racine["no_facture"] + " ORDER BY nligne",
        r => Console.WriteLine($"  ligne {r.DataReader.GetInt32(0)} : {r.DataReader.GetString(1)} × {r.DataReader.GetDecimal(2)} = {r.DataReader.GetDecimal(3)}"));
}
