using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepGestionBase.BDDObjet;
using RepGestionBase.Replication;
using RepGestionSQL;
using norteRo.Cst;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Facture : ligne de la table facture, avec ses liens (mvtmagasinfacture, ligvtefacture), ses
    /// lignes par taux (tvafacture) et l'entité émettrice (rev_entite).
    /// </summary>
    public partial class MetierFacture
    {
        /// <summary>Paramètre : les factures de mouvements de stock portent la TVA (vrai/faux).</summary>
        public const string ParamAcrifTVA = "ParamsAcrifTVA";

        protected override string NomTable { get { return "facture"; } }

        protected override string[] TablesFilles
        {
            get { return new[] { "mvtmagasinfacture", "ligvtefacture", "tvafacture", "rev_entite" }; }
        }

        protected TClassTable _Facture { get { return Racine; } }

        /// <summary>Destinataire de la facture, établi à chaque chargement.</summary>
        protected TypeRecepteurFacture _Type;

        /// <summary>
        /// Facture d'annulation : elle reprend en négatif les lignes par taux, les lignes et les
        /// règlements de la facture no_lastfacture.
        /// </summary>
        public bool Annulation { get; set; }

        /// <summary>Frais de gestion de la facture (facture.frais).</summary>
        public decimal Frais
        {
            get { return (decimal)_Facture["frais"]; }
            set { _Facture["frais"] = value; }
        }

        /// <summary>Insertion de la ligne de frais (sans son numéro, donné en dernier) et de son lien.</summary>
        InsInsertMagic InstrutionFraisService;
        InsInsertMagic InstrutionFraisServiceLien;

        public long? GetFactureNoFamilleClient() { return (long?)_Facture["no_familleclient"]; }
        public long? GetFactureNoMembre() { return (long?)_Facture["no_membre"]; }
        public long? GetFactureNoMagasin() { return (long?)_Facture["no_magasin"]; }
        public long? GetFactureNoSociete() { return (long?)_Facture["no_societe"]; }
        public long? GetFactureNoMagasinE() { return (long?)_Facture["no_magasin_e"]; }
        public long? GetFactureNoSocieteE() { return (long?)_Facture["no_societe_e"]; }
        public long? GetFactureNoLastFacture() { return (long?)_Facture["no_lastfacture"]; }
        public DateTime GetFactureDateCreation() { return (DateTime)_Facture["datecreation"]; }

        /// <summary>Date d'exigibilité ; DateTime.MinValue tant qu'elle n'est pas renseignée.</summary>
        public DateTime GetFactureDateExigibilite() { return (DateTime?)_Facture["dateexigibilite"] ?? DateTime.MinValue; }

        public void SetFactureDateExigibilite(DateTime date) { _Facture["dateexigibilite"] = date; }

        /// <summary>
        /// Numéros des lignes de vente liées (à défaut, des mouvements de stock liés), séparés par des
        /// virgules.
        /// </summary>
        public string GetFactureNoLien()
        {
            return StringSQL.GenerationIN(_DicLigVte.Count > 0 ? _DicLigVte.Keys : _DicMvtMagasin.Keys);
        }

        void SetVersionProgramme()
        {
            _Facture["versionprogramme"] = typeof(MetierFacture).Assembly.GetName().Version.ToString();
        }

        /// <summary>Une facture qui désigne une facture précédente (no_lastfacture) en est l'annulation.</summary>
        void _ForceAC(ContexteMetier ContexteMetier)
        {
            if (GetFactureNoLastFacture() != null)
                Annulation = true;
        }

        /// <summary>Les factures de mouvements de stock portent-elles la TVA (paramètre ParamAcrifTVA).</summary>
        bool IsAcrifTVA(ContexteMetier ContexteMetier)
        {
            return ContexteMetier.UserParams.GetBool(ParamAcrifTVA);
        }

        /// <summary>
        /// Arrondit les totaux et les lignes par taux à TailleDecimal, puis, pour un avoir ou une
        /// correction qui porte des frais, prépare la ligne de service des frais (taux zéro) et son
        /// lien. Retourne les frais ; une facture de vente (Normal) n'en porte pas.
        /// </summary>
        decimal CalculFrais(ContexteMetier ContexteMetier, TypeFacture type, ref decimal pvtht, ref decimal pvtttc, ref decimal tva, int sens, decimal fraismanuel, int coefannulation, Dictionary<string, TClassTable> dictvafacture)
        {
            int decimales = ContexteMetier.UserParams.LocalComportement.TailleDecimal;
            pvtht = Math.Round(pvtht, decimales);
            pvtttc = Math.Round(pvtttc, decimales);
            tva = Math.Round(tva, decimales);
            foreach (TClassTable row in dictvafacture.Values)
                foreach (string colonne in new[] { "pvtht", "pvtttc", "tva" })
                    row[colonne] = Math.Round((decimal)row[colonne], decimales);

            InstrutionFraisService = null;
            InstrutionFraisServiceLien = null;
            if (type == TypeFacture.Normal || fraismanuel == 0)
                return 0;

            MagicField no_facturelien = new MagicField("no_facturelien");
            InstrutionFraisServiceLien = new InsInsertMagic("facturelien", new Field[] { _Facture.GetMagicField("no_facture"), no_facturelien, new Field("no_magasin", GetFactureNoMagasinE()) });
            int sansNumero = 0;
            InstrutionFraisService = AddLigneFacture(ContexteMetier, ref sansNumero, no_facturelien, "FRAIS", "", "", "", "", "", "", "", "", "", "", "", "", "", "Frais de gestion", coefannulation, "", fraismanuel, coefannulation * fraismanuel, fraismanuel, coefannulation * fraismanuel, 0, 0, 0, "0", 1, 0, GetFactureDateCreation(), "FRAIS", false, 0, 0, 1, 0, 0, 0, "", "", true, null, null);
            // Le numéro de la ligne de frais est donné après toutes les autres lignes.
            InstrutionFraisService.Fields.RemoveAll(f => f.Nom == "nligne");
            return fraismanuel;
        }

        /// <summary>Insertion d'une ligne de facture (facturelig), numérotée cptLigne++.</summary>
        InsInsertMagic AddLigneFacture(ContexteMetier ContexteMetier, ref int cptLigne, MagicField no_facturelien, string code_modele, string niveau1, string niveau2, string niveau3, string niveau4,
            string categorie1, string categorie2, string categorie3, string categorie4, string taille, string coderef, string marque, string codeclassification, string classificationlibelle,
            string libelleproduit, decimal qt_vte, string unite, decimal pvuht, decimal pvtht, decimal pvuttc, decimal pvtttc, decimal remiseht, decimal remisettc, decimal tva, string code_tva,
            decimal taxe1, decimal taxe2, DateTime dateliv, string code, bool ecotaxe, decimal ecotaxeht, decimal ecotaxettc, decimal taxe1_1, decimal taxe1_2, decimal valeur_taxe1_1, decimal valeur_taxe1_2,
            string garantielegale, string garantiedure, bool service, long? no_mvtdet, long? no_detvte)
        {
            return new InsInsertMagic("facturelig", new Field[] { no_facturelien, new Field("nligne", cptLigne++),
                new Field("code_modele", code_modele), new Field("niveau1", niveau1), new Field("niveau2", niveau2), new Field("niveau3", niveau3), new Field("niveau4", niveau4),
                new Field("categorie1", categorie1), new Field("categorie2", categorie2), new Field("categorie3", categorie3), new Field("categorie4", categorie4),
                new Field("taille", taille), new Field("coderef", coderef), new Field("marque", marque), new Field("codeclassification", codeclassification),
                new Field("classificationlibelle", classificationlibelle), new Field("libelleproduit", libelleproduit), new Field("qt_vte", qt_vte), new Field("unite", unite),
                new Field("pvuht", pvuht), new Field("pvtht", pvtht), new Field("pvuttc", pvuttc), new Field("pvtttc", pvtttc), new Field("remiseht", remiseht), new Field("remisettc", remisettc),
                new Field("tva", tva), new Field("code_tva", code_tva), new Field("taxe1", taxe1), new Field("taxe2", taxe2), new Field("dateliv", dateliv), new Field("code", code),
                new Field("ecotaxe", ecotaxe), new Field("ecotaxeht", ecotaxeht), new Field("ecotaxettc", ecotaxettc), new Field("taxe1_1", taxe1_1), new Field("taxe1_2", taxe1_2),
                new Field("valeur_taxe1_1", valeur_taxe1_1), new Field("valeur_taxe1_2", valeur_taxe1_2), new Field("garantielegale", garantielegale), new Field("garantiedure", garantiedure),
                new Field("service", service), new Field("no_mvtdet", no_mvtdet), new Field("no_detvte", no_detvte) });
        }
    }
}
