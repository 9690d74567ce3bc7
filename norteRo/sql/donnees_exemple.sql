-- Données d'exemple pour norteRo/sql/schema.sql : une vente (ticket 1, ligne 1, détail 1)
-- et un mouvement de stock (mvtmagasin 1), avec le référentiel produit complet, une collection,
-- une commande et une livraison fournisseur (pour les vues du showroom).
-- Clés explicites (toutes = 1 sauf mention) ; les séquences sont recalées à la fin.

-- Entités, sociétés, magasins, profils
INSERT INTO rev_entite (no_rev_entite, nom) VALUES (1, 'Entité Norte');
INSERT INTO societe (no_societe, nom, no_rev_entite, codefsoc) VALUES (1, 'Norte SA', 1, 'FSOC01');
INSERT INTO magasin (no_magasin, nom, no_rev_entite, no_societe) VALUES (1, 'Magasin Centre', 1, 1);
INSERT INTO profil (no_profil, no_rev_user) VALUES (1, 7), (16384, 16384);

-- Référentiel produit
INSERT INTO marque (no_marque, nom) VALUES (1, 'Marque A');
INSERT INTO classification (no_classification, no_classificationlien, t_niveau, t_coderef, libelle) VALUES
  (1, NULL, 1, 'VET', 'Vêtements'),
  (2, 1, 2, 'VET-PAN', 'Pantalons');
INSERT INTO niveau1 (no_niveau1, libelle) VALUES (1, 'Homme');
INSERT INTO niveau2 (no_niveau2, libelle) VALUES (1, 'Bas');
INSERT INTO niveau3 (no_niveau3, libelle) VALUES (1, 'Pantalon');
INSERT INTO niveau4 (no_niveau4, libelle) VALUES (1, 'Chino');
INSERT INTO categorie1 (no_categorie1, libelle) VALUES (1, 'Été');
INSERT INTO categorie2 (no_categorie2, libelle) VALUES (1, 'Coton');
INSERT INTO categorie3 (no_categorie3, libelle) VALUES (1, 'Ville');
INSERT INTO categorie4 (no_categorie4, libelle) VALUES (1, 'Permanent');
INSERT INTO modele (no_modele, no_marque, no_classification, no_niveau1, no_niveau2, no_niveau3, no_niveau4,
  no_categorie1, no_categorie2, no_categorie3, no_categorie4, code_modele, coderef, libelle, unite, tailleenachat)
  VALUES (1, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 'MOD1', 'MOD1', 'Pantalon toile', 'pce', 1);
INSERT INTO critmod (no_critmod, no_modele, no_saison, coderef, libelle, quarantaine) VALUES (1, 1, 1, '01', 'Bleu', 0);
INSERT INTO libtaille (no_libtaille, libelle) VALUES (1, 'M'), (2, 'L');
INSERT INTO dispotaille (no_dispotaille, no_critmod, no_libtaille) VALUES (1, 1, 1), (2, 1, 2);
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pamp) VALUES
  (1, 1, 1, 1, 10, 20),
  (2, 1, 2, 1, 5, 20);
INSERT INTO libelleproduit (no_libelleproduit, libelle, unite, tailleenvente) VALUES (1, 'Pantalon toile bleu', 'pce', 1);
INSERT INTO code (no_code, code, type) VALUES (1, '3760000000017', 1), (2, '3760000000024', 1);
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (1, 1, 1, 1), (2, 2, 1, 2);

-- Collection du showroom, commande et livraison fournisseur
INSERT INTO collection (no_collection, no_saison, date_debut, analysedatedebut, analysedatefin)
  VALUES (1, 1, '2024-01-01', '2024-01-01', '2024-06-30');
INSERT INTO entcde (no_entcde, no_collection, no_magasin, quarantaine, annulation, maj) VALUES (1, 1, 1, 0, false, 2);
INSERT INTO ligcde (no_ligcde, no_entcde, no_critmod, qt_cde) VALUES (1, 1, 1, 12);
INSERT INTO entmvt (no_entmvt, no_collection, no_magasin, quarantaine, annulation, maj, flag_type, date_ent)
  VALUES (1, 1, 1, 0, false, 2, 1, '2024-02-01 09:00');
INSERT INTO ligmvt (no_ligmvt, no_entmvt, no_critmod, qt_liv) VALUES (1, 1, 1, 12);
INSERT INTO detmvt (no_detmvt, no_ligmvt, no_article, qt_liv, pa) VALUES (1, 1, 1, 8, 20), (2, 1, 2, 4, 20);

-- Vente : 2 pantalons taille M à 60 TTC (TVA 20 %), payés 120 en espèces
INSERT INTO entvte (no_entvte, no_magasin, date_vte) VALUES (1, 1, '2024-03-15 10:30');
INSERT INTO ligvte (no_ligvte, no_entvte, modeecole) VALUES (1, 1, false);
INSERT INTO detvte (no_detvte, no_ligvte, no_article, no_libelleproduit, no_classification, date_vte, maj,
  code, code_tva, garantielegale, garantiedure, service, qt_vte, pv, pvuht, pvtht, pvtttc, tva, taxe1, taxe2,
  taxe1_1, taxe1_2, valeur_taxe1_1, valeur_taxe1_2, ecotaxeht, ecotaxettc, remise, remiseht, remiseartttc, remiseartht, pamp)
  VALUES (1, 1, 1, 1, 2, '2024-03-15 10:30', 2,
  '3760000000017', '1', '2 ans', '24 mois', false, 2, 60, 50, 100, 120, 20, 20, 0,
  20, 0, 20, 0, 0, 0, 0, 0, 0, 0, 20);
INSERT INTO tvavte (no_tvavte, no_ligvte, code_tva, taxe1, tva, pvtht, pvtttc) VALUES (1, 1, '1', 20, 20, 100, 120);
INSERT INTO reglement (no_reglement, type_reg, libelle) VALUES (1, 'esp', 'Espèces');
INSERT INTO rev_reglement (no_rev_reglement, type_reg, libelle, flag) VALUES (1, 'esp', 'Espèces', 0);
INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, no_rev_reglement, rg) VALUES (1, 1, 1, 1, 120);

-- Mouvement de stock : réception (typeent 128) de 3 pantalons taille L, frais 5 et coefficient 2 %
INSERT INTO mvtent (no_mvtent, frais, fraiscoef) VALUES (1, 5, 0.02);
INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, no_magasin, typeent, datevaleur, maj, annulation)
  VALUES (1, 1, 1, 128, '2024-02-10 14:00', 2, false);
INSERT INTO mvtlig (no_mvtlig, no_mvtmagasin) VALUES (1, 1);
INSERT INTO mvtdet (no_mvtdet, no_mvtlig, no_article, t_sens, t_typeent, t_datevaleur, t_code_tva,
  qt_mvt, pvht, pvttc, paht, t_tva, t_taxe1, t_taxe2)
  VALUES (1, 1, 2, -1, 128, '2024-02-10 14:00', '1', 3, 50, 60, 20, 10, 20, 0);

-- Recale chaque séquence bigserial après les clés explicites
DO $$
DECLARE r record;
BEGIN
  FOR r IN SELECT table_name, column_name FROM information_schema.columns
           WHERE table_schema = 'public' AND column_default LIKE 'nextval(%' LOOP
    EXECUTE format('SELECT setval(pg_get_serial_sequence(%L, %L), COALESCE(max(%I), 0) + 1, false) FROM %I',
                   r.table_name, r.column_name, r.column_name, r.table_name);
  END LOOP;
END $$;
