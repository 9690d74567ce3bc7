/*
 * Loads one row of the magasin table from its number given as text, then reads that row's entity
 * and company numbers from the root row.
 */
using System;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.BaseSetup
{
    public class MetierMagasin : CMetier
    {
        protected override string NomTable { get { return "magasin"; } }

        public static MetierMagasin LoadFromMagasin(ContexteMetier ContexteMetier, string no_magasin)
        {
            MetierMagasin magasin = new MetierMagasin();
            // Int64.Parse throws on a null or non-numeric number before any database read takes
            // place.
            magasin.Load(ContexteMetier, Int64.Parse(no_magasin));
            return magasin;
        }

        public long? GetMagasinNoRevEntiter()
        {
            return (long?)Racine["no_rev_entite"];
        }

        public long? GetMagasinNoSociete()
        {
            return (long?)Racine["no_societe"];
        }
    }
}
