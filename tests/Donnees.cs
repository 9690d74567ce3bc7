/*
 * Shared data helpers for the tests, working on the PostgreSQL database of the default connection
 * string. Initialiser runs once before any test in the assembly and loads the sample script. Sql
 * opens a connection for each call and returns the first value of the result. Vente and Mouvement
 * insert a sale line or a stock movement with its details and payments. Facturer and Annuler then
 * build and save invoices through MetierFacture from those keys, so invoice tests create their
 * rows first and pass the returned keys on.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Npgsql;
using norteRo.Metier.Mouvement;
using RepGestionBase;
using RepGestionBase.BDDObjet;

namespace norteRo.Tests
{
    /// <summary>
    /// Données des tests : la base du paramètre REP_BDD (schéma chargé par verifier.sh), plus le jeu
    /// d'exemple (magasin 1, société 1, article 1 et 2, ligne de vente 1, mouvement 1).
    /// </summary>
    [TestClass]
    public static class Donnees
    {
        [AssemblyInitialize]
        public static void Initialiser(TestContext contexte)
        {
            // The whole sample script goes through Sql as one command, so it is executed in a
            // single round trip.
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "donnees_exemple.sql")));
        }

        public static ContexteMetier Contexte()
        {
            // A new context on each call; tests share nothing between contexts but the database.
            return new ContexteMetier(ContexteMetier.ChaineParDefaut);
        }

        /// <summary>Exécute une requête aux paramètres @p0, @p1... et rend la première valeur.</summary>
        public static object Sql(string sql, params object[] valeurs)
        {
            using (var cnx = new NpgsqlConnection(ContexteMetier.ChaineParDefaut))
            {
                cnx.Open();
                using (var cmd = new NpgsqlCommand(sql, cnx))
                {
                    foreach (object valeur in valeurs)
                        cmd.Parameters.AddWithValue("p" + cmd.Parameters.Count, valeur);
                    // ExecuteScalar returns the first column of the first row; the RETURNING
                    // inserts rely on it to hand back the new key for the casts to long.
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Ligne de vente du ticket 1 (article 1) : un détail et une ligne tvavte par (ttc, taux, code),
        /// puis un règlement par (type, montant).
        /// </summary>
        public static long Vente(bool modeecole, (decimal ttc, decimal taux, string code)[] details, params (string type, decimal rg)[] reglements)
        {
            // Every sale line hangs off ticket 1 from the sample data.
            long ligne = (long)Sql("INSERT INTO ligvte (no_entvte, modeecole) VALUES (1, @p0) RETURNING no_ligvte", modeecole);
            foreach (var d in details)
            {
                // HT is derived from TTC: 120 at 20 % gives 120 / 1.2 = 100.00, and 10.55 at 5.5 %
                // gives 10.00; the tax is stored as ttc minus ht so HT plus tax equals TTC
                // exactly.
                decimal ht = Math.Round(d.ttc / (1 + d.taux / 100), 2);
                // Quantity 1, so unit and total HT are both ht, and pv and total TTC are both ttc.
                Sql("INSERT INTO detvte (no_ligvte, no_article, no_libelleproduit, no_classification, code, code_tva, garantielegale, garantiedure, qt_vte, pv, pvuht, pvtht, pvtttc, tva, taxe1) VALUES (@p0, 1, 1, 2, 'C1', @p1, '', '', 1, @p2, @p3, @p3, @p2, @p4, @p5)",
                    ligne, d.code, d.ttc, ht, d.ttc - ht, d.taux);
                Sql("INSERT INTO tvavte (no_ligvte, code_tva, taxe1, tva, pvtht, pvtttc) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", ligne, d.code, d.taux, d.ttc - ht, ht, d.ttc);
            }
            foreach (var r in reglements)
                Sql("WITH g AS (INSERT INTO reglement (type_reg, libelle) VALUES (@p1, @p1) RETURNING no_reglement), v AS (INSERT INTO rev_reglement (type_reg, libelle) VALUES (@p1, @p1) RETURNING no_rev_reglement) "
                    + "INSERT INTO modreg (no_ligvte, no_reglement, no_rev_reglement, rg) SELECT @p0, no_reglement, no_rev_reglement, @p2 FROM g, v", ligne, r.type, r.rg);
            return ligne;
        }

        /// <summary>Mouvement de stock du magasin 1 (article 2) : un détail par (quantité, pvht, taux).</summary>
        public static long Mouvement(int sens, decimal frais, decimal fraiscoef, params (decimal qt, decimal pvht, decimal taux)[] details)
        {
            // Fees and fee coefficient live on the movement header; the movement, its single line
            // and its details are chained by the returned keys.
            long ent = (long)Sql("INSERT INTO mvtent (frais, fraiscoef) VALUES (@p0, @p1) RETURNING no_mvtent", frais, fraiscoef);
            long mvt = (long)Sql("INSERT INTO mvtmagasin (no_mvtent, no_magasin, typeent, datevaleur, maj) VALUES (@p0, 1, 128, now(), 2) RETURNING no_mvtmagasin", ent);
            long lig = (long)Sql("INSERT INTO mvtlig (no_mvtmagasin) VALUES (@p0) RETURNING no_mvtlig", mvt);
            foreach (var d in details)
                Sql("INSERT INTO mvtdet (no_mvtlig, no_article, t_sens, t_code_tva, qt_mvt, pvht, pvttc, t_tva, t_taxe1) VALUES (@p0, 2, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                    lig, sens, d.taux.ToString(), d.qt, d.pvht, d.pvht * (1 + d.taux / 100), d.pvht * d.taux / 100, d.taux);
            return mvt;
        }

        /// <summary>Facture émise par le magasin 1 (ou rien), pour un destinataire, liée aux lignes de vente ou aux mouvements.</summary>
        public static MetierFacture Facturer(ContexteMetier contexte, string destinataire, string lien, long[] cles, string emetteur = "no_magasin_e")
        {
            var facture = new MetierFacture();
            TClassTable ligne = facture.New(contexte);
            // Emitter defaults to no_magasin_e; passing null leaves the invoice without emitter,
            // which FactureTests expects to raise NotImplementedException.
            if (emetteur != null)
                ligne[emetteur] = 1L;
            if (destinataire != null)
                ligne[destinataire] = 1L;
            foreach (long cle in cles)
                ligne.GetTables(lien + "facture").AddNewClassTable()["no_" + lien] = cle;
            // Load computes the invoice from the linked rows before Save stores it; the tests read
            // the stored columns afterwards.
            facture.Load(contexte, ligne);
            facture.Save(contexte);
            return facture;
        }

        /// <summary>Facture d'annulation : mêmes destinataire, émetteur et liens, no_lastfacture = l'originale.</summary>
        public static MetierFacture Annuler(ContexteMetier contexte, MetierFacture origine)
        {
            var annulation = new MetierFacture();
            TClassTable ligne = annulation.New(contexte);
            // Recipient and emitter columns are copied as they are, including empty ones.
            foreach (string colonne in new[] { "no_familleclient", "no_membre", "no_magasin", "no_societe", "no_magasin_e", "no_societe_e" })
                ligne[colonne] = origine.Racine[colonne];
            // Pointing no_lastfacture at the original is what makes the new invoice a
            // cancellation, as AnnulationNegativeLaFacture checks.
            ligne["no_lastfacture"] = origine.Racine["no_facture"];
            // Both link kinds are copied whichever one the original used.
            foreach (string lien in new[] { "ligvte", "mvtmagasin" })
                foreach (TClassTable l in origine.Racine.GetTables(lien + "facture"))
                    ligne.GetTables(lien + "facture").AddNewClassTable()["no_" + lien] = l["no_" + lien];
            annulation.Load(contexte, ligne);
            annulation.Save(contexte);
            return annulation;
        }
    }
}
