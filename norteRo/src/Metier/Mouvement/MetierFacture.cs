/*
 * Builds an invoice when it is first saved. After a load, it indexes the linked sales lines and
 * store movements and works out who receives the invoice. Before a first save, it fills the
 * header, rebuilds the per-rate tax rows and totals from the database, or mirrors the invoice
 * named by GetFactureNoLastFacture when Annulation is set. After the save and before commit, it
 * queues inserts for link rows, invoice lines and settlements, then a signing step, and sends them
 * to the replicator. The two dictionaries filled on load drive both save handlers, so a load must
 * come before a save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using logger;
using RepMetier;
using RepGestionSQL;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.BDDObjet;
using RepGestionBase.Replication;
using RepGestionSQL.Constantes;
using TemplateObjet.API;
using IOLicence;
using LoadResources;
using norteRo.Metier.BaseSetup;
using norteRo.Cst;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierFacture : CMetier
    {
        /// <summary>
        /// Maps each linked no_mvtmagasin to the MagicNumber of its mvtmagasinfacture child row. It
        /// is rebuilt on every load. A non-empty map makes the invoice a credit or correction, and
        /// its keys feed the IN lists of the store-movement queries.
        /// </summary>
        Dictionary<long, MagicNumber> _DicMvtMagasin = new Dictionary<long, MagicNumber>();
        /// <summary>
        /// Maps each linked no_ligvte to the MagicNumber of its ligvtefacture child row. It is
        /// rebuilt on every load. A non-empty map makes the invoice Normal, and its keys feed every
        /// sales-line query in both save handlers.
        /// </summary>
        Dictionary<long, MagicNumber> _DicLigVte = new Dictionary<long, MagicNumber>();
        public MetierFacture()
        {
            // Both settings are fixed once per instance. RepPriorities is also the priority passed
            // to SendToReplicateur at the end of the post-save handler.
            TransactionClient = true;
            RepPriorities = RepCommon.Constantes.RepPriorities.SynchrnoneForceAsychrone;

            // Runs after every load, so the dictionaries and _Type always reflect the child tables
            // just read, not a previous load.
            EvApresLoad += (sender, e) =>
            {
                // Clearing first matters because Dictionary.Add throws on a key that is already
                // present. Without it, a second load would fail on the first number it had already
                // seen.
                _DicLigVte.Clear();
                _DicMvtMagasin.Clear();
                TClassTables mvt = _Facture.GetTables("mvtmagasinfacture");
                foreach (TClassTable mvtlig in mvt)
                {
                    // The number is parsed from the field's text. Two child rows with the same
                    // no_mvtmagasin would make Add throw.
                    _DicMvtMagasin.Add(Int64.Parse(mvtlig["no_mvtmagasin"].ToString()), mvtlig.MagicNumber);
                }
                TClassTables ligvte = _Facture.GetTables("ligvtefacture");
                foreach (TClassTable ligvtelig in ligvte)
                {
                    // A sales line listed twice in ligvtefacture would make Add throw here, as
                    // with the store movements above.
                    _DicLigVte.Add(Int64.Parse(ligvtelig["no_ligvte"].ToString()), ligvtelig.MagicNumber);
                }
                // The first non-null receiver wins, in this order: family client, member, store,
                // then company. When none is set, the invoice still defaults to Client, so _Type
                // is always assigned.
                if (GetFactureNoFamilleClient() != null)
                    _Type = TypeRecepteurFacture.Famille;
                else if (GetFactureNoMembre() != null)
                    _Type = TypeRecepteurFacture.Client;
                else if (GetFactureNoMagasin() != null)
                    _Type = TypeRecepteurFacture.Magasin;
                else if (GetFactureNoSociete() != null)
                    _Type = TypeRecepteurFacture.Societe;
                else
                    _Type = TypeRecepteurFacture.Client;
            };
            // Everything below, except the nolien copy at the end, runs only when the invoice is
            // being created. An existing invoice is saved without recomputing any amount.
            EvAvantSauvegarde += (sender, e) =>
            {
                if (IsCreation())
                {
                    //=================================== Ajout *****************************************
                    if (e.ContexteMetier.IsolatedMode)
                        throw new UEG_Exception(150995096);

                    // These header values describe the context the invoice was made in: the
                    // version, software name, creation time and school mode of the till.
                    _Facture["typeversion"] = 1;
                    _Facture["nomlogiciel"] = LoadPack.Nomlogiciel;
                    _Facture["datecreation"] = DateTime.Now; 
                    _Facture["modeecole"] = e.ContexteMetier.ModeEcoleCaisse;
                    SetVersionProgramme();

                    // When the user has no profile, the literal profile "16384" is used so that
                    // the query below still has a number to look up.
                    string noProfil = e.ContexteMetier.UserParams.No_Profil;
                    if (noProfil == "")
                        noProfil = "16384";


                    _Facture["heure"] = DateTime.Now;
                    _Facture["heureutc"] = DateTime.UtcNow;
                    // The scalar SQLReader call returns the first value of the query, which is
                    // converted to a long revision number for the profile.
                    long no_rev_profil = Convert.ToInt64(e.ContexteMetier.SQLReader(string.Format("SELECT no_rev_user FROM profil WHERE no_profil = {0}", noProfil)));
                    _Facture["no_rev_profil"] = no_rev_profil;
                    // This relies on datecreation having been set above. Moving this line before
                    // that assignment would read a date that has not been set yet.
                    _Facture["annee"] = GetFactureDateCreation().Year;

                    // Sales lines take precedence. Any invoice with at least one sales line is
                    // Normal, even if store movements are linked too.
                    if (_DicLigVte.Count > 0)
                    {
                        _Facture["type"] = (int)TypeFacture.Normal;
                    }
                    else if (_DicMvtMagasin.Count > 0)
                    {
                        // A store-movement invoice addressed to a member or a family client
                        // becomes a credit note (Avoir). Otherwise it is a Correction.
                        if (GetFactureNoMembre() != null || GetFactureNoFamilleClient() != null)
                            _Facture["type"] = (int)TypeFacture.Avoir;
                        else
                            _Facture["type"] = (int)TypeFacture.Correction;
                    }

                    // On travail sur le magasin
                    if (GetFactureNoMagasinE() != null)
                    {
                        // The issuing store decides the entity revision and the company code.
                        // no_rev_entite is copied, and the rev_entite child table is read for that
                        // revision.
                        MetierMagasin magasin = MetierMagasin.LoadFromMagasin(e.ContexteMetier, GetFactureNoMagasinE().ToString());
                        _Facture["no_rev_entite"] = magasin.GetMagasinNoRevEntiter();
                        _Facture.GetTable("rev_entite").Read(e.ContexteMetier, new RepMetier.ChampWhere("rev_entite", "rev_entite.no_rev_entite = " + magasin.GetMagasinNoRevEntiter()));

                        // The store's company supplies codefsoc, so a store invoice and a company
                        // invoice end up with the same kind of code.
                        MetierSociete societe = MetierSociete.LoadFromSocietes(e.ContexteMetier, magasin.GetMagasinNoSociete().ToString());
                        _Facture["codefsoc"] = societe.GetSocieteCodeFSoc();
                    }
                    else if (GetFactureNoSocieteE() != null)
                    {
                        // Without an issuing store, the issuing company supplies both the entity
                        // revision and codefsoc directly. With neither set, creation stops with
                        // NotImplementedException.
                        MetierSociete societe = MetierSociete.LoadFromSocietes(e.ContexteMetier, GetFactureNoSocieteE().ToString());
                        _Facture["no_rev_entite"] = societe.GetSocietesNoRevEntiter();
                        _Facture.GetTable("rev_entite").Read(e.ContexteMetier, new RepMetier.ChampWhere("rev_entite", "rev_entite.no_rev_entite = " + societe.GetSocietesNoRevEntiter()));
                        _Facture["codefsoc"] = societe.GetSocieteCodeFSoc();
                    }
                    else throw new NotImplementedException();

                    // In school mode, the company code just set is replaced by the fixed marker
                    // "#ECO#".
                    if (e.ContexteMetier.ModeEcoleCaisse)
                        _Facture["codefsoc"] = "#ECO#";

                    _ForceAC(e.ContexteMetier);

                    // Existing tax rows are deleted so the per-rate breakdown below is rebuilt
                    // from scratch. New rows are appended to this same collection with
                    // AddNewClassTable.
                    TClassTables tvafactures = _Facture.GetTables("tvafacture");
                    foreach (TClassTable tvafacture in tvafactures)
                    {
                        tvafacture.Delete();
                    }
                    // The sign factor is applied to every per-row tax value and, at the end, to
                    // every header total. With Annulation set, a stored pvtttc of 120 becomes
                    // -120.
                    int coefannulation = 1;
                    if (Annulation)
                        coefannulation = -1;

                    // Keyed by code_tva, this holds one tax row per code. Several source rows with
                    // the same code are summed into a single tvafacture row.
                    Dictionary<string, TClassTable> dictvafacture = new Dictionary<string, TClassTable>();
                    // These header totals are summed unsigned from the source rows and multiplied
                    // by coefannulation only when written at the end. The tax rows, by contrast,
                    // get the sign as they are built.
                    decimal pvtht = 0;
                    decimal tva = 0;
                    decimal pvtttc = 0;
                    decimal ecotaxeht = 0;
                    decimal ecotaxettc = 0;
                    decimal remisettc = 0;
                    decimal remiseht = 0;

                    decimal acompte = 0;
                    decimal credit = 0;
                    // The fees are nullable because Math.Round and CalculFrais read
                    // fraismanuel.Value. Both start at 0, so Value is always present.
                    decimal? fraismanuel = 0;
                    decimal? fraiscoef = 0;
                    // The line count defaults to 0. It is overwritten by the cancellation and
                    // store-movement branches; a sales-line-only invoice keeps 0.
                    _Facture["n_ligne"] = 0;

                    //ANNULATION
                    if (Annulation)
                    {
                        // With Annulation set, each tax row of the previous invoice is re-added
                        // with the opposite sign. cpt counts those rows and becomes n_ligne.
                        int cpt = 0;
                        // Column positions used below: 0 pvtht, 1 pvtttc, 2 taxe1, 3 code_tva, 4
                        // remisettc, 5 remiseht, 6 remiseartttc, 7 remiseartht, 8 tva, 9
                        // ecotaxeht, 10 ecotaxettc.
                        e.ContexteMetier.SQLReader(String.Format(@"SELECT pvtht, pvtttc, taxe1, code_tva,  remisettc, remiseht, remiseartttc, remiseartht, tva, ecotaxeht, ecotaxettc
                                        FROM  tvafacture                                      
                                        WHERE no_facture = {0}", GetFactureNoLastFacture()), delegate(SQLReaderResult data) {
                                            cpt++;
                            pvtht += data.DataReader.GetDecimal(0);
                            pvtttc += data.DataReader.GetDecimal(1);

                            ecotaxeht += data.DataReader.GetDecimal(9);
                            ecotaxettc += data.DataReader.GetDecimal(10);

                            TClassTable row = null;
                            string key = data.DataReader.GetString(3);
                            decimal value = data.DataReader.GetDecimal(2);
                            // A new tax row is created the first time a code_tva is seen, holding
                            // its rate. Later rows with that code accumulate into it.
                            if (!dictvafacture.ContainsKey(key))
                            {
                                row = tvafactures.AddNewClassTable();
                                row["taxe1"] = value;
                                row["code_tva"] = data.DataReader.GetString(3);
                                dictvafacture.Add(key, row);
                            }
                            else
                                row = dictvafacture[key];

                            // Example with coefannulation -1: a source remisettc of 4 read twice
                            // for code "2" leaves the row at -8.
                            row["remisettc"] = (decimal)row["remisettc"] + coefannulation * data.DataReader.GetDecimal(4);
                            row["remiseht"] = (decimal)row["remiseht"] + coefannulation * data.DataReader.GetDecimal(5);
                            row["remiseartttc"] = (decimal)row["remiseartttc"] + coefannulation * data.DataReader.GetDecimal(6);
                            row["remiseartht"] = (decimal)row["remiseartht"] + coefannulation * data.DataReader.GetDecimal(7);
                            row["tva"] = (decimal)row["tva"] + coefannulation * data.DataReader.GetDecimal(8);
                            tva += data.DataReader.GetDecimal(8);
                            row["ecotaxeht"] = (decimal)row["ecotaxeht"] + coefannulation * data.DataReader.GetDecimal(9);
                            row["ecotaxettc"] = (decimal)row["ecotaxettc"] + coefannulation * data.DataReader.GetDecimal(10);
                            row["pvtttc"] = (decimal)row["pvtttc"] + coefannulation * data.DataReader.GetDecimal(1);
                            row["pvtht"] = (decimal)row["pvtht"] + coefannulation * data.DataReader.GetDecimal(0);
                            // The header discount merges the invoice-level and article-level
                            // discounts. With remisettc 3 and remiseartttc 2, it grows by 5 and is
                            // negated only when written at the end.
                            remisettc += data.DataReader.GetDecimal(4) + data.DataReader.GetDecimal(6);
                            remiseht += data.DataReader.GetDecimal(5) + data.DataReader.GetDecimal(7);
                        });
                        // The deposit, credit and fees are copied from the previous invoice.
                        // COALESCE turns missing values into 0.
                        e.ContexteMetier.SQLReader(String.Format(@"SELECT COALESCE(acompte, 0), COALESCE(montantnet, 0), COALESCE(frais, 0)
                                        FROM  facture                                      
                                        WHERE no_facture = {0}",GetFactureNoLastFacture()), delegate(SQLReaderResult data)
                        {
                            acompte = data.DataReader.GetDecimal(0);
                            credit = data.DataReader.GetDecimal(1);
                            // Frais holds the old invoice's fees here. It is negated after the
                            // branches, instead of going through CalculFrais.
                            this.Frais = data.DataReader.GetDecimal(2); 
                        });
                        _Facture["n_ligne"] = cpt;
                    }
                    else
                    {
                        //VENTE / Correction
                        if (_DicLigVte.Count > 0)
                        {
                            // This sums the settlements of the sales lines, leaving out the listed
                            // settlement types. A null sum (no rows) or a sum of zero or less sets
                            // sens to -1.
                            decimal? mntapresac = (decimal?)e.ContexteMetier.SQLReader(String.Format("SELECT sum(rg) FROM modreg as rg LEFT JOIN reglement as r USING(no_reglement) LEFT JOIN ligvte as l USING(no_ligvte) WHERE rg.no_ligvte IN({0})  and r.type_reg NOT IN('eh', 'ec', 'rc', 'rr', 'rp', 'ep', 'er', 'epa' , 'era')", StringSQL.GenerationIN(_DicLigVte.Keys)));
                            if (mntapresac == null || mntapresac <= 0)
                            {
                                _Facture["sens"] = -1;
                            }

                            // cpt counts rows that will give an invoice line. cptdif counts tax
                            // rows whose school-mode flag differs from the till's current mode.
                            int cpt = 0;
                            int cptdif = 0;
                            // Column positions match the cancellation query above, plus 11, the
                            // school-mode flag of the sales line.
                            e.ContexteMetier.SQLReader(String.Format(@"SELECT  d.pvtht, d.pvtttc, d.taxe1, d.code_tva, d.remisettc, d.remiseht, d.remiseartttc, d.remiseartht, d.tva,  d.ecotaxeht, d.ecotaxettc, l.modeecole FROM tvavte as d LEFT JOIN ligvte as l USING(no_ligvte)  WHERE d.no_ligvte IN({0})", StringSQL.GenerationIN(_DicLigVte.Keys)), delegate(SQLReaderResult data)
                            {
                                string key = data.DataReader.GetString(3);
                                char c = key[0];
                                // A code_tva whose first character sorts at or below '9', such as
                                // "2", contributes fully: line count, ecotaxe and discounts. Any
                                // other code, such as "A", adds only pvtht, pvtttc and tva to the
                                // header.
                                if (c <= '9')
                                {
                                    // Only rows with a non-zero HT amount count as lines. A row of
                                    // 0 HT under code "2" adds to the totals but not to cpt.
                                    cpt += data.DataReader.GetDecimal(0) != 0 ? 1 : 0;

                                    pvtht += data.DataReader.GetDecimal(0);
                                    pvtttc += data.DataReader.GetDecimal(1);

                                    ecotaxeht += data.DataReader.GetDecimal(9);
                                    ecotaxettc += data.DataReader.GetDecimal(10);

                                    remisettc += data.DataReader.GetDecimal(4) + data.DataReader.GetDecimal(6);
                                    remiseht += data.DataReader.GetDecimal(5) + data.DataReader.GetDecimal(7);
                                    tva += data.DataReader.GetDecimal(8);
                                }
                                else
                                {
                                    pvtht += data.DataReader.GetDecimal(0);
                                    pvtttc += data.DataReader.GetDecimal(1);
                                    tva += data.DataReader.GetDecimal(8);
                                }
                                // The tax row is built the same way for every code, so per-rate
                                // discounts and ecotaxe are kept even when the header skipped
                                // them.
                                TClassTable row = null;
                                decimal value =  data.DataReader.GetDecimal(2);
                                if (!dictvafacture.ContainsKey(key))
                                {
                                    row = tvafactures.AddNewClassTable();
                                    row["taxe1"] = value;
                                    row["code_tva"] = data.DataReader.GetString(3);
                                    dictvafacture.Add(key, row);
                                }
                                else
                                    row = dictvafacture[key];

                                row["remisettc"] = (decimal)row["remisettc"] + coefannulation * data.DataReader.GetDecimal(4);
                                row["remiseht"] = (decimal)row["remiseht"] + coefannulation * data.DataReader.GetDecimal(5);
                                row["remiseartttc"] = (decimal)row["remiseartttc"] + coefannulation * data.DataReader.GetDecimal(6);
                                row["remiseartht"] = (decimal)row["remiseartht"] + coefannulation * data.DataReader.GetDecimal(7);
                                row["tva"] = (decimal)row["tva"] + coefannulation * data.DataReader.GetDecimal(8);
                                row["ecotaxeht"] = (decimal)row["ecotaxeht"] + coefannulation * data.DataReader.GetDecimal(9);
                                row["ecotaxettc"] = (decimal)row["ecotaxettc"] + coefannulation * data.DataReader.GetDecimal(10);
                                row["pvtttc"] = (decimal)row["pvtttc"] + coefannulation * data.DataReader.GetDecimal(1);
                                row["pvtht"] = (decimal)row["pvtht"] + coefannulation * data.DataReader.GetDecimal(0);

                                //contrôle mode ecole
                                if (data.DataReader.GetBoolean(11) != e.ContexteMetier.ModeEcoleCaisse)
                                    cptdif++;
                            });
                            
                            // Sales lines recorded in a different school mode from the current
                            // till block creation of the invoice.
                            if (cptdif > 0)
                            {
                                throw new UEG_Exception(150995097);
                            }

                            // Only the settlement types left out of the sum above are read here.
                            // Each type changes the totals differently, as the switch below shows.
                            e.ContexteMetier.SQLReader(String.Format("SELECT rg, r.type_reg FROM modreg as d LEFT JOIN reglement as r USING(no_reglement) LEFT JOIN ligvte as l USING(no_ligvte) WHERE d.no_ligvte IN({0}) and r.type_reg IN('eh', 'ep', 'ec', 'er', 'epa', 'era', 'rc', 'rp', 'rr') ", StringSQL.GenerationIN(_DicLigVte.Keys)), delegate(SQLReaderResult data)
                            {
                                switch (data.DataReader.GetString(1).ToLower())
                                {
                                    // An "eh" settlement becomes a negative amount on the tax code
                                    // "0" row (rate 1), lowering both the row and the header
                                    // totals. It also counts as an invoice line.
                                    case "eh":
                                        TClassTable row = null;
                                        decimal value = 1;
                                        if (!dictvafacture.ContainsKey("0"))
                                        {
                                            row = tvafactures.AddNewClassTable();
                                            row["taxe1"] = value;
                                            row["code_tva"] = "0";
                                            dictvafacture.Add("0", row);
                                        }
                                        else
                                            row = dictvafacture["0"];

                                       
                                        row["remisettc"] = (decimal)row["remisettc"] + decimal.Zero;
                                        row["remiseht"] = (decimal)row["remiseht"] + decimal.Zero;
                                        row["remiseartttc"] = (decimal)row["remiseartttc"] + decimal.Zero;
                                        row["remiseartht"] = (decimal)row["remiseartht"] + decimal.Zero;
                                        row["tva"] = (decimal)row["tva"] + decimal.Zero;
                                        row["ecotaxeht"] = (decimal)row["ecotaxeht"] + decimal.Zero;
                                        row["ecotaxettc"] = (decimal)row["ecotaxettc"] + decimal.Zero;
                                        // Example with coefannulation 1 and rg 30: the row's
                                        // pvtttc and pvtht each drop by 30. The header pvtttc and
                                        // pvtht drop by 30 as well.
                                        row["pvtttc"] = (decimal)row["pvtttc"] - coefannulation * data.DataReader.GetDecimal(0);
                                        row["pvtht"] = (decimal)row["pvtht"] - coefannulation * data.DataReader.GetDecimal(0);

                                        pvtttc -= coefannulation * data.DataReader.GetDecimal(0);
                                        pvtht -= coefannulation * data.DataReader.GetDecimal(0);
                                        
                                        cpt++;
                                        break;
                                    case "rp":
                                    case "ep":
                                    case "rr":
                                    case "er":
                                    case "epa":
                                    case "era":
                                        // These types are subtracted from the deposit. Since the
                                        // header acompte is later multiplied by coefannulation, an
                                        // rg of 50 gives acompte -50 on a normal invoice.
                                        acompte -= data.DataReader.GetDecimal(0);
                                        break;
                                    case "rc":
                                    case "ec":
                                        // These types add to credit, which becomes montantnet when
                                        // the invoice type is Normal.
                                        credit += data.DataReader.GetDecimal(0);
                                        break;
                                    default:
                                        break;
                                }
                            });

                            // When no line was counted, sens is reset to 0 if it was 1 or if the
                            // settlement sum was exactly 0. A null sens reads as 0 and is left
                            // unchanged here.
                            if (cpt == 0 && (((int?)_Facture["sens"]).GetValueOrDefault() == 1 || mntapresac == 0))
                                _Facture["sens"] = 0;
                        }
                       
                        // DEVIS / CORRECTION
                        if (_DicMvtMagasin.Count > 0)
                        {
                            // Store-movement invoices cannot be made in school mode. This uses the
                            // same error as the school-mode mismatch above.
                            if (e.ContexteMetier.ModeEcoleCaisse)
                            {
                                throw new UEG_Exception(150995097);
                            }
                            int cpt = 0;
                            // Amounts are signed by -t_sens. For example, qt_mvt 2, pvht 10 and
                            // t_sens -1 give pvtht 20. Column 5 is the movement header's fee
                            // coefficient, defaulting to 0.
                            e.ContexteMetier.SQLReader(String.Format(@"SELECT pvht * qt_mvt * -t_sens, pvttc * qt_mvt * -t_sens, t_taxe1, t_code_tva, t_tva * qt_mvt * -t_sens, COALESCE(fraiscoef, 0)
                                        FROM mvtdet 
                                        LEFT JOIN mvtlig USING(no_mvtlig)  
                                        LEFT JOIN mvtmagasin USING(no_mvtmagasin)
                                        LEFT JOIN mvtent USING(no_mvtent)
                                        WHERE no_mvtmagasin IN({0})", StringSQL.GenerationIN(_DicMvtMagasin.Keys)), delegate(SQLReaderResult data)
                            {
                                // Each detail row adds the absolute value of its HT amount times
                                // its coefficient. A pvtht of -20 with coefficient 0.05 adds 1 to
                                // the manual fees.
                                fraiscoef = data.DataReader.GetDecimal(5);
                                fraismanuel += Math.Abs(data.DataReader.GetDecimal(0) * (decimal)fraiscoef);
                                cpt++;

                                // When IsAcrifTVA holds, the amounts are split by tax code with
                                // their real TTC and VAT. Otherwise everything goes on code "0",
                                // with TTC equal to HT and no VAT.
                                if (IsAcrifTVA(e.ContexteMetier))   // montant ht + tva
                                {
                                    pvtht += data.DataReader.GetDecimal(0);
                                    pvtttc += data.DataReader.GetDecimal(1);

                                    TClassTable row = null;
                                    string key = data.DataReader.GetString(3);
                                    decimal value = data.DataReader.GetDecimal(2);
                                    // Unlike the sales-line branch, a new row gets its four
                                    // discount fields explicitly set to 0, since this branch never
                                    // adds to them.
                                    if (!dictvafacture.ContainsKey(key))
                                    {
                                        row = tvafactures.AddNewClassTable();
                                        row["taxe1"] = value;
                                        row["code_tva"] = data.DataReader.GetString(3);
                                        row["remisettc"] = (decimal)0;
                                        row["remiseht"] = (decimal)0;
                                        row["remiseartttc"] = (decimal)0;
                                        row["remiseartht"] = (decimal)0;
                                        dictvafacture.Add(key, row);
                                    }
                                    else
                                        row = dictvafacture[key];

                                    row["tva"] = (decimal)row["tva"] + coefannulation * data.DataReader.GetDecimal(4);
                                    tva += data.DataReader.GetDecimal(4);
                                    row["pvtttc"] = (decimal)row["pvtttc"] + coefannulation * data.DataReader.GetDecimal(1);
                                    row["pvtht"] = (decimal)row["pvtht"] + coefannulation * data.DataReader.GetDecimal(0);

                                }
                                else
                                {
                                    pvtht += data.DataReader.GetDecimal(0);
                                    // Without VAT, the TTC total takes the HT amount, so an HT of
                                    // 20 also adds 20 to pvtttc.
                                    pvtttc += data.DataReader.GetDecimal(0);
                                    TClassTable row = null;
                                   
                                    string key = "0";
                                    decimal value = 1;
                                    // The code "0" row is shared by every row of this branch. Its
                                    // VAT is set to 0 once and never increased.
                                    if (!dictvafacture.ContainsKey(key))
                                    {
                                        row = tvafactures.AddNewClassTable();
                                        row["taxe1"] = value;
                                        row["code_tva"] = "0";
                                        row["remisettc"] = (decimal)0;
                                        row["remiseht"] = (decimal)0;
                                        row["remiseartttc"] = (decimal)0;
                                        row["remiseartht"] = (decimal)0;
                                        row["tva"] = (decimal)0;
                                        dictvafacture.Add(key, row);
                                    }
                                    else                  
                                        row = dictvafacture[key];

                                    tva += 0;
                                    row["pvtttc"] = (decimal)row["pvtttc"] + coefannulation * data.DataReader.GetDecimal(0);
                                    row["pvtht"] = (decimal)row["pvtht"] + coefannulation * data.DataReader.GetDecimal(0);
                                    
                                }
                            });

                            // Every movement detail counts as one line, whatever its amount.
                            _Facture["n_ligne"] = cpt;
                            // This adds the fees of each distinct movement header once, even when
                            // several linked store movements share that header.
                            fraismanuel += (decimal)e.ContexteMetier.SQLReader(String.Format("SELECT COALESCE(SUM(COALESCE(frais, 0)), 0) FROM mvtent WHERE no_mvtent IN(SELECT distinct no_mvtent FROM mvtmagasin WHERE no_mvtmagasin IN({0}))", StringSQL.GenerationIN(_DicMvtMagasin.Keys)));

                            // The manual fees are rounded to the user's decimal count. For
                            // example, 1.2345 with TailleDecimal 2 gives 1.23.
                            fraismanuel = Math.Round(fraismanuel.Value, e.ContexteMetier.UserParams.LocalComportement.TailleDecimal);
                        }
                    }

                    // A new invoice gets fees from CalculFrais. The totals and the tax-row map are
                    // passed so the call can change them, and the header totals written below are
                    // those after the call. A cancellation instead negates the fees copied from
                    // the previous invoice.
                    if (!Annulation)
                        this.Frais = coefannulation * CalculFrais(e.ContexteMetier, (TypeFacture)_Facture["type"], ref pvtht, ref pvtttc, ref tva, (Int32)_Facture["sens"], fraismanuel.Value, coefannulation, dictvafacture);
                    else
                        this.Frais = -Frais;


                    // Tax rows are sorted by rate before numbering, so code_ligne 1 is the lowest
                    // rate.
                    tvafactures.Sort((x, y) => ((decimal)x["taxe1"]).CompareTo((decimal)y["taxe1"]));

                    int i = 0;
                    StringBuilder partaux = new StringBuilder();
                    foreach (TClassTable tr in tvafactures)
                    {
                        //numbering
                        tr["code_ligne"] = ++i;
                        // Each rate adds a "rate:TTC|" pair in the document formats of Signature.
                        // The last separator is trimmed when the string is stored in
                        // montantpartaux.
                        partaux.AppendFormat("{0}:{1}|", Signature.FormatNF525DocumentTaxe((decimal)tr["taxe1"]), Signature.FormatNF525DocumentDecimal((decimal)tr["pvtttc"]));
                    }

                    // Header totals get the sign here, once. Example with Annulation: an
                    // accumulated pvtht of 150 is stored as -150.
                    _Facture["pvtht"] = coefannulation * pvtht;
                    _Facture["tva"] = coefannulation * tva;
                    _Facture["pvtttc"] = coefannulation * pvtttc;
                    _Facture["ecotaxeht"] = coefannulation * ecotaxeht;
                    _Facture["ecotaxettc"] = coefannulation * ecotaxettc;
                    _Facture["acompte"] = coefannulation * acompte;
                    _Facture["remisettc"] = coefannulation * remisettc;
                    _Facture["remiseht"] = coefannulation * remiseht;
                    // A Normal invoice's net amount is the credit-type settlements. Any other type
                    // owes its fees plus the signed TTC total. For example, Frais 5 and pvtttc 100
                    // give 105.
                    if ((Int32)_Facture["type"] == (int)TypeFacture.Normal)
                        this._Facture["montantnet"] = coefannulation * credit;
                    else
                        this._Facture["montantnet"] = Frais + coefannulation * pvtttc;
                    this._Facture["montantpartaux"] = partaux.ToString().TrimEnd('|');
                    // A net of zero or less is due on the creation date. Otherwise, a due date on
                    // or before creation is moved to the day after; a later due date is kept.
                    if ((decimal)this._Facture["montantnet"] <= 0)
                        SetFactureDateExigibilite(GetFactureDateCreation());
                    else if (GetFactureDateExigibilite() <= GetFactureDateCreation())
                        SetFactureDateExigibilite(GetFactureDateCreation().AddDays(1));


                    //=================================== Ajout *****************************************
                }
                
                // nolien is refreshed on every save, including updates of an existing invoice.
                _Facture["nolien"] = GetFactureNoLien();
            };

            // Runs after the invoice row is written but before commit. It collects all dependent
            // inserts into one Instructions batch sent to the replicator.
            EvApresSauvegardeAvantCommit += (sender, e) =>
            {
                //=================================== Ajout *****************************************
                decimal qt_vte;


                // cptLigne is passed by ref to AddLigneFacture, which numbers the invoice lines.
                // After both line loops it holds the count stored as nligne on the fee
                // instruction.
                Instructions ins = new Instructions();
                int cptLigne = 0;
                string libelleProduit = "";
                string unite = "";
                qt_vte = 0;



                // Maps each no_ligvte to the MagicField of its facturelien row. The settlement
                // rows read later use it to attach to the same link as the product lines.
                Dictionary<long, MagicField> dicLigVte = new Dictionary<long, MagicField>();
                MagicField no_facturelien = null;

                // Same sign rule as before saving: quantities and amounts of a cancelling invoice
                // are written negated.
                int coefannulation = 1;
                if (Annulation)
                    coefannulation = -1;

                if (_DicLigVte.Count > 0)
                {
                    // The previous no_ligvte seen. Rows are ordered by no_ligvte, so a change
                    // means a new sales line and one facturelien insert.
                    long? oldno_ligne = 0;
                    string fromSql = "";

                    if (Annulation)
                    {
                        // Cancellation copies the previous invoice's stored lines through its
                        // facturelien rows, instead of rereading the sales data.
                        fromSql = String.Format(@"SELECT fl.no_ligvte, fl.no_magasin, l.no_detvte, l.qt_vte, l.pvuht, l.pvtht, l.pvuttc, l.pvtttc,l.tva, l.taxe1, l.taxe2, l.dateliv, l.code, 
                     l.ecotaxe, l.ecotaxeht, l.ecotaxettc, l.taxe1_1, l.taxe1_2, l.valeur_taxe1_1, l.valeur_taxe1_2, l.unite, l.code_modele, l.niveau1, l.niveau2, l.niveau3, l.niveau4, l.categorie1, l.categorie2, l.categorie3, l.categorie4, l.taille, l.coderef, l.marque, l.codeclassification as codeclass, l.classificationlibelle as libelleclass, l.libelleproduit as libligne, l.remiseht, l.remisettc, l.code_tva, l.garantielegale, l.garantiedure, l.service
FROM facturelien as fl 
LEFT JOIN facturelig as l USING(no_facturelien)
WHERE fl.no_facture = {0} 
ORDER BY fl.no_ligvte, fl.no_magasin, l.no_detvte", GetFactureNoLastFacture());
                    }
                    else
                    {
                        // A new invoice reads each sales line's details with its product,
                        // classification, brand and size labels. Discounts merge the line and
                        // article parts, as the tax totals did.
                        fromSql = String.Format(@"SELECT l.no_ligvte, e.no_magasin, d.no_detvte, d.qt_vte, d.pvuht, d.pvtht, d.pv as pvuttc, d.pvtttc, d.tva, d.taxe1, d.taxe2, e.date_vte as dateliv, d.code, 
                     d.ecotaxeht != 0 as ecotaxe, d.ecotaxeht, d.ecotaxettc, d.taxe1_1, d.taxe1_2, d.valeur_taxe1_1, d.valeur_taxe1_2, lp.unite, lp.tailleenvente as tailleunite, m.code_modele, n1.libelle as niveau1, n2.libelle as niveau2, n3.libelle as niveau3, n4.libelle as niveau4, c1.libelle as categorie1, c2.libelle as categorie2, c3.libelle as categorie3, c4.libelle as categorie4, lt.libelle as taille, coderef(m.coderef, c.coderef) as coderef, ma.nom as marque, cl.t_coderef as codeclass, cl.libelle as libelleclass, lp.libelle as libligne, d.remiseht + d.remiseartht as remiseht, d.remise + d.remiseartttc as remisettc, d.code_tva, d.garantielegale, d.garantiedure, d.service
FROM ligvte as l 
LEFT JOIN entvte as e USING(no_entvte) 
LEFT JOIN detvte as d USING(no_ligvte) 
LEFT JOIN article as a USING(no_article)
LEFT JOIN libtaille as lt USING(no_libtaille)
LEFT JOIN critmod as c on(c.no_critmod = a.no_critmod)
LEFT JOIN modele as m USING(no_modele)
LEFT JOIN niveau1 as n1 USING(no_niveau1)
LEFT JOIN niveau2 as n2 USING(no_niveau2)
LEFT JOIN niveau3 as n3 USING(no_niveau3)
LEFT JOIN niveau4 as n4 USING(no_niveau4)
LEFT JOIN categorie1 as c1 USING(no_categorie1)
LEFT JOIN categorie2 as c2 USING(no_categorie2)
LEFT JOIN categorie3 as c3 USING(no_categorie3)
LEFT JOIN categorie4 as c4 USING(no_categorie4)
LEFT JOIN libelleproduit as lp USING(no_libelleproduit)
LEFT JOIN classification as cl on(cl.no_classification = m.no_classification or d.no_classification = cl.no_classification)
LEFT JOIN marque as ma USING(no_marque)
WHERE l.no_ligvte IN({0}) 
ORDER BY no_ligvte, e.no_magasin, no_detvte", StringSQL.GenerationIN(_DicLigVte.Keys));
                    }

                    // These count the goods lines and service lines that decide typeservice below.
                    int cptnormal = 0;
                    int cptservice = 0;
                    e.ContexteMetier.SQLReader(fromSql, delegate(SQLReaderResult data) {
                        long no_ligvte = data.DataReader.GetInt64(0);
                        // A link insert is queued only on the first row of each sales line. It
                        // carries the invoice's MagicField, the link's MagicField, the sales line
                        // and its store.
                        if (oldno_ligne != no_ligvte)
                        {
                            oldno_ligne = no_ligvte;

                            if (dicLigVte.ContainsKey(no_ligvte))
                                no_facturelien = dicLigVte[no_ligvte];
                            else
                            {
                                no_facturelien = new MagicField("no_facturelien");
                                dicLigVte.Add(no_ligvte, no_facturelien);
                            }

                            long no_magasin = data.DataReader.GetInt64(1);
                            ins.Add(new InsInsertMagic("facturelien", new Field[]{ _Facture.GetMagicField("no_facture"), no_facturelien,
                            new Field("no_ligvte", no_ligvte),
                            new Field("no_magasin", no_magasin)}));

                           
                        }
                        // The LEFT JOIN yields a row with no detail when a sales line has none.
                        // Such a line gets its link row but no invoice line.
                        if (data.DataReader.IsDBNull(data.DataReader.GetOrdinal("no_detvte")))
                            return;
                        else
                        {
                            libelleProduit = data.DataReader.GetString(data.DataReader.GetOrdinal("libligne"));
                            {
                                string selectedUnite = data.DataReader.GetString(data.DataReader.GetOrdinal("unite"));
                                SystemeMetrique sysMetric = default(SystemeMetrique);
                                // A numeric unit is read as a SystemeMetrique. The quantity is
                                // then converted with the unit size and the unit replaced by its
                                // full symbol. A non-numeric unit is used as it is, with the raw
                                // decimal quantity.
                                if (FormatString.IsEntier(selectedUnite))
                                {
                                    sysMetric = (SystemeMetrique)Convert.ToInt32(selectedUnite);
                                    qt_vte = ConvertionMetrique.Qte(sysMetric, (decimal)data.DataReader.GetInt32(data.DataReader.GetOrdinal("qt_vte")), data.DataReader.GetInt32(data.DataReader.GetOrdinal("tailleunite")));
                                    unite = ConvertionMetrique.SymboleMetriqueFull(sysMetric);
                                }
                                else
                                {
                                    qt_vte = data.DataReader.GetDecimal(data.DataReader.GetOrdinal("qt_vte"));
                                    unite = selectedUnite;
                                }
                            }
                            // Service lines and goods lines are counted apart for typeservice.
                            if(data.DataReader.GetBoolean(data.DataReader.GetOrdinal("service")))
                                cptservice++;
                            else
                                cptnormal++;
                        }

                        // Quantities and totals are signed with coefannulation, while unit prices
                        // and rates are passed unsigned. The last argument is the detail number;
                        // the store-movement slot stays null.
                        ins.Add(AddLigneFacture(e.ContexteMetier, ref cptLigne, no_facturelien, data.DataReader.GetString(data.DataReader.GetOrdinal("code_modele")), data.DataReader.GetString(data.DataReader.GetOrdinal("niveau1")), data.DataReader.GetString(data.DataReader.GetOrdinal("niveau2")), 
                            data.DataReader.GetString(data.DataReader.GetOrdinal("niveau3")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("niveau4")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("categorie1")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("categorie2")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("categorie3")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("categorie4")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("taille")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("coderef")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("marque")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("codeclass")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("libelleclass")),
                            libelleProduit,
                            coefannulation * qt_vte,
                            unite,
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pvuht")), 
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pvtht")),
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pvuttc")),
                            coefannulation *data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pvtttc")),
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("remiseht")),
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("remisettc")),
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("tva")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("code_tva")),
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("taxe1")),
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("taxe2")),
                            data.DataReader.GetDateTime(data.DataReader.GetOrdinal("dateliv")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("code")),
                            data.DataReader.GetBoolean(data.DataReader.GetOrdinal("ecotaxe")),
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("ecotaxeht")),
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("ecotaxettc")),
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("taxe1_1")),
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("taxe1_2")),
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("valeur_taxe1_1")),
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("valeur_taxe1_2")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("garantielegale")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("garantiedure")),
                            data.DataReader.GetBoolean(data.DataReader.GetOrdinal("service")),
                            null, data.DataReader.GetInt64(data.DataReader.GetOrdinal("no_detvte"))));

                    });
                    // This reads the settlements of the sales lines, leaving out the types handled
                    // apart before saving and any settlement whose revision flag has bit 4096 set.
                    // They are ordered by settlement number.
                    fromSql = String.Format(@"SELECT d.rg, r.type_reg, r.libelle, d.no_modreg, d.no_ligvte, e.date_vte as dateliv FROM modreg as d LEFT JOIN rev_reglement as r USING(no_rev_reglement)  LEFT JOIN ligvte as l USING(no_ligvte) LEFT JOIN entvte as e USING(no_entvte) WHERE d.no_ligvte IN({0}) and r.type_reg NOT IN('ep', 'ec', 'er', 'epa', 'era', 'rc', 'rp', 'rr') and r.flag & {1} != {1} ORDER BY d.no_modreg", StringSQL.GenerationIN(_DicLigVte.Keys), 4096);
                    if (Annulation)
                    {
                        // Cancellation copies the previous invoice's settlement rows, which are
                        // then negated like the lines.
                        fromSql = String.Format(@"SELECT d.rg, d.type_reg, d.libelle, d.no_modreg, fl.no_ligvte FROM facturemodreg as d LEFT JOIN facturelien as fl USING(no_facturelien)  WHERE  fl.no_facture = {0} ORDER BY d.no_modreg", GetFactureNoLastFacture());
                    }

                   e.ContexteMetier.SQLReader(fromSql, delegate(SQLReaderResult data) {
                        // A settlement whose sales line had no product rows still gets a
                        // MagicField here. It is added to the map without a facturelien insert of
                        // its own.
                        long no_ligvte = data.DataReader.GetInt64(data.DataReader.GetOrdinal("no_ligvte"));
                        if (dicLigVte.ContainsKey(no_ligvte))
                            no_facturelien = dicLigVte[no_ligvte];
                        else
                        {
                            no_facturelien = new MagicField("no_facturelien");
                            dicLigVte.Add(no_ligvte, no_facturelien);
                        } 

                        // Settlements other than "eh" are copied as facturemodreg rows with the
                        // signed amount.
                        if (data.DataReader.GetString(data.DataReader.GetOrdinal("type_reg")).ToLower() != "eh")
                        {
                            ins.Add(new InsInsertMagic("facturemodreg", new Field[]{ no_facturelien,
 new Field("rg", coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("rg"))),
 new Field("type_reg", data.DataReader.GetString(data.DataReader.GetOrdinal("type_reg"))),
 new Field("libelle", data.DataReader.GetString(data.DataReader.GetOrdinal("libelle"))),
 new Field("no_modreg", data.DataReader.GetInt64(data.DataReader.GetOrdinal("no_modreg")))}));
                        }
                        else // on ajoute les lignes de produit a leur prix archive
                        {
                            string libelleReglement = data.DataReader.GetString(data.DataReader.GetOrdinal("libelle"));
                            // An "eh" settlement instead becomes an invoice line at the opposite
                            // of its amount. An rg of -15 gives a line of 15, with the quantity
                            // set to coefannulation.
                            decimal pvtttc = (data.DataReader.GetDecimal(data.DataReader.GetOrdinal("rg"))) * -1;

                            // This line is coded "EH" and flagged as a service, with rate 1 and
                            // tax code "0". That matches the code "0" tax row built before saving.
                            ins.Add(AddLigneFacture(e.ContexteMetier, ref cptLigne, no_facturelien, libelleReglement, "", "", "", "", "", "", "", "", "", "", "", "", "", libelleReglement, coefannulation, "", pvtttc, coefannulation * pvtttc, pvtttc, coefannulation * pvtttc, 0, 0, 0, "0", 1, 0, data.DataReader.GetDateTime(data.DataReader.GetOrdinal("dateliv")), "EH", false, 0, 0, 1, 0, 0, 0, "", "", true, null, null));
                            // Counting it as a service means an invoice made only of such lines
                            // gets typeservice 2.
                            cptservice++;
                        }
                    });

                    
                    // typeservice is 2 when only services were seen, 1 when both kinds were seen,
                    // and 0 otherwise, including when no line was counted.
                    _Facture["typeservice"] = 0;
                    if(cptnormal == 0 && cptservice > 0)
                        _Facture["typeservice"] = 2;
                    else if(cptservice == 0 && cptnormal > 0)
                        _Facture["typeservice"] = 0;
                    else if (cptservice > 0 && cptnormal > 0)
                        _Facture["typeservice"] = 1;

                    // The value is written through an update on the invoice row, since that row is
                    // already saved.
                    ins.Add(new InsUpdateMagic("facture", new Field[]{new Field("typeservice", (Int32)_Facture["typeservice"]) }, _Facture.GetMagicField("no_facture")));

                }

                if (_DicMvtMagasin.Count > 0)
                {
                    // Here there is no map: a new facturelien is made each time the ordered
                    // no_mvtmagasin changes. A null number is kept as null, and two nulls in a row
                    // share one link.
                    long? oldno_mvtmagasin = 0;
                    string fromSql = "";

                    // Cancellation rereads the previous invoice's lines for store movements,
                    // ordered by movement, store and detail.
                    if (Annulation)
                        fromSql = String.Format(@"SELECT fl.no_mvtmagasin, fl.no_magasin, l.no_mvtdet, l.qt_vte, l.pvuht, l.pvtht, l.pvuttc, l.pvtttc,l.tva, l.taxe1, l.taxe2, l.dateliv, l.code, 
                     l.ecotaxe, l.ecotaxeht, l.ecotaxettc, l.taxe1_1, l.taxe1_2, l.valeur_taxe1_1, l.valeur_taxe1_2, l.unite, l.code_modele, l.niveau1, l.niveau2, l.niveau3, l.niveau4, l.categorie1, l.categorie2, l.categorie3, l.categorie4, l.taille, l.coderef, l.marque, l.codeclassification as codeclass, l.classificationlibelle as libelleclass, l.libelleproduit as libligne, l.remiseht, l.remisettc, l.code_tva
FROM facturelig as l
LEFT JOIN facturelien as fl USING(no_facturelien)
WHERE  fl.no_facture = {0} 
ORDER BY fl.no_mvtmagasin, fl.no_magasin, l.no_mvtdet", GetFactureNoLastFacture());
                    else
                        fromSql = String.Format(@"SELECT no_mvtmagasin, mm.no_magasin, no_mvtdet, qt_mvt * -t_sens as qt_vte, pvht as pvuht, pvht * qt_mvt * -t_sens as pvtht, pvttc as pvuttc, qt_mvt * pvttc * -t_sens as pvtttc,  t_tva * qt_mvt * -t_sens as tva, t_taxe1 as taxe1, t_taxe2 as taxe2,
                       mm.datevaleur as dateliv, (SELECT code FROM code LEFT JOIN critcode as cc USING(no_code) WHERE cc.no_critmod = a.no_critmod and cc.no_libtaille = a.no_libtaille and (type < 2 or type >= 14) ORDER BY type desc LIMIT 1) as code, m.unite, m.tailleenachat as tailleunite, m.code_modele, n1.libelle as niveau1, n2.libelle as niveau2, n3.libelle as niveau3, n4.libelle as niveau4, c1.libelle as categorie1, c2.libelle as categorie2, c3.libelle as categorie3, c4.libelle as categorie4, lt.libelle as taille, coderef(m.coderef, c.coderef) as coderef, ma.nom as marque, cl.t_coderef as codeclass, cl.libelle as libelleclass, m.libelle || ' ' || c.libelle as libligne, t_code_tva as code_tva 
FROM mvtdet 
LEFT JOIN article as a USING(no_article)
LEFT JOIN libtaille as lt USING(no_libtaille)
LEFT JOIN critmod as c USING(no_critmod)
LEFT JOIN modele as m USING(no_modele)
LEFT JOIN niveau1 as n1 USING(no_niveau1)
LEFT JOIN niveau2 as n2 USING(no_niveau2)
LEFT JOIN niveau3 as n3 USING(no_niveau3)
LEFT JOIN niveau4 as n4 USING(no_niveau4)
LEFT JOIN categorie1 as c1 USING(no_categorie1)
LEFT JOIN categorie2 as c2 USING(no_categorie2)
LEFT JOIN categorie3 as c3 USING(no_categorie3)
LEFT JOIN categorie4 as c4 USING(no_categorie4)
LEFT JOIN classification as cl USING(no_classification)
LEFT JOIN marque as ma USING(no_marque)
LEFT JOIN mvtlig USING(no_mvtlig)   
LEFT JOIN mvtmagasin as mm USING(no_mvtmagasin)
WHERE no_mvtmagasin IN({0})
ORDER BY no_mvtmagasin, mm.no_magasin, no_mvtdet", StringSQL.GenerationIN(_DicMvtMagasin.Keys));

                    e.ContexteMetier.SQLReader(fromSql, delegate(SQLReaderResult data)
                    {
                        long? no_mvtmagasin = null;
                        if (!data.DataReader.IsDBNull(0))
                            no_mvtmagasin = data.DataReader.GetInt64(0);

                        // The nullable comparison treats a change from a number to null as a new
                        // movement, so it also opens a new link.
                        if (oldno_mvtmagasin != no_mvtmagasin)
                        {
                            oldno_mvtmagasin = no_mvtmagasin;

                            no_facturelien = new MagicField("no_facturelien");
                            long no_magasin = data.DataReader.GetInt64(1);
                            ins.Add(new InsInsertMagic("facturelien", new Field[]{ _Facture.GetMagicField("no_facture"), no_facturelien,
                            new Field("no_mvtmagasin", no_mvtmagasin),
                            new Field("no_magasin", no_magasin)}));
                        }

                        libelleProduit = data.DataReader.GetString(data.DataReader.GetOrdinal("libligne"));
                        {
                            string selectedUnite = data.DataReader.GetString(data.DataReader.GetOrdinal("unite"));
                            SystemeMetrique sysMetric = default(SystemeMetrique);
                            if (FormatString.IsEntier(selectedUnite))
                            {
                                sysMetric = (SystemeMetrique)Convert.ToInt32(selectedUnite);
                                qt_vte = ConvertionMetrique.Qte(sysMetric, (decimal)data.DataReader.GetInt32(data.DataReader.GetOrdinal("qt_vte")), data.DataReader.GetInt32(data.DataReader.GetOrdinal("tailleunite")));
                                unite = ConvertionMetrique.SymboleMetriqueFull(sysMetric);
                            }
                            else
                            {
                                qt_vte = data.DataReader.GetDecimal(data.DataReader.GetOrdinal("qt_vte"));
                                unite = selectedUnite;
                            }
                        }
                        // Store-movement lines have no discounts or ecotaxe. Their first sub-rate
                        // repeats taxe1 and its value repeats the signed VAT. The detail number
                        // goes in the movement slot, null when absent.
                        ins.Add(AddLigneFacture(e.ContexteMetier, ref cptLigne, no_facturelien, data.DataReader.GetString(data.DataReader.GetOrdinal("code_modele")), data.DataReader.GetString(data.DataReader.GetOrdinal("niveau1")), data.DataReader.GetString(data.DataReader.GetOrdinal("niveau2")), 
                            data.DataReader.GetString(data.DataReader.GetOrdinal("niveau3")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("niveau4")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("categorie1")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("categorie2")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("categorie3")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("categorie4")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("taille")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("coderef")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("marque")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("codeclass")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("libelleclass")),
                           libelleProduit,
                            coefannulation * qt_vte,
                            unite,
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pvuht")), 
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pvtht")),
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pvuttc")),
                            coefannulation *data.DataReader.GetDecimal(data.DataReader.GetOrdinal("pvtttc")),
                            0, // remiseht
                            0, // remisettc
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("tva")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("code_tva")),
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("taxe1")),
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("taxe2")),
                            data.DataReader.GetDateTime(data.DataReader.GetOrdinal("dateliv")),
                            data.DataReader.GetString(data.DataReader.GetOrdinal("code")),
                            false,
                            0,
                            0,
                            data.DataReader.GetDecimal(data.DataReader.GetOrdinal("taxe1")),
                            0,
                            coefannulation * data.DataReader.GetDecimal(data.DataReader.GetOrdinal("tva")),
                            0,
                            "",
                            "",
                            false, data.DataReader.IsDBNull(data.DataReader.GetOrdinal("no_mvtdet")) ? null : new long?(data.DataReader.GetInt64(data.DataReader.GetOrdinal("no_mvtdet"))), null));
                    });
                }

                // frais de gestion et de services facture
                if (InstrutionFraisService != null)
                {
                    // The fee line is numbered after all product and settlement lines. Its link
                    // insert is queued just before it, so the line can refer to the link.
                    InstrutionFraisService.Fields.Add(new Field("nligne", cptLigne));
                    ins.Add(InstrutionFraisServiceLien);
                    ins.Add(InstrutionFraisService);
                }

                // The signing step is added last, so it comes after every insert above in the
                // batch.
                ins.Add(new InsSignerVente("facture", _Facture.GetMagicField("no_facture")));
                // The whole batch goes to the replicator as one job with the class's replication
                // priority.
                e.ContexteMetier.SendToReplicateur(ins, RepPriorities, JobTypes.SignIn);
            };
        }
    }
}
