// Stand-in for the maker's framework (not the real one): business objects (RepMetier.CMetier) and
// their rows (RepGestionBase.BDDObjet), read from and saved to PostgreSQL through Npgsql. A table x
// has the key no_x; a child table holds the key of its parent row. A new row holds each column's
// literal default from the database catalogue, else a typed zero for a numeric column, else null.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Npgsql;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.BDDObjet;
using RepGestionBase.Replication;

namespace RepMetier
{
    public class CMetierEventArgs : EventArgs
    {
        public ContexteMetier ContexteMetier { get; }

        public CMetierEventArgs(ContexteMetier contexte)
        {
            ContexteMetier = contexte;
        }
    }

    public class ChampWhere
    {
        internal readonly string Table;
        internal readonly string Where;

        public ChampWhere(string table, string where)
        {
            Table = table;
            Where = where;
        }
    }

    public abstract class CMetier
    {
        /// <summary>Table de la ligne racine, et tables filles chargées et sauvegardées avec elle.</summary>
        protected abstract string NomTable { get; }
        protected virtual string[] TablesFilles { get { return new string[0]; } }

        public TClassTable Racine { get; private set; }
        public bool TransactionClient { get; set; }
        public RepPriorities RepPriorities { get; set; }

        public event EventHandler<CMetierEventArgs> EvApresLoad;
        public event EventHandler<CMetierEventArgs> EvAvantSauvegarde;
        public event EventHandler<CMetierEventArgs> EvApresSauvegardeAvantCommit;

        public bool IsCreation()
        {
            return Racine.Nouvelle;
        }

        /// <summary>Nouvelle ligne racine avec ses tables filles, à remplir puis à charger (Load).</summary>
        public TClassTable New(ContexteMetier contexte)
        {
            return TClassTable.Creer(contexte, NomTable, TablesFilles);
        }

        public void Load(ContexteMetier contexte, long cle)
        {
            TClassTable racine = TClassTable.Lire(contexte, NomTable, TablesFilles, "no_" + NomTable + " = @p", cle).FirstOrDefault();
            if (racine == null)
                throw new KeyNotFoundException(NomTable + " " + cle);
            Load(contexte, racine);
        }

        public void Load(ContexteMetier contexte, TClassTable racine)
        {
            Racine = racine;
            EvApresLoad?.Invoke(this, new CMetierEventArgs(contexte));
        }

        /// <summary>
        /// Sauvegarde la ligne racine et ses lignes filles (dans une transaction si TransactionClient),
        /// puis EvApresSauvegardeAvantCommit, puis valide.
        /// </summary>
        public void Save(ContexteMetier contexte)
        {
            var args = new CMetierEventArgs(contexte);
            EvAvantSauvegarde?.Invoke(this, args);
            using (contexte.Connexion = contexte.Ouvrir())
            using (contexte.Transaction = TransactionClient ? contexte.Connexion.BeginTransaction() : null)
            {
                try
                {
                    Racine.Enregistrer(contexte, null, null);
                    EvApresSauvegardeAvantCommit?.Invoke(this, args);
                    contexte.Transaction?.Commit();
                }
                finally
                {
                    contexte.Connexion = null;
                    contexte.Transaction = null;
                }
            }
        }
    }
}

namespace RepGestionBase.BDDObjet
{
    public class MagicNumber
    {
        static long _compteur;
        readonly long _valeur = System.Threading.Interlocked.Increment(ref _compteur);

