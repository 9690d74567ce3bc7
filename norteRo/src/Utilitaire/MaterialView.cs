/*
 * Builds and refreshes the showroom's PostgreSQL materialized views for a single licence check.
 * Each view is created only if absent, given a unique index, then refreshed right away, one at a
 * time. Between them the views total ordered and delivered quantities, reconstructed stock,
 * receipts and sales per collection, brand, shop and classification, plus sales per size. Because
 * of IF NOT EXISTS, editing a query here does not change a view that already exists; it must be
 * dropped first for the new definition to apply.
 */
using norteRo;
using System;

namespace norteRo.Utilitaire
{
    public class MaterialView
    {
        /// <summary>
        /// Runs every statement through ctx.SQLExecute in sequence, with no transaction of its own
        /// shown here, so a failing statement can leave the earlier views created and refreshed and
        /// the later ones untouched.
        /// </summary>
        public static void traitement(RepGestionBase.ContexteReplicateur ctx)
        {
            // Exits without logging or touching the database unless the lower-cased licence ID
            // equals one of the two literal values.
            if (ctx.RepEnvironment.Daemon.Licence.LicenceID.ToLower() != "pl-p3-22651-1552"
                && ctx.RepEnvironment.Daemon.Licence.LicenceID.ToLower() != "ws-dev")
            {
                return;
            }

            ctx.Logs.Info("Création ou mise à jour des vues matérialisées pour le showroom");

            // Order-line totals: countref counts distinct critmod per group and qt_cde sums
            // ordered quantities. The WHERE tests on c and e drop rows whose entcde or critmod
            // join found nothing, and only lines whose critmod season matches the collection's
            // season are kept. Rows are grouped by the parent classification
            // (no_classificationlien).
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_commande_N_Cde AS SELECT COALESCE(count(distinct l.no_critmod), 0) as countref, COALESCE( sum(l.qt_cde) ,0) as qt_cde, m.no_marque, e.no_collection, no_classificationlien as no_classification, e.no_magasin
 FROM ligcde as l
 LEFT JOIN entcde as e USING (no_entcde)
 LEFT JOIN collection as co USING(no_collection)
 LEFT JOIN critmod as c USING (no_critmod)
 LEFT JOIN modele as m USING (no_modele)
 LEFT JOIN classification as cl USING(no_classification)
 WHERE c.quarantaine = 0 and e.quarantaine = 0 and not e.annulation and e.maj = 2 and c.no_saison = co.no_saison
 GROUP BY m.no_marque, e.no_collection, e.no_magasin, cl.no_classificationlien");

            // The unique key matches the GROUP BY columns, so it holds only while each group
            // yields one row; a NULL in a key column does not clash with another NULL under
            // PostgreSQL's unique rules.
            ctx.SQLExecute(@"CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_commande_N_Cde ON _view_showroom_commande_N_Cde(no_collection, no_marque, no_magasin, no_classification);");

            // The refresh runs after creation and indexing, so the view holds current data even
            // when it already existed.
            ctx.SQLExecute(@"REFRESH MATERIALIZED VIEW _view_showroom_commande_N_Cde");

            // Same shape as the order view but built from movement lines, keeping only headers
            // with flag_type below 63.
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_commande_N_Liv AS 
 SELECT COALESCE( sum(l.qt_liv) ,0) as qt_liv, m.no_marque, e.no_collection, no_classificationlien as no_classification, e.no_magasin
 FROM ligmvt as l
 LEFT JOIN entmvt as e USING (no_entmvt)
 LEFT JOIN collection as co USING(no_collection)
 LEFT JOIN critmod as c USING (no_critmod)
 LEFT JOIN modele as m USING (no_modele)
 LEFT JOIN classification as cl USING(no_classification)
 WHERE c.quarantaine = 0 and e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63  and c.no_saison = co.no_saison
 GROUP BY m.no_marque, e.no_collection, e.no_magasin, cl.no_classificationlien ");

            ctx.SQLExecute(@"CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_commande_N_Liv  ON _view_showroom_commande_N_Liv(no_collection, no_marque, no_magasin, no_classification);");

            ctx.SQLExecute(@"REFRESH MATERIALIZED VIEW _view_showroom_commande_N_Liv");

            // Rebuilds stock value (pastock) and quantity as they stood at the collection's
            // analysedatefin by undoing everything dated after it: later sales are added back,
            // later receipts (detmvt) subtracted, typeent 64 movements added and typeent 128
            // subtracted. Example: current stock 10, 4 sold after the end date, 3 received after
            // it, gives 10 + 4 - 3 = 11. Only articles with current stock above 0 count, and the
            // CTE limits critmod to those with a qualifying movement in the collection.
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_Hierarchie_stock AS 
WITH critcollection as
(
	select distinct no_critmod, no_collection FROM entmvt as e LEFT JOIN ligmvt USING(no_entmvt) LEFT JOIN collection as co USING(no_collection)
	WHERE  e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 
)
SELECT 
COALESCE(SUM(a.pamp* a.stock),0) 
+ SUM(COALESCE((SELECT SUM(d.qt_vte * d.pamp) FROM detvte as d WHERE d.no_article = a.no_article and d.maj = 2 and d.date_vte > co.analysedatefin), 0))
- SUM(COALESCE((SELECT SUM(d.qt_liv * d.pa) FROM detmvt as d LEFT JOIN ligmvt USING(no_ligmvt) LEFT JOIN entmvt as e USING(no_entmvt) WHERE d.no_article = a.no_article and e.maj = 2 and e.flag_type < 256 and not e.annulation and e.date_ent > co.analysedatefin), 0))
+ SUM(COALESCE((SELECT SUM(d.qt_mvt * d.paht) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 64 and not e.annulation and e.datevaleur > co.analysedatefin), 0))
- SUM(COALESCE((SELECT SUM(d.qt_mvt * d.paht) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 128 and not e.annulation and e.datevaleur > co.analysedatefin), 0))
as pastock,
COALESCE(SUM(a.stock), 0)
+ SUM(COALESCE((SELECT SUM(d.qt_vte) FROM detvte as d WHERE d.no_article = a.no_article and d.maj = 2 and d.date_vte > co.analysedatefin), 0))
- SUM(COALESCE((SELECT SUM(d.qt_liv) FROM detmvt as d LEFT JOIN ligmvt USING(no_ligmvt) LEFT JOIN entmvt as e USING(no_entmvt) WHERE d.no_article = a.no_article and e.maj = 2 and e.flag_type < 256  and not e.annulation and e.date_ent > co.analysedatefin), 0))
+ SUM(COALESCE((SELECT SUM(d.qt_mvt) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 64  and not e.annulation and e.datevaleur > co.analysedatefin), 0))
- SUM(COALESCE((SELECT SUM(d.qt_mvt) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 128  and not e.annulation and e.datevaleur > co.analysedatefin), 0))
as stock,
a.no_magasin, e.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END as no_classification, no_marque
FROM critcollection as e
LEFT JOIN collection as co USING(no_collection)
LEFT JOIN critmod as c USING(no_critmod)
LEFT JOIN article as a USING(no_critmod)
LEFT JOIN modele as m USING(no_modele)
LEFT JOIN classification as cl USING(no_classification)
LEFT JOIN classification as cl1 on(cl1.no_classification = cl.no_classificationlien)
WHERE c.quarantaine = 0 and c.no_saison = co.no_saison and a.stock > 0
GROUP BY a.no_magasin, e.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END, no_marque");

            // The CASE takes cl1, the parent of the article's classification, and keeps it if it
            // is at level 1; otherwise it moves one step further up to cl1's own parent.
            ctx.SQLExecute(@"CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_Hierarchie_stock ON _view_showroom_Hierarchie_stock(no_collection, no_marque, no_magasin, no_classification);");

            ctx.SQLExecute(@"REFRESH MATERIALIZED VIEW _view_showroom_Hierarchie_stock");
             
          // Sums positive typeent 128 movement quantities (recus) dated from the collection's
          // date_debut up to, but excluding, the next collection's start date, or up to a
          // far-future fallback date when no later collection exists.
          ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_Hierarchie_liv AS 
WITH critcollection as
(
	select distinct no_critmod, no_collection FROM entmvt as e LEFT JOIN ligmvt USING(no_entmvt) LEFT JOIN collection as co USING(no_collection)
	WHERE  e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 
)
SELECT COALESCE(SUM(d.qt_mvt), 0) as recus,
a.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END as no_classification, no_marque		
FROM critcollection as e
LEFT JOIN collection as co USING(no_collection)
LEFT JOIN critmod as c USING(no_critmod)
LEFT JOIN article as a USING(no_critmod)
LEFT JOIN modele as m USING(no_modele) 
LEFT JOIN classification as cl USING(no_classification)
LEFT JOIN classification as cl1 on(cl1.no_classification = cl.no_classificationlien)
LEFT JOIN mvtdet as d USING(no_article)
LEFT JOIN mvtlig as lm USING(no_mvtlig)
LEFT JOIN mvtmagasin as mm USING(no_mvtmagasin)
WHERE d.t_typeent = 128 and c.quarantaine = 0 and not mm.annulation and mm.maj > 1 and d.qt_mvt > 0 and 
t_datevaleur >= co.date_debut and t_datevaleur < COALESCE((SELECT date_debut FROM collection as c1 WHERE c1.date_debut > co.date_debut order by date_debut limit 1 ), '2100-01-01'::date)	and c.no_saison = co.no_saison
GROUP BY a.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END, no_marque");

            // Unique over the same four keys as the other hierarchy views, so these views can be
            // joined to one another on them.
            ctx.SQLExecute(@"CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_Hierarchie_liv ON _view_showroom_Hierarchie_liv(no_collection, no_marque, no_magasin, no_classification);");

            ctx.SQLExecute(@"REFRESH MATERIALIZED VIEW _view_showroom_Hierarchie_liv");

            // Sums sale quantities and their value at pamp between analysedatedebut and
            // analysedatefin, both ends included. The date test in WHERE drops articles that have
            // no sales in that period.
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_Hierarchie_vte AS 
WITH critcollection as
(
	select distinct no_critmod, no_collection FROM entmvt as e LEFT JOIN ligmvt USING(no_entmvt) LEFT JOIN collection as co USING(no_collection)
	WHERE  e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 
)
SELECT SUM(d.qt_vte)   as qt_vte, SUM(d.qt_vte * d.pamp) as pavte,  
a.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END as no_classification, no_marque		
FROM critcollection as e
LEFT JOIN collection as co USING(no_collection)
LEFT JOIN critmod as c USING(no_critmod)
LEFT JOIN modele as m USING(no_modele) 
LEFT JOIN classification as cl USING(no_classification)
LEFT JOIN classification as cl1 on(cl1.no_classification = cl.no_classificationlien)
LEFT JOIN article as a USING(no_critmod)
LEFT JOIN detvte as d ON(d.no_article = a.no_article)
WHERE  d.date_vte >= co.analysedatedebut and  d.date_vte <= co.analysedatefin and c.no_saison = co.no_saison 
GROUP BY a.no_magasin, co.no_collection, CASE WHEN cl1.t_niveau = 1 THEN cl1.no_classification ELSE cl1.no_classificationlien END, no_marque");

            ctx.SQLExecute(@"CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_Hierarchie_vte ON _view_showroom_Hierarchie_vte(no_collection, no_marque, no_magasin, no_classification);");

            ctx.SQLExecute(@"REFRESH MATERIALIZED VIEW _view_showroom_Hierarchie_vte");

            // The date filter sits in the detvte join, so sizes with no sales inside the period
            // still appear with qte 0. Unlike the hierarchy views, this one groups by the raw
            // classification rather than its level-1 parent.
            ctx.SQLExecute(@"CREATE MATERIALIZED VIEW IF NOT EXISTS _view_showroom_vte_taille AS 
WITH critcollection as
(
	select distinct no_critmod, no_collection FROM entmvt as e LEFT JOIN ligmvt USING(no_entmvt) LEFT JOIN collection as co USING(no_collection)
	WHERE  e.quarantaine = 0 and not e.annulation and e.maj = 2 and e.flag_type < 63 
)
SELECT sum(COALESCE(d.qt_vte, 0)) as qte, lt.libelle as taille,  
a.no_magasin, co.no_collection, cl.no_classification as no_classification, no_marque		
FROM critcollection as e
LEFT JOIN collection as co USING(no_collection)
LEFT JOIN critmod as c USING(no_critmod)
LEFT JOIN dispotaille as dp USING(no_critmod)
LEFT JOIN libtaille as lt USING(no_libtaille)
LEFT JOIN modele as m USING(no_modele)
LEFT JOIN classification as cl USING(no_classification)
LEFT JOIN article as a ON(c.no_critmod = a.no_critmod and a.no_libtaille = lt.no_libtaille)
LEFT JOIN detvte as d ON(d.no_article = a.no_article and d.date_vte >= co.analysedatedebut and d.date_vte <= co.analysedatefin)
LEFT JOIN ligvte as l USING(no_ligvte)
WHERE  COALESCE(d.date_vte, co.analysedatedebut)  >= co.analysedatedebut and  COALESCE(d.date_vte, co.analysedatefin) <= co.analysedatefin and c.no_saison = co.no_saison 
GROUP BY a.no_magasin, co.no_collection, cl.no_classification, no_marque, lt.libelle");

            // Size (taille) is part of the key here because this view has one row per size inside
            // each group.
            ctx.SQLExecute(@"CREATE UNIQUE INDEX IF NOT EXISTS index_view_showroom_vte_taille ON _view_showroom_vte_taille(no_collection, no_marque, no_magasin, no_classification, taille);");

            // Last refresh; every view has been created and indexed by the time this runs.
            ctx.SQLExecute(@"REFRESH MATERIALIZED VIEW _view_showroom_vte_taille");
        }
    }
}
