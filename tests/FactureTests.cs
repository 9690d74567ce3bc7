/*
 * Tests MetierFacture on PostgreSQL by building sales and movements with Donnees, invoicing them,
 * then reading the stored rows back by SQL. Taux, Lignes and Colonne turn tvafacture, facturelig
 * and facture columns into strings, so one assert checks many values at once. FactureLue exposes
 * the recipient type set during loading. The tests cover loading and links, recipient priority,
 * per-rate totals and ordering, unit conversion, deposits and credit, the sign of an invoice,
 * movements with fees, cancellation, creation errors and school mode.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using norteRo.Cst;
using norteRo.Metier.Mouvement;
using RepGestionBase;
using TemplateObjet.API;
using static norteRo.Tests.Donnees;

namespace norteRo.Tests
{
    /// <summary>Factures (MetierFacture) sur PostgreSQL : chargement, création, annulation.</summary>
    [TestClass]
    public class FactureTests
    {
        /// <summary>Rend le destinataire établi au chargement.</summary>
        class FactureLue : MetierFacture
        {
            /// <summary>
            /// Makes the protected _Type readable by the tests.
            /// </summary>
            public TypeRecepteurFacture Recepteur { get { return _Type; } }
        }

        /// <summary>
        /// One detail of 120 TTC at 20 % under VAT code "1", which Vente splits into 100 HT and 20
        /// tax.
        /// </summary>
        static readonly (decimal, decimal, string)[] Ligne120 = { (120m, 20m, "1") };

        static long Id(MetierFacture facture)
        {
            return (long)facture.Racine["no_facture"];
        }

        /// <summary>"code_ligne:code_tva:taxe1:pvtttc" des lignes par taux, dans l'ordre des numéros.</summary>
        static object Taux(MetierFacture facture)
        {
            // Casting to float drops the numeric trailing zeros, so a rate of 20.0000 appears as
            // 20.
            return Sql("SELECT string_agg(code_ligne || ':' || code_tva || ':' || taxe1::float || ':' || pvtttc::float, ' ' ORDER BY code_ligne) FROM tvafacture WHERE no_facture = @p0", Id(facture));
        }

        /// <summary>"nligne:code:qt:pvtttc:service" des lignes archivées.</summary>
        static object Lignes(MetierFacture facture)
        {
            return Sql("SELECT string_agg(nligne || ':' || code || ':' || qt_vte::float || ':' || pvtttc::float || ':' || service, ' ' ORDER BY nligne) FROM facturelig JOIN facturelien USING(no_facturelien) WHERE no_facture = @p0", Id(facture));
        }

        static object Colonne(MetierFacture facture, string colonne)
        {
            // The column argument is pasted into the SQL, so expressions such as concat_ws or a
            // comparison can be passed and evaluated.
            return Sql("SELECT " + colonne + " FROM facture WHERE no_facture = @p0", Id(facture));
        }

        [TestMethod]
        public void ChargementEtablitLiensEtDestinataire()
        {
            var ctx = Contexte();
            long vente = Vente(false, Ligne120, ("esp", 120m));
            MetierFacture facture = Facturer(ctx, "no_membre", "ligvte", new[] { vente });

            var lue = new FactureLue();
            // Loaded by id from the database rather than reused, so the link and the recipient are
            // rebuilt from stored rows.
            lue.Load(ctx, Id(facture));
            Assert.AreEqual(vente.ToString(), lue.GetFactureNoLien());
            Assert.AreEqual(TypeRecepteurFacture.Client, lue.Recepteur);
            Assert.IsFalse(lue.IsCreation());
        }

        [TestMethod]
        public void DestinataireParOrdreDePriorite()
        {
            var ctx = Contexte();
            // Each pair lists columns set to 1 and the recipient expected: family beats member,
            // member beats shop, shop beats company, company alone gives Societe, and no column
            // falls back to Client.
            foreach (var (colonnes, attendu) in new[] { (new[] { "no_familleclient", "no_membre" }, TypeRecepteurFacture.Famille),
                (new[] { "no_membre", "no_magasin" }, TypeRecepteurFacture.Client), (new[] { "no_magasin", "no_societe" }, TypeRecepteurFacture.Magasin),
                (new[] { "no_societe" }, TypeRecepteurFacture.Societe), (new string[0], TypeRecepteurFacture.Client) })
            {
                var facture = new FactureLue();
                var ligne = facture.New(ctx);
                foreach (string colonne in colonnes)
                    ligne[colonne] = 1L;
                facture.Load(ctx, ligne);
                Assert.AreEqual(attendu, facture.Recepteur, string.Join(",", colonnes));
            }
        }

        [TestMethod]
        public void CreationDepuisVente()
        {
            var ctx = Contexte();
            MetierFacture facture = Facturer(ctx, "no_membre", "ligvte", new[] { 1L });

            Assert.AreEqual("1:1:20:120", Taux(facture));
            Assert.AreEqual("0:3760000000017:2:120:false", Lignes(facture));
            // montantpartaux joins rate and TTC times 100: 20 % and 120 give 2000:12000.
            Assert.AreEqual("100.0000 20.0000 120.0000 0.0000 1 0 FSOC01 2000:12000 1",
                Colonne(facture, "concat_ws(' ', pvtht, tva, pvtttc, montantnet, sens, typeservice, codefsoc, montantpartaux, nolien)"));
            Assert.AreEqual((int)TypeFacture.Normal, Colonne(facture, "type"));
            Assert.AreEqual(true, Colonne(facture, "dateexigibilite = datecreation"));
            Assert.AreEqual("esp:120.0000", Sql("SELECT string_agg(type_reg || ':' || rg, ' ') FROM facturemodreg JOIN facturelien USING(no_facturelien) WHERE no_facture = @p0", Id(facture)));
            // Only the length of the signature is checked, not its content.
            Assert.AreEqual(64, ((string)Colonne(facture, "signature")).Length);
        }

        [TestMethod]
        public void LignesDeMemeTauxCumuleesEtTriees()
        {
            var ctx = Contexte();
            long vente = Vente(false, new[] { (60m, 20m, "1"), (10.55m, 5.5m, "2"), (40m, 20m, "1") }, ("esp", 110.55m));
            MetierFacture facture = Facturer(ctx, "no_membre", "ligvte", new[] { vente });

            Assert.AreEqual("1:2:5.5:10.55 2:1:20:100", Taux(facture));
            Assert.AreEqual("550:1055|2000:10000", Colonne(facture, "montantpartaux"));
        }

        [TestMethod]
        public void UniteMetriqueConvertie()
        {
            long vente = Vente(false, Ligne120, ("esp", 120m));
            // A product label with unit '1' and sale size 250, sold twice, is expected on the
            // invoice as 500 g.
            Sql("WITH lp AS (INSERT INTO libelleproduit (libelle, unite, tailleenvente) VALUES ('Café', '1', 250) RETURNING no_libelleproduit) UPDATE detvte SET qt_vte = 2, no_libelleproduit = lp.no_libelleproduit FROM lp WHERE no_ligvte = @p0", vente);
            MetierFacture facture = Facturer(Contexte(), "no_membre", "ligvte", new[] { vente });
            Assert.AreEqual("500 g", Sql("SELECT qt_vte::float || ' ' || unite FROM facturelig JOIN facturelien USING(no_facturelien) WHERE no_facture = @p0", Id(facture)));
        }

        [TestMethod]
        public void AcompteCreditEtEspecesHorsTaxe()
        {
            var ctx = Contexte();
            // Cash 50, 'ep' -20, 'ec' 30 and 'eh' -10; TTC becomes 130 because the 10 of 'eh' is
            // added as a service line on top of the 120 of goods.
            long vente = Vente(false, Ligne120, ("esp", 50m), ("ep", -20m), ("ec", 30m), ("eh", -10m));
            MetierFacture facture = Facturer(ctx, "no_membre", "ligvte", new[] { vente });

            // l'acompte relève 20, le crédit fait le net dû (30), le 'eh' devient une ligne de service à taux zéro
            Assert.AreEqual("20.0000 30.0000 130.0000 1", Colonne(facture, "concat_ws(' ', acompte, montantnet, pvtttc, typeservice)"));
            Assert.AreEqual("1:0:1:10 2:1:20:120", Taux(facture));
            Assert.AreEqual("0:C1:1:120:false 1:EH:1:10:true", Lignes(facture));
            // With credit outstanding the due date is one day after creation, whereas the cash
            // sale in CreationDepuisVente is due on its creation date.
            Assert.AreEqual(true, Colonne(facture, "dateexigibilite = datecreation + interval '1 day'"));
        }

        [TestMethod]
        public void SensSelonLesReglements()
        {
            var ctx = Contexte();
            // A refund of -30 paid -30 in cash gives sign -1.
            MetierFacture rembourse = Facturer(ctx, "no_membre", "ligvte", new[] { Vente(false, new[] { (-30m, 20m, "1") }, ("esp", -30m)) });
            Assert.AreEqual(-1, Colonne(rembourse, "sens"));

            // un crédit 'ec' n'est pas un règlement réel : une vente réglée ainsi est de sens -1
            MetierFacture aCredit = Facturer(ctx, "no_membre", "ligvte", new[] { Vente(false, Ligne120, ("ec", 120m)) });
            Assert.AreEqual(-1, Colonne(aCredit, "sens"));

            // All amounts zero give sign 0.
            MetierFacture vide = Facturer(ctx, "no_membre", "ligvte", new[] { Vente(false, new[] { (0m, 20m, "1") }, ("esp", 0m)) });
            Assert.AreEqual(0, Colonne(vide, "sens"));

            // No goods, only cash and 'eh': a services-only invoice with sign 1 and typeservice 2,
            // whereas goods plus 'eh' gave typeservice 1.
            MetierFacture services = Facturer(ctx, "no_membre", "ligvte", new[] { Vente(false, new (decimal, decimal, string)[0], ("esp", 15m), ("eh", -15m)) });
            Assert.AreEqual("1 2", Colonne(services, "concat_ws(' ', sens, typeservice)"));
        }

        [TestMethod]
        public void CreationDepuisMouvementsAvoirAvecTvaEtFrais()
        {
            var ctx = Contexte();
            // With ParamAcrifTVA on, movements carry VAT; CorrectionSansTvaEtFraisArrondis leaves
            // it off and gets code 0 with HT used as TTC.
            ctx.UserParams.SetValue(MetierFacture.ParamAcrifTVA, true);
            long mvt = Mouvement(1, 5m, 0.02m, (3m, 50m, 20m));
            MetierFacture facture = Facturer(ctx, "no_membre", "mvtmagasin", new[] { mvt });

            // retour de 3 × 50 HT : -150 HT, -30 TVA, -180 TTC ; frais 150 × 2 % + 5 = 8 ; net -172
            Assert.AreEqual("1 -150.0000 -30.0000 -180.0000 8.0000 -172.0000", Colonne(facture, "concat_ws(' ', type, pvtht, tva, pvtttc, frais, montantnet)"));
            Assert.AreEqual("1:20:20:-180", Taux(facture));
            // The fees become a separate FRAIS line flagged as a service.
            Assert.AreEqual("0:3760000000024:-3:-180:false 1:FRAIS:1:8:true", Lignes(facture));
        }

        [TestMethod]
        public void CorrectionSansTvaEtFraisArrondis()
        {
            var ctx = Contexte();
            // Zero decimals: fees of 1.5 are rounded to 2.
            ctx.UserParams.LocalComportement.TailleDecimal = 0;
            // A sign -1 movement invoiced to a shop gives type 2 and positive amounts, unlike the
            // sign 1 movement above.
            long mvt = Mouvement(-1, 0.2m, 0.013m, (1m, 100m, 20m));
            MetierFacture facture = Facturer(ctx, "no_magasin", "mvtmagasin", new[] { mvt });

            // sans TVA, le HT sert de TTC sous le code 0 ; frais 100 × 1,3 % + 0,2 = 1,5 arrondis à 2
            Assert.AreEqual("2 100.0000 0.0000 100.0000 2.0000 102.0000", Colonne(facture, "concat_ws(' ', type, pvtht, tva, pvtttc, frais, montantnet)"));
            Assert.AreEqual("1:0:1:100", Taux(facture));
        }

        [TestMethod]
        public void AnnulationNegativeLaFacture()
        {
            var ctx = Contexte();
            // Paid 90 in cash and 30 on credit; the cancellation negates the totals, and among
            // payments only the cash comes back, as -90.
            MetierFacture origine = Facturer(ctx, "no_membre", "ligvte", new[] { Vente(false, Ligne120, ("esp", 90m), ("ec", 30m)) });
            MetierFacture annulation = Annuler(ctx, origine);

            Assert.IsTrue(annulation.Annulation);
            Assert.AreEqual(Id(origine), Colonne(annulation, "no_lastfacture"));
            Assert.AreEqual("-100.0000 -20.0000 -120.0000 -30.0000 2000:-12000", Colonne(annulation, "concat_ws(' ', pvtht, tva, pvtttc, montantnet, montantpartaux)"));
            Assert.AreEqual("1:1:20:-120", Taux(annulation));
            Assert.AreEqual("0:C1:-1:-120:false", Lignes(annulation));
            Assert.AreEqual("esp:-90.0000", Sql("SELECT string_agg(type_reg || ':' || rg, ' ' ORDER BY type_reg) FROM facturemodreg JOIN facturelien USING(no_facturelien) WHERE no_facture = @p0", Id(annulation)));
        }

        [TestMethod]
        public void AnnulationDesFraisDeMouvements()
        {
            var ctx = Contexte();
            ctx.UserParams.SetValue(MetierFacture.ParamAcrifTVA, true);
            // Original: 2 at 10 HT and 20 % with sign 1, so -24 TTC and 5 of fees; the
            // cancellation flips both, giving 24, -5 and a net of 19.
            MetierFacture origine = Facturer(ctx, "no_familleclient", "mvtmagasin", new[] { Mouvement(1, 5m, 0m, (2m, 10m, 20m)) });
            MetierFacture annulation = Annuler(ctx, origine);

            Assert.AreEqual("1 24.0000 -5.0000 19.0000", Colonne(annulation, "concat_ws(' ', type, pvtttc, frais, montantnet)"));
            Assert.AreEqual("0:3760000000024:2:24:false 1:FRAIS:-1:-5:false", Lignes(annulation));
        }

        [TestMethod]
        public void ErreursALaCreation()
        {
            var ctx = Contexte();
            // Each creation error is identified by its exception code: isolated mode gives one
            // code, and school mode on non-school data gives another for both link kinds.
            ctx.IsolatedMode = true;
            Assert.AreEqual(150995096, Assert.ThrowsExactly<UEG_Exception>(() => Facturer(ctx, "no_membre", "ligvte", new[] { 1L })).Code);

            ctx = Contexte();
            ctx.ModeEcoleCaisse = true;
            Assert.AreEqual(150995097, Assert.ThrowsExactly<UEG_Exception>(() => Facturer(ctx, "no_membre", "ligvte", new[] { 1L })).Code);
            Assert.AreEqual(150995097, Assert.ThrowsExactly<UEG_Exception>(() => Facturer(ctx, "no_membre", "mvtmagasin", new[] { 1L })).Code);

            // Without an emitter column the invoice cannot be built and NotImplementedException is
            // thrown.
            Assert.ThrowsExactly<NotImplementedException>(() => Facturer(Contexte(), "no_membre", "ligvte", new[] { 1L }, null));
        }

        [TestMethod]
        public void ModeEcoleFactureSousCodeSocieteEcole()
        {
            var ctx = Contexte();
            ctx.ModeEcoleCaisse = true;
            // A school-mode sale invoiced with emitter no_societe_e is stored under codefsoc #ECO#
            // with modeecole true.
            MetierFacture facture = Facturer(ctx, "no_membre", "ligvte", new[] { Vente(true, Ligne120, ("esp", 120m)) }, "no_societe_e");
            Assert.AreEqual("#ECO# t", Colonne(facture, "concat_ws(' ', codefsoc, modeecole)"));
        }
    }
}
