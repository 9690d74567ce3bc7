/*
 * Loads one row of the societe table from its number given as text, then reads that row's codefsoc
 * and entity number from the root row.
 */
using System;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.BaseSetup
{
    public class MetierSociete : CMetier
    {
        protected override string NomTable { get { return "societe"; } }

        public static MetierSociete LoadFromSocietes(ContexteMetier ContexteMetier, string no_societe)
        {
            MetierSociete societe = new MetierSociete();
            // Int64.Parse throws on a null or non-numeric number before any database read takes
            // place.
            societe.Load(ContexteMetier, Int64.Parse(no_societe));
            return societe;
        }

        public string GetSocieteCodeFSoc()
        {
            return (string)Racine["codefsoc"];
        }

        public long? GetSocietesNoRevEntiter()
        {
            return (long?)Racine["no_rev_entite"];
        }
    }
}
