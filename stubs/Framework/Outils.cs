// Stand-in for the maker's framework (not the real one): constants, the coded business exception,
// the software's name, NF525 document formats, SQL and text helpers, metric units and the XML
// settings base class. Only the members the project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace RepCommon.Constantes
{
    public enum RepPriorities
    {
        Synchrone,
        Asynchrone,
        SynchrnoneForceAsychrone
    }
}

namespace RepGestionSQL.Constantes
{
    public enum JobTypes
    {
        Replication,
        SignIn
    }
}

namespace TemplateObjet.API
{
    /// <summary>Erreur métier identifiée par son code ; aucun texte n'y est attaché ici.</summary>
    public class UEG_Exception : Exception
    {
        public int Code { get; }

        public UEG_Exception(int code) : base(code.ToString(CultureInfo.InvariantCulture))
        {
            Code = code;
        }
    }
}

namespace LoadResources
{
    public static class LoadPack
    {
        public static readonly string Nomlogiciel = "norteRo";
    }
}

namespace RepGestionSQL
{
    public static class StringSQL
    {
        /// <summary>Liste pour une clause IN : 1,2,3.</summary>
        public static string GenerationIN(IEnumerable<long> cles)
        {
            return string.Join(",", cles);
        }
    }
}

namespace RepCommon
{
    public enum SystemeMetrique
    {
        Aucun,
        Gramme,
        Kilogramme,
        Millilitre,
        Litre,
        Centimetre,
        Metre
    }

    public static class ConvertionMetrique
    {
        /// <summary>Quantité dans l'unité du système : nombre d'unités vendues × taille de l'unité.</summary>
        public static decimal Qte(SystemeMetrique systeme, decimal quantite, int tailleUnite)
        {
            return quantite * tailleUnite;
        }

        public static string SymboleMetriqueFull(SystemeMetrique systeme)
        {
            switch (systeme)
            {
                case SystemeMetrique.Gramme: return "g";
                case SystemeMetrique.Kilogramme: return "kg";
                case SystemeMetrique.Millilitre: return "ml";
                case SystemeMetrique.Litre: return "l";
                case SystemeMetrique.Centimetre: return "cm";
                case SystemeMetrique.Metre: return "m";
                default: return "";
            }
        }
    }

    public static class FormatString
    {
        public static bool IsEntier(string texte)
        {
            return long.TryParse(texte, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);
        }
    }

    /// <summary>Formats NF525 des documents : montants et taux en centimes, sans séparateur.</summary>
    public static class Signature
    {
        public static string FormatNF525DocumentTaxe(decimal taux)
        {
            return FormatNF525DocumentDecimal(taux);
        }

        public static string FormatNF525DocumentDecimal(decimal montant)
        {
            return Math.Round(montant * 100, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }
    }
}

namespace TemplateObjet
{
    /// <summary>Objet de paramètres enregistré en XML et relu.</summary>
    public class SerializableXml<T> where T : SerializableXml<T>
    {
        public void Sauvegarde(string fichier)
        {
            using (var flux = File.Create(fichier))
                new XmlSerializer(typeof(T)).Serialize(flux, this);
        }

        public static T Charger(string fichier)
        {
            using (var flux = File.OpenRead(fichier))
                return (T)new XmlSerializer(typeof(T)).Deserialize(flux);
        }
    }
}
