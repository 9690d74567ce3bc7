/*
 * Checks that MaterialView.traitement builds and refreshes the showroom materialized views only
 * under an accepted licence, and that ParametreCtrlNegatif survives an XML save and load.
 * Traitement builds a replicator context, sets its licence when one is given and runs the
 * processing; Id inserts a row and returns its key. The first test builds one collection, model
 * and two sizes with deliveries, orders, sales and stock movements, then reads each
 * _view_showroom_ view filtered to those keys. The second test runs against a new database loaded
 * from the schema only.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Npgsql;
using norteRo.Utilitaire;
using RepGestionBase;
using static norteRo.Tests.Donnees;

namespace norteRo.Tests
{
    /// <summary>Vues du showroom (MaterialView) et paramètre ParametreCtrlNegatif.</summary>
    [TestClass]
    public class MaterialViewTests
    {
        static void Traitement(string licence, string chaine = null)
        {
            // Uses the default database unless another connection string is passed.
            var ctx = new ContexteReplicateur(chaine ?? ContexteMetier.ChaineParDefaut);
            if (licence != null)
                ctx.RepEnvironment.Daemon.Licence.LicenceID = licence;
            MaterialView.traitement(ctx);
        }

        /// <summary>INSERT INTO table ... : rend la clé no_table créée.</summary>
        static long Id(string sql, params object[] valeurs)
        {
            // The table is the third word of the statement, so sql must start with "INSERT INTO
            // table": "INSERT INTO magasin DEFAULT VALUES" returns no_magasin.
            return (long)Sql(sql + " RETURNING no_" + sql.Split(' ')[2], valeurs);
        }

        [TestMethod]
        public void VuesShowroomCreeesEtRafraichies()
        {
            DateTime avant = new DateTime(2025, 3, 15), apres = new DateTime(2025, 8, 1);
            long mag = Id("INSERT INTO magasin DEFAULT VALUES");
            long marque = Id("INSERT INTO marque DEFAULT VALUES");
            // The season is the negated new shop key, so it is unique to this run and no other
            // data falls into these views.
            long col = Id("INSERT INTO collection (no_saison, date_debut, analysedatedebut, analysedatefin) VALUES (@p0, '2025-01-01', '2025-01-01', '2025-06-30')", -mag);
            long n1 = Id("INSERT INTO classification (t_niveau) VALUES (1)");
            long n2 = Id("INSERT INTO classification (t_niveau, no_classificationlien) VALUES (2, @p0)", n1);
            long modele = Id("INSERT INTO modele (no_marque, no_classification) VALUES (@p0, @p1)", marque, n2);
            long crit = Id("INSERT INTO critmod (no_modele, no_saison) VALUES (@p0, @p1)", modele, -mag); // saison propre au test
            long[] a = new long[2];
            // Two sizes: S with stock 10 at pamp 20, and M with stock 5 at pamp 30.
            foreach (var (i, taille, stock, pamp) in new[] { (0, "S", 10, 20), (1, "M", 5, 30) })
            {
                long t = Id("INSERT INTO libtaille (libelle) VALUES (@p0)", taille);
                Sql("INSERT INTO dispotaille (no_critmod, no_libtaille) VALUES (@p0, @p1)", crit, t);
                a[i] = Id("INSERT INTO article (no_critmod, no_libtaille, no_magasin, stock, pamp) VALUES (@p0, @p1, @p2, @p3, @p4)", crit, t, mag, stock, pamp);
            }
            // livrés : 8 S + 4 M pendant la période, 6 S après ; vendus : 3 S pendant, 2 S après ; 128 : 3 M pendant, 4 S après ; 64 : 2 M après
            // annulés après la période, comptés ni en stock ni en valeur : 5 S livrés, 1 S reçu (128)
            foreach (var (date, s, m, annule) in new[] { (new DateTime(2025, 2, 1), 8, 4, false), (apres, 6, 0, false), (apres, 5, 0, true) })
            {
                // Three delivery headers, each with one line for the total and one detail per
                // size; the third is cancelled.
                long ent = Id("INSERT INTO entmvt (no_collection, no_magasin, maj, flag_type, date_ent, annulation) VALUES (@p0, @p1, 2, 1, @p2, @p3)", col, mag, date, annule);
                long lig = Id("INSERT INTO ligmvt (no_entmvt, no_critmod, qt_liv) VALUES (@p0, @p1, @p2)", ent, crit, s + m);
                Sql("INSERT INTO detmvt (no_ligmvt, no_article, qt_liv, pa) VALUES (@p0, @p1, @p2, 20), (@p0, @p3, @p4, 30)", lig, a[0], s, a[1], m);
            }
            long cde = Id("INSERT INTO entcde (no_collection, no_magasin, maj) VALUES (@p0, @p1, 2)", col, mag);
            Sql("INSERT INTO ligcde (no_entcde, no_critmod, qt_cde) VALUES (@p0, @p1, 10), (@p0, @p1, 5)", cde, crit);
            const string vente = "INSERT INTO detvte (no_article, date_vte, maj, qt_vte, pamp) VALUES (@p0, @p1, 2, @p2, @p3)";
            Sql(vente, a[0], avant, 3, 20);
            Sql(vente, a[0], apres, 2, 20);
            foreach (var (type, date, art, qt, paht, annule) in new[] { (128, new DateTime(2025, 2, 10), a[1], 3, 30, false), (128, apres, a[0], 4, 20, false), (64, apres, a[1], 2, 30, false), (128, apres, a[0], 1, 20, true) })
                Sql("WITH m AS (INSERT INTO mvtmagasin (no_magasin, typeent, datevaleur, maj, annulation) VALUES (@p0, @p1, @p2, 2, @p6) RETURNING no_mvtmagasin), "
                    + "l AS (INSERT INTO mvtlig (no_mvtmagasin) SELECT no_mvtmagasin FROM m RETURNING no_mvtlig) "
                    + "INSERT INTO mvtdet (no_mvtlig, no_article, t_typeent, t_datevaleur, qt_mvt, paht) SELECT no_mvtlig, @p3, @p1, @p2, @p4, @p5 FROM l", mag, type, date, art, qt, paht, annule);

            // Filters each view to this test's collection, brand, shop and classification, and
            // sorts the joined rows so the result does not depend on row order.
            object Vue(string vue, string valeurs, long classification) => Sql("SELECT string_agg(v, ' ' ORDER BY v) FROM (SELECT concat_ws(':', " + valeurs + ") v FROM _view_showroom_" + vue
                + " WHERE (no_collection, no_marque, no_magasin, no_classification) = (@p0, @p1, @p2, @p3)) t", col, marque, mag, classification);

            // First run with a valid licence; the second run below uses it in lower case and must
            // still refresh the views.
            Traitement("WS-DEV");
            // stock 10 + 5, + 2 vendus après, - 6 livrés après, + 2 sortis (64), - 4 reçus (128) = 9
            // pastock 10×20 + 5×30 + 2×20 - 6×20 + 2×30 - 4×20 = 350 + 40 - 120 + 60 - 80 = 250
            Assert.AreEqual("9:250", Vue("hierarchie_stock", "stock::float, pastock::float", n1));
            Assert.AreEqual("7", Vue("hierarchie_liv", "recus::float", n1)); // 3 + 4 (64 exclu)
            Assert.AreEqual("3:60", Vue("hierarchie_vte", "qt_vte::float, pavte::float", n1)); // 3 × 20
            Assert.AreEqual("M:0 S:3", Vue("vte_taille", "taille, qte::float", n2));
            Assert.AreEqual("1:15", Vue("commande_n_cde", "countref, qt_cde::float", n1)); // 10 + 5, une référence
            Assert.AreEqual("18", Vue("commande_n_liv", "qt_liv::float", n1)); // 12 + 6

            // One M sold before the period shows up only after the next run, proving the views are
            // refreshed and not just created.
            Sql(vente, a[1], avant, 1, 30);
            Traitement("ws-dev");
            Assert.AreEqual("4:90", Vue("hierarchie_vte", "qt_vte::float, pavte::float", n1)); // 60 + 1 × 30
            Assert.AreEqual("M:1 S:3", Vue("vte_taille", "taille, qte::float", n2));
        }

        [TestMethod]
        public void SansLicenceRienNEstCree()
        {
            // base neuve, sans les vues d'un autre test
            var chaine = new NpgsqlConnectionStringBuilder(ContexteMetier.ChaineParDefaut) { Database = "postgres" };
            foreach (string sql in new[] { "DROP DATABASE IF EXISTS norte_sans_licence WITH (FORCE)", "CREATE DATABASE norte_sans_licence" })
                new ContexteMetier(chaine.ConnectionString).SQLReader(sql);
            chaine.Database = "norte_sans_licence";
            var neuve = new ContexteMetier(chaine.ConnectionString);
            // Only the schema is loaded, so pg_matviews starts empty.
            neuve.SQLReader(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));

            // Console output is captured to prove that no message is written without a valid
            // licence; the finally block puts the console back.
            TextWriter console = Console.Out;
            var sortie = new StringWriter();
            Console.SetOut(sortie);
            try
            {
                // No licence, then an unrecognised one: neither run may write anything or create a
                // view.
                Traitement(null, chaine.ConnectionString);
                Traitement("pl-p3-00000-0000", chaine.ConnectionString);
                Assert.AreEqual("", sortie.ToString());
                Assert.AreEqual(0L, neuve.SQLReader("SELECT count(*) FROM pg_matviews"));

                Traitement("PL-P3-22651-1552", chaine.ConnectionString); // témoin : la bonne licence crée les six vues
                Assert.AreEqual(6L, neuve.SQLReader("SELECT count(*) FROM pg_matviews"));
                StringAssert.Contains(sortie.ToString(), "INFO Création ou mise à jour des vues matérialisées");
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [TestMethod]
        public void ParametreCtrlNegatifAllerRetourXml()
        {
            string fichier = Path.GetTempFileName();
            try
            {
                // The filter contains XML special characters, so the file must hold them escaped
                // and loading must restore the original text.
                new ParametreCtrlNegatif { Filtre = "<a & b>" }.Sauvegarde(fichier);
                StringAssert.Contains(File.ReadAllText(fichier), "&lt;a &amp; b&gt;");
                Assert.AreEqual("<a & b>", ParametreCtrlNegatif.Charger(fichier).Filtre);
            }
            finally
            {
                // The temp file is removed even when an assertion fails.
                File.Delete(fichier);
            }
        }
    }
}
