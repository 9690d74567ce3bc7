-- Schema of the norteRo business tables used by the invoices (MetierFacture.cs) and the
-- showroom materialized views (MaterialView.cs), in its plainest form: tables, primary keys
-- and a few defaults only (no foreign keys, no indexes, no data). The test command and the
-- example load it into a fresh PostgreSQL database.
-- Conventions: every table x has the key no_x bigserial; a link to table y is a plain bigint
-- column no_y. The given SQL joins with USING(...) and unqualified column names, so each
-- column sits in exactly one table of every join it takes part in (for instance no_modele is
-- in critmod only, no_classification in modele and detvte, no_marque in modele only).
-- Amounts, prices, quantities, rates: numeric(15,4) NOT NULL DEFAULT 0 (read with GetDecimal).

-- Référence modèle + référence critère (couleur) : coderef('MOD1','01') = 'MOD1-01'.
CREATE FUNCTION coderef(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN COALESCE($1, '') = '' THEN COALESCE($2, '')
              WHEN COALESCE($2, '') = '' THEN $1
              ELSE $1 || '-' || $2 END
$$;

-- Entités, sociétés, magasins et profils utilisateurs
CREATE TABLE rev_entite (no_rev_entite bigserial PRIMARY KEY, nom text);
CREATE TABLE societe (no_societe bigserial PRIMARY KEY, nom text, no_rev_entite bigint, codefsoc text);
CREATE TABLE magasin (no_magasin bigserial PRIMARY KEY, nom text, no_rev_entite bigint, no_societe bigint);
CREATE TABLE profil (no_profil bigserial PRIMARY KEY, no_rev_user bigint);

-- Référentiel produit : marques, classifications, niveaux, catégories
CREATE TABLE marque (no_marque bigserial PRIMARY KEY, nom text);
CREATE TABLE classification (no_classification bigserial PRIMARY KEY, no_classificationlien bigint,
  t_niveau integer, t_coderef text, libelle text);
CREATE TABLE niveau1 (no_niveau1 bigserial PRIMARY KEY, libelle text);
CREATE TABLE niveau2 (no_niveau2 bigserial PRIMARY KEY, libelle text);
CREATE TABLE niveau3 (no_niveau3 bigserial PRIMARY KEY, libelle text);
CREATE TABLE niveau4 (no_niveau4 bigserial PRIMARY KEY, libelle text);
CREATE TABLE categorie1 (no_categorie1 bigserial PRIMARY KEY, libelle text);
CREATE TABLE categorie2 (no_categorie2 bigserial PRIMARY KEY, libelle text);
CREATE TABLE categorie3 (no_categorie3 bigserial PRIMARY KEY, libelle text);
CREATE TABLE categorie4 (no_categorie4 bigserial PRIMARY KEY, libelle text);

-- Modèles, critères (couleurs), tailles, articles et codes-barres
CREATE TABLE modele (no_modele bigserial PRIMARY KEY, no_marque bigint, no_classification bigint,
  no_niveau1 bigint, no_niveau2 bigint, no_niveau3 bigint, no_niveau4 bigint,
  no_categorie1 bigint, no_categorie2 bigint, no_categorie3 bigint, no_categorie4 bigint,
  code_modele text, coderef text, libelle text, unite text, tailleenachat integer);
CREATE TABLE critmod (no_critmod bigserial PRIMARY KEY, no_modele bigint, no_saison bigint,
  coderef text, libelle text, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE libtaille (no_libtaille bigserial PRIMARY KEY, libelle text);
CREATE TABLE dispotaille (no_dispotaille bigserial PRIMARY KEY, no_critmod bigint, no_libtaille bigint);
CREATE TABLE article (no_article bigserial PRIMARY KEY, no_critmod bigint, no_libtaille bigint, no_magasin bigint,
  stock numeric(15,4) NOT NULL DEFAULT 0, pamp numeric(15,4) NOT NULL DEFAULT 0);
CREATE TABLE libelleproduit (no_libelleproduit bigserial PRIMARY KEY, libelle text, unite text, tailleenvente integer);
CREATE TABLE code (no_code bigserial PRIMARY KEY, code text, type integer);
CREATE TABLE critcode (no_critcode bigserial PRIMARY KEY, no_code bigint, no_critmod bigint, no_libtaille bigint);

-- Collections du showroom
CREATE TABLE collection (no_collection bigserial PRIMARY KEY, no_saison bigint,
  date_debut date, analysedatedebut date, analysedatefin date);

-- Commandes et livraisons fournisseurs
CREATE TABLE entcde (no_entcde bigserial PRIMARY KEY, no_collection bigint, no_magasin bigint,
  quarantaine integer NOT NULL DEFAULT 0, annulation boolean NOT NULL DEFAULT false, maj integer NOT NULL DEFAULT 0);
CREATE TABLE ligcde (no_ligcde bigserial PRIMARY KEY, no_entcde bigint, no_critmod bigint,
  qt_cde numeric(15,4) NOT NULL DEFAULT 0);
CREATE TABLE entmvt (no_entmvt bigserial PRIMARY KEY, no_collection bigint, no_magasin bigint,
  quarantaine integer NOT NULL DEFAULT 0, annulation boolean NOT NULL DEFAULT false, maj integer NOT NULL DEFAULT 0,
  flag_type integer NOT NULL DEFAULT 0, date_ent timestamp);
CREATE TABLE ligmvt (no_ligmvt bigserial PRIMARY KEY, no_entmvt bigint, no_critmod bigint,
  qt_liv numeric(15,4) NOT NULL DEFAULT 0);
CREATE TABLE detmvt (no_detmvt bigserial PRIMARY KEY, no_ligmvt bigint, no_article bigint,
  qt_liv numeric(15,4) NOT NULL DEFAULT 0, pa numeric(15,4) NOT NULL DEFAULT 0);

-- Ventes : tickets, lignes, détails, TVA et règlements
CREATE TABLE entvte (no_entvte bigserial PRIMARY KEY, no_magasin bigint, date_vte timestamp);
CREATE TABLE ligvte (no_ligvte bigserial PRIMARY KEY, no_entvte bigint, modeecole boolean NOT NULL DEFAULT false);
CREATE TABLE detvte (no_detvte bigserial PRIMARY KEY, no_ligvte bigint, no_article bigint,
  no_libelleproduit bigint, no_classification bigint, date_vte date, maj integer NOT NULL DEFAULT 0,
  code text, code_tva text, garantielegale text, garantiedure text, service boolean NOT NULL DEFAULT false,
  qt_vte numeric(15,4) NOT NULL DEFAULT 0, pv numeric(15,4) NOT NULL DEFAULT 0,
  pvuht numeric(15,4) NOT NULL DEFAULT 0, pvtht numeric(15,4) NOT NULL DEFAULT 0,
  pvtttc numeric(15,4) NOT NULL DEFAULT 0, tva numeric(15,4) NOT NULL DEFAULT 0,
  taxe1 numeric(15,4) NOT NULL DEFAULT 0, taxe2 numeric(15,4) NOT NULL DEFAULT 0,
  taxe1_1 numeric(15,4) NOT NULL DEFAULT 0, taxe1_2 numeric(15,4) NOT NULL DEFAULT 0,
  valeur_taxe1_1 numeric(15,4) NOT NULL DEFAULT 0, valeur_taxe1_2 numeric(15,4) NOT NULL DEFAULT 0,
  ecotaxeht numeric(15,4) NOT NULL DEFAULT 0, ecotaxettc numeric(15,4) NOT NULL DEFAULT 0,
  remise numeric(15,4) NOT NULL DEFAULT 0, remiseht numeric(15,4) NOT NULL DEFAULT 0,
  remiseartttc numeric(15,4) NOT NULL DEFAULT 0, remiseartht numeric(15,4) NOT NULL DEFAULT 0,
  pamp numeric(15,4) NOT NULL DEFAULT 0);
CREATE TABLE tvavte (no_tvavte bigserial PRIMARY KEY, no_ligvte bigint, code_tva text,
  taxe1 numeric(15,4) NOT NULL DEFAULT 0, tva numeric(15,4) NOT NULL DEFAULT 0,
  pvtht numeric(15,4) NOT NULL DEFAULT 0, pvtttc numeric(15,4) NOT NULL DEFAULT 0,
  remisettc numeric(15,4) NOT NULL DEFAULT 0, remiseht numeric(15,4) NOT NULL DEFAULT 0,
  remiseartttc numeric(15,4) NOT NULL DEFAULT 0, remiseartht numeric(15,4) NOT NULL DEFAULT 0,
  ecotaxeht numeric(15,4) NOT NULL DEFAULT 0, ecotaxettc numeric(15,4) NOT NULL DEFAULT 0);
CREATE TABLE reglement (no_reglement bigserial PRIMARY KEY, type_reg text, libelle text);
CREATE TABLE rev_reglement (no_rev_reglement bigserial PRIMARY KEY, type_reg text, libelle text,
  flag integer NOT NULL DEFAULT 0);
CREATE TABLE modreg (no_modreg bigserial PRIMARY KEY, no_ligvte bigint, no_reglement bigint,
  no_rev_reglement bigint, rg numeric(15,4) NOT NULL DEFAULT 0);

-- Mouvements de stock magasin : en-tête (frais), mouvement, lignes, détails
CREATE TABLE mvtent (no_mvtent bigserial PRIMARY KEY, frais numeric(15,4), fraiscoef numeric(15,4));
CREATE TABLE mvtmagasin (no_mvtmagasin bigserial PRIMARY KEY, no_mvtent bigint, no_magasin bigint,
  typeent integer, datevaleur timestamp, maj integer NOT NULL DEFAULT 0, annulation boolean NOT NULL DEFAULT false);
CREATE TABLE mvtlig (no_mvtlig bigserial PRIMARY KEY, no_mvtmagasin bigint);
CREATE TABLE mvtdet (no_mvtdet bigserial PRIMARY KEY, no_mvtlig bigint, no_article bigint,
  t_sens integer, t_typeent integer, t_datevaleur timestamp, t_code_tva text,
  qt_mvt numeric(15,4) NOT NULL DEFAULT 0, pvht numeric(15,4) NOT NULL DEFAULT 0,
  pvttc numeric(15,4) NOT NULL DEFAULT 0, paht numeric(15,4) NOT NULL DEFAULT 0,
  t_tva numeric(15,4) NOT NULL DEFAULT 0, t_taxe1 numeric(15,4) NOT NULL DEFAULT 0,
  t_taxe2 numeric(15,4) NOT NULL DEFAULT 0);

-- Factures : en-tête signé, totaux par taux de TVA, liens vers ventes et mouvements
CREATE TABLE facture (no_facture bigserial PRIMARY KEY, no_lastfacture bigint,
  typeversion integer, nomlogiciel text, versionprogramme text,
  datecreation timestamp, dateexigibilite timestamp, heure timestamp, heureutc timestamp,
  modeecole boolean NOT NULL DEFAULT false, no_rev_profil bigint, annee integer, type integer,
  no_rev_entite bigint, codefsoc text, n_ligne integer,
  sens integer NOT NULL DEFAULT 1, typeservice integer NOT NULL DEFAULT 0,
  pvtht numeric(15,4) NOT NULL DEFAULT 0, tva numeric(15,4) NOT NULL DEFAULT 0,
  pvtttc numeric(15,4) NOT NULL DEFAULT 0, ecotaxeht numeric(15,4) NOT NULL DEFAULT 0,
  ecotaxettc numeric(15,4) NOT NULL DEFAULT 0, acompte numeric(15,4) NOT NULL DEFAULT 0,
  remisettc numeric(15,4) NOT NULL DEFAULT 0, remiseht numeric(15,4) NOT NULL DEFAULT 0,
  montantnet numeric(15,4) NOT NULL DEFAULT 0, frais numeric(15,4) NOT NULL DEFAULT 0,
  montantpartaux text, nolien text, signature text,
  no_familleclient bigint, no_membre bigint, no_magasin bigint, no_societe bigint, -- destinataire
  no_magasin_e bigint, no_societe_e bigint);                                      -- émetteur
CREATE TABLE tvafacture (no_tvafacture bigserial PRIMARY KEY, no_facture bigint, code_ligne integer, code_tva text,
  taxe1 numeric(15,4) NOT NULL DEFAULT 0, tva numeric(15,4) NOT NULL DEFAULT 0,
  pvtht numeric(15,4) NOT NULL DEFAULT 0, pvtttc numeric(15,4) NOT NULL DEFAULT 0,
  remisettc numeric(15,4) NOT NULL DEFAULT 0, remiseht numeric(15,4) NOT NULL DEFAULT 0,
  remiseartttc numeric(15,4) NOT NULL DEFAULT 0, remiseartht numeric(15,4) NOT NULL DEFAULT 0,
  ecotaxeht numeric(15,4) NOT NULL DEFAULT 0, ecotaxettc numeric(15,4) NOT NULL DEFAULT 0);
CREATE TABLE ligvtefacture (no_ligvtefacture bigserial PRIMARY KEY, no_facture bigint, no_ligvte bigint);
CREATE TABLE mvtmagasinfacture (no_mvtmagasinfacture bigserial PRIMARY KEY, no_facture bigint, no_mvtmagasin bigint);

-- Lignes archivées de la facture (copie des ventes / mouvements et de leurs règlements)
CREATE TABLE facturelien (no_facturelien bigserial PRIMARY KEY, no_facture bigint,
  no_ligvte bigint, no_mvtmagasin bigint, no_magasin bigint);
CREATE TABLE facturelig (no_facturelig bigserial PRIMARY KEY, no_facturelien bigint, nligne integer,
  no_detvte bigint, no_mvtdet bigint, dateliv timestamp, code text, code_tva text, unite text,
  code_modele text, niveau1 text, niveau2 text, niveau3 text, niveau4 text,
  categorie1 text, categorie2 text, categorie3 text, categorie4 text, taille text, coderef text, marque text,
  codeclassification text, classificationlibelle text, libelleproduit text,
  garantielegale text, garantiedure text, ecotaxe boolean NOT NULL DEFAULT false, service boolean NOT NULL DEFAULT false,
  qt_vte numeric(15,4) NOT NULL DEFAULT 0, pvuht numeric(15,4) NOT NULL DEFAULT 0,
  pvtht numeric(15,4) NOT NULL DEFAULT 0, pvuttc numeric(15,4) NOT NULL DEFAULT 0,
  pvtttc numeric(15,4) NOT NULL DEFAULT 0, tva numeric(15,4) NOT NULL DEFAULT 0,
  taxe1 numeric(15,4) NOT NULL DEFAULT 0, taxe2 numeric(15,4) NOT NULL DEFAULT 0,
  taxe1_1 numeric(15,4) NOT NULL DEFAULT 0, taxe1_2 numeric(15,4) NOT NULL DEFAULT 0,
  valeur_taxe1_1 numeric(15,4) NOT NULL DEFAULT 0, valeur_taxe1_2 numeric(15,4) NOT NULL DEFAULT 0,
  ecotaxeht numeric(15,4) NOT NULL DEFAULT 0, ecotaxettc numeric(15,4) NOT NULL DEFAULT 0,
  remiseht numeric(15,4) NOT NULL DEFAULT 0, remisettc numeric(15,4) NOT NULL DEFAULT 0);
CREATE TABLE facturemodreg (no_facturemodreg bigserial PRIMARY KEY, no_facturelien bigint,
  no_modreg bigint, type_reg text, libelle text, rg numeric(15,4) NOT NULL DEFAULT 0);
