// Stand-in for the maker's framework (not the real one): the business and daemon contexts, the user
// settings, the daemon's configuration folder, its licence and its log. Only the members the project
// calls, working on PostgreSQL through Npgsql. The replication daemon and the licence server are not
// rebuilt: batches run on this database, and the licence always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using Npgsql;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL.Constantes;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    public class ContexteMetier
    {
        /// <summary>Connexion PostgreSQL prise dans le paramètre REP_BDD.</summary>
        public static readonly string ChaineParDefaut = Environment.GetEnvironmentVariable("REP_BDD")
            ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=norte";

        internal readonly string ChaineConnexion;
        internal NpgsqlConnection Connexion;
        internal NpgsqlTransaction Transaction;

        public UserParams UserParams { get; }
        public bool IsolatedMode { get; set; }
        public bool ModeEcoleCaisse { get; set; }

        public ContexteMetier(string chaineConnexion)
        {
            ChaineConnexion = chaineConnexion;
            UserParams = new UserParams(this);
        }

        internal NpgsqlConnection Ouvrir()
        {
            var cnx = new NpgsqlConnection(ChaineConnexion);
            cnx.Open();
            return cnx;
        }

        /// <summary>Exécute sur la connexion de la sauvegarde en cours, sinon sur une connexion à part.</summary>
        internal T Executer<T>(string sql, Func<NpgsqlCommand, T> action)
        {
            if (Connexion != null)
                using (var cmd = new NpgsqlCommand(sql, Connexion, Transaction))
                    return action(cmd);
            using (var cnx = Ouvrir())
            using (var cmd = new NpgsqlCommand(sql, cnx))
                return action(cmd);
        }

        /// <summary>Première colonne de la première ligne ; null si NULL ou aucune ligne.</summary>
        public object SQLReader(string sql)
        {
            object valeur = Executer(sql, cmd => cmd.ExecuteScalar());
            return valeur is DBNull ? null : valeur;
        }

        /// <summary>Appelle ligne une fois par ligne lue.</summary>
        public void SQLReader(string sql, Action<SQLReaderResult> ligne)
        {
            Executer(sql, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                {
                    var resultat = new SQLReaderResult(reader);
                    while (reader.Read())
                        ligne(resultat);
                }
                return 0;
            });
        }

        /// <summary>
        /// Tient lieu du démon de réplication : le lot s'exécute dans l'ordre sur cette base, dans la
        /// transaction de la sauvegarde en cours s'il y en a une.
        /// </summary>
        public void SendToReplicateur(Instructions instructions, RepPriorities priorite, JobTypes job)
        {
            if (Connexion != null)
            {
                instructions.Executer(Connexion, Transaction);
                return;
            }
            using (var cnx = Ouvrir())
            using (var tx = cnx.BeginTransaction())
            {
                instructions.Executer(cnx, tx);
                tx.Commit();
            }
        }
    }

    public class SQLReaderResult
    {
        public NpgsqlDataReader DataReader { get; }

        internal SQLReaderResult(NpgsqlDataReader reader)
        {
            DataReader = reader;
        }
    }

    public class ContexteReplicateur
    {
        readonly string _chaineConnexion;

        public RepEnvironment RepEnvironment { get; } = new RepEnvironment();
        public logger.Logs Logs { get; } = new logger.Logs();

        public ContexteReplicateur(string chaineConnexion)
        {
            _chaineConnexion = chaineConnexion;
        }

        public void SQLExecute(string sql)
        {
            using (var cnx = new NpgsqlConnection(_chaineConnexion))
            {
                cnx.Open();
                using (var cmd = new NpgsqlCommand(sql, cnx))
                    cmd.ExecuteNonQuery();
            }
        }
    }

    public class RepEnvironment
    {
        public RepDaemon.RepDaemon Daemon { get; } = new RepDaemon.RepDaemon();
    }
}

namespace RepDaemon
{
    public class RepDaemon
    {
        /// <summary>Dossier de configuration (paramètre REP_CONFPATH), terminé par un séparateur.</summary>
        public static string _ConfPath = Path.TrimEndingDirectorySeparator(
            Environment.GetEnvironmentVariable("REP_CONFPATH") ?? Path.Combine(Path.GetTempPath(), "repconf"))
            + Path.DirectorySeparatorChar;

        public IOLicence.Licence Licence { get; } = new IOLicence.Licence();
    }
}

namespace IOLicence
{
    /// <summary>
    /// Stand-in: no licence server can be reached, so no licence is ever granted. The ID stays empty;
    /// no setting, file or start fills it.
    /// </summary>
    public class Licence
    {
        public string LicenceID { get; set; } = "";
    }
}

namespace logger
{
    public class Logs
    {
        public void Info(string message)
        {
            Console.WriteLine(DateTime.Now.ToString("s") + " INFO " + message);
        }
    }
}

namespace TemplateObjet.ParamsControl
{
    /// <summary>Paramètres de l'installation, conservés dans la table userparams de la base.</summary>
    public class UserParams
    {
        readonly RepGestionBase.ContexteMetier _contexte;
        Dictionary<string, string> _valeurs;

        public string No_Profil { get; set; } = "";
        public LocalComportement LocalComportement { get; } = new LocalComportement();

        internal UserParams(RepGestionBase.ContexteMetier contexte)
        {
            _contexte = contexte;
        }

        Dictionary<string, string> Valeurs
        {
            get
            {
                if (_valeurs == null)
                {
                    _valeurs = new Dictionary<string, string>();
                    _contexte.SQLReader("CREATE TABLE IF NOT EXISTS userparams (cle text PRIMARY KEY, valeur text)");
                    _contexte.SQLReader("SELECT cle, valeur FROM userparams", l => _valeurs[l.DataReader.GetString(0)] = l.DataReader.IsDBNull(1) ? null : l.DataReader.GetString(1));
                }
                return _valeurs;
            }
        }

        public string GetString(string cle)
        {
            return Valeurs.TryGetValue(cle, out string valeur) ? valeur : null;
        }

        public bool GetBool(string cle)
        {
            string valeur = GetString(cle);
            return valeur == "1" || (bool.TryParse(valeur, out bool b) && b);
        }

        public void SetValue(string cle, object valeur)
        {
            Valeurs[cle] = valeur?.ToString();
        }

        public void Sauvegarde(RepGestionBase.ContexteMetier contexte)
        {
            foreach (var p in Valeurs)
                contexte.Executer("INSERT INTO userparams (cle, valeur) VALUES (@cle, @valeur) ON CONFLICT (cle) DO UPDATE SET valeur = EXCLUDED.valeur", cmd =>
                {
                    cmd.Parameters.AddWithValue("cle", p.Key);
                    cmd.Parameters.AddWithValue("valeur", (object)p.Value ?? DBNull.Value);
                    return cmd.ExecuteNonQuery();
                });
        }
    }

    public class LocalComportement
    {
        /// <summary>Nombre de décimales des montants.</summary>
        public int TailleDecimal { get; set; } = 2;
    }
}