        public override string ToString()
        {
            return _valeur.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class TClassTable
    {
        static readonly ConcurrentDictionary<string, Dictionary<string, (Type Type, object Defaut)>> _catalogue = new ConcurrentDictionary<string, Dictionary<string, (Type, object)>>();

        readonly ContexteMetier _contexte;
        readonly string _table;
        readonly Dictionary<string, object> _valeurs = new Dictionary<string, object>();
        readonly HashSet<string> _modifiees = new HashSet<string>();
        readonly Dictionary<string, TClassTables> _filles = new Dictionary<string, TClassTables>();
        internal bool Nouvelle;
        internal bool Supprimee;

        public MagicNumber MagicNumber { get; } = new MagicNumber();

        TClassTable(ContexteMetier contexte, string table, string[] filles)
        {
            _contexte = contexte;
            _table = table;
            foreach (string fille in filles)
                _filles[fille] = new TClassTables(contexte, fille);
        }

        string Cle { get { return "no_" + _table; } }

        internal static TClassTable Creer(ContexteMetier contexte, string table, params string[] filles)
        {
            var ligne = new TClassTable(contexte, table, filles) { Nouvelle = true };
            foreach (var colonne in Colonnes(contexte, table))
                ligne._valeurs[colonne.Key] = colonne.Value.Defaut;
            foreach (string fille in filles)
                Colonnes(contexte, fille);
            return ligne;
        }

        internal static List<TClassTable> Lire(ContexteMetier contexte, string table, string[] filles, string where, object parametre)
        {
            var lignes = new List<TClassTable>();
            contexte.Executer("SELECT " + table + ".* FROM " + table + " WHERE " + where, cmd =>
            {
                if (parametre != null)
                    cmd.Parameters.AddWithValue("p", parametre);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var ligne = new TClassTable(contexte, table, filles);
                        for (int i = 0; i < reader.FieldCount; i++)
                            ligne._valeurs[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        lignes.Add(ligne);
                    }
                return 0;
            });
            foreach (var ligne in lignes)
                foreach (var fille in ligne._filles.Values)
                    if (Colonnes(contexte, fille.Table).ContainsKey(ligne.Cle))
                        fille.Lignes.AddRange(Lire(contexte, fille.Table, new string[0], ligne.Cle + " = @p", ligne[ligne.Cle]));
            return lignes;
        }

        /// <summary>Type et valeur par défaut de chaque colonne, lus une fois dans le catalogue.</summary>
        static Dictionary<string, (Type Type, object Defaut)> Colonnes(ContexteMetier contexte, string table)
        {
            return _catalogue.GetOrAdd(contexte.ChaineConnexion + "|" + table, _ =>
            {
                var colonnes = new Dictionary<string, (Type, object)>();
                contexte.Executer("SELECT column_name, data_type, column_default FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @table", cmd =>
                {
                    cmd.Parameters.AddWithValue("table", table);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                        {
                            Type type = TypeSql(reader.GetString(1));
                            string defaut = reader.IsDBNull(2) ? "" : reader.GetString(2).Split("::")[0].Trim('\'');
                            object valeur = null;
                            if (type == typeof(bool) && bool.TryParse(defaut, out bool b))
                                valeur = b;
                            else if (decimal.TryParse(defaut, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d))
                                valeur = Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
                            else if (type == typeof(decimal))
                                valeur = 0m;
                            colonnes[reader.GetString(0)] = (type, valeur);
                        }
                    return 0;
                });
                if (colonnes.Count == 0)
                    throw new InvalidOperationException("Table inconnue : " + table);
                return colonnes;
            });
        }

        static Type TypeSql(string type)
        {
            switch (type)
            {
                case "integer": return typeof(int);
                case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "numeric": return typeof(decimal);
                case "double precision": return typeof(double);
                case "real": return typeof(float);
                case "boolean": return typeof(bool);
                case "date":
                case "timestamp without time zone":
                case "timestamp with time zone": return typeof(DateTime);
                default: return typeof(string);
            }
        }

        public object this[string colonne]
        {
            get
            {
                return _valeurs[colonne];
            }
            set
            {
                Type type = Colonnes(_contexte, _table)[colonne].Type;
                _valeurs[colonne] = value == null || value is DBNull ? null : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                _modifiees.Add(colonne);
            }
        }

        public void Delete()
        {
            Supprimee = true;
        }

        /// <summary>Champ dont la valeur est lue dans cette ligne au moment où l'instruction s'exécute.</summary>
        public MagicField GetMagicField(string colonne)
        {
            return new MagicField(colonne, () => this[colonne]);
        }

        public TClassTables GetTables(string fille)
        {
            return _filles[fille];
        }

        public TClassTables GetTable(string fille)
        {
            return GetTables(fille);
        }

        /// <summary>Insère, met à jour ou supprime la ligne, puis ses lignes filles.</summary>
        internal void Enregistrer(ContexteMetier contexte, string cleParent, object valeurParent)
        {
            if (Supprimee)
            {
                if (!Nouvelle)
                    Commande(contexte, "DELETE FROM " + _table + " WHERE " + Cle + " = @p0", new object[] { this[Cle] }, c => c.ExecuteNonQuery());
                return;
            }
            if (cleParent != null && _valeurs.ContainsKey(cleParent) && !Equals(this[cleParent], valeurParent))
                this[cleParent] = valeurParent;

            var colonnes = (Nouvelle ? _valeurs.Keys.Where(c => _valeurs[c] != null) : _modifiees).Where(c => c != Cle).ToList();
            var valeurs = colonnes.Select(c => _valeurs[c]).ToList();
            string parametres = string.Join(", ", colonnes.Select((c, i) => "@p" + i));
            if (Nouvelle)
                _valeurs[Cle] = Commande(contexte, "INSERT INTO " + _table + " (" + string.Join(", ", colonnes) + ") VALUES (" + parametres + ") RETURNING " + Cle, valeurs, c => c.ExecuteScalar());
            else if (colonnes.Count > 0)
            {
                valeurs.Add(this[Cle]);
                Commande(contexte, "UPDATE " + _table + " SET " + string.Join(", ", colonnes.Select((c, i) => c + " = @p" + i)) + " WHERE " + Cle + " = @p" + colonnes.Count, valeurs, c => c.ExecuteNonQuery());
            }
            Nouvelle = false;
            _modifiees.Clear();

            foreach (var fille in _filles.Values)
            {
                foreach (var ligne in fille.Lignes)
                    ligne.Enregistrer(contexte, Cle, this[Cle]);
                fille.Lignes.RemoveAll(l => l.Supprimee);
            }
        }

        static T Commande<T>(ContexteMetier contexte, string sql, IList<object> valeurs, Func<NpgsqlCommand, T> action)
        {
            return contexte.Executer(sql, cmd =>
            {
                Instruction.Parametres(cmd, valeurs);
                return action(cmd);
            });
        }
    }

    public class TClassTables : IEnumerable<TClassTable>
    {
        readonly ContexteMetier _contexte;
        internal readonly string Table;
        internal readonly List<TClassTable> Lignes = new List<TClassTable>();

        internal TClassTables(ContexteMetier contexte, string table)
        {
            _contexte = contexte;
            Table = table;
        }

        public TClassTable AddNewClassTable()
        {
            TClassTable ligne = TClassTable.Creer(_contexte, Table);
            Lignes.Add(ligne);
            return ligne;
        }

        public void Sort(Comparison<TClassTable> comparaison)
        {
            Lignes.Sort(comparaison);
        }

        /// <summary>Remplace les lignes par celles que la condition retient.</summary>
        public void Read(ContexteMetier contexte, RepMetier.ChampWhere where)
        {
            Lignes.Clear();
            Lignes.AddRange(TClassTable.Lire(contexte, where.Table, new string[0], where.Where, null));
        }

        /// <summary>Les lignes supprimées (Delete) ne sont plus parcourues, même pendant un foreach.</summary>
        public IEnumerator<TClassTable> GetEnumerator()
        {
            foreach (TClassTable ligne in Lignes.ToArray())
                if (!ligne.Supprimee)
                    yield return ligne;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
