// Stand-in for the maker's framework (not the real one): the replication batch. The replication
// daemon, which runs batches on other machines, is not rebuilt: ContexteMetier.SendToReplicateur runs
// the batch in order on this database. Signing is a plain stand-in too: a digest of the row, not the
// certified signing service.
using System;
using System.Collections.Generic;
using System.Linq;
using Npgsql;

namespace RepGestionBase.Replication
{
    public class Field
    {
        public string Nom { get; }
        readonly object _valeur;

        public Field(string nom, object valeur)
        {
            Nom = nom;
            _valeur = valeur;
        }

        internal virtual object Valeur { get { return _valeur; } }
    }

    /// <summary>
    /// Clé pas encore connue : l'insertion dans la table qui possède cette colonne (no_table) la
    /// renseigne avec la clé générée ; les instructions suivantes lisent sa valeur.
    /// </summary>
    public class MagicField : Field
    {
        readonly Func<object> _lecture;
        object _generee;

        public MagicField(string nom) : base(nom, null) { }

        internal MagicField(string nom, Func<object> lecture) : base(nom, null)
        {
            _lecture = lecture;
        }

        internal bool Connue { get { return Valeur != null; } }
        internal override object Valeur { get { return _lecture != null ? _lecture() : _generee; } }
        internal void Renseigner(object valeur) { _generee = valeur; }
    }

    public abstract class Instruction
    {
        internal abstract void Executer(NpgsqlConnection cnx, NpgsqlTransaction tx);

        internal static object Commande(NpgsqlConnection cnx, NpgsqlTransaction tx, string sql, IEnumerable<object> valeurs)
        {
            using (var cmd = new NpgsqlCommand(sql, cnx, tx))
            {
                Parametres(cmd, valeurs);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Lie les valeurs aux paramètres @p0, @p1... (NULL pour null).</summary>
        internal static void Parametres(NpgsqlCommand cmd, IEnumerable<object> valeurs)
        {
            foreach (object valeur in valeurs)
                cmd.Parameters.AddWithValue("p" + cmd.Parameters.Count, valeur ?? DBNull.Value);
        }
    }

    public class Instructions
    {
        readonly List<Instruction> _liste = new List<Instruction>();

        public void Add(Instruction instruction)
        {
            _liste.Add(instruction);
        }

        internal void Executer(NpgsqlConnection cnx, NpgsqlTransaction tx)
        {
            foreach (Instruction instruction in _liste)
                instruction.Executer(cnx, tx);
        }
    }

    public class InsInsertMagic : Instruction
    {
        readonly string _table;
        public List<Field> Fields { get; }

        public InsInsertMagic(string table, Field[] fields)
        {
            _table = table;
            Fields = new List<Field>(fields);
        }

        internal override void Executer(NpgsqlConnection cnx, NpgsqlTransaction tx)
        {
            string cle = "no_" + _table;
            MagicField generee = Fields.OfType<MagicField>().FirstOrDefault(f => f.Nom == cle && !f.Connue);
            var champs = Fields.Where(f => f != generee).ToList();
            object valeur = Commande(cnx, tx, "INSERT INTO " + _table + " (" + string.Join(", ", champs.Select(f => f.Nom)) + ") VALUES ("
                + string.Join(", ", champs.Select((f, i) => "@p" + i)) + ") RETURNING " + cle, champs.Select(f => f.Valeur));
            generee?.Renseigner(valeur);
        }
    }

    public class InsUpdateMagic : Instruction
    {
        readonly string _table;
        readonly Field[] _fields;
        readonly MagicField _cle;

        public InsUpdateMagic(string table, Field[] fields, MagicField cle)
        {
            _table = table;
            _fields = fields;
            _cle = cle;
        }

        internal override void Executer(NpgsqlConnection cnx, NpgsqlTransaction tx)
        {
            Commande(cnx, tx, "UPDATE " + _table + " SET " + string.Join(", ", _fields.Select((f, i) => f.Nom + " = @p" + i))
                + " WHERE " + _cle.Nom + " = @p" + _fields.Length, _fields.Select(f => f.Valeur).Append(_cle.Valeur));
        }
    }

    /// <summary>Signature (stand-in) : empreinte SHA-256 de la ligne, écrite dans sa colonne signature.</summary>
    public class InsSignerVente : Instruction
    {
        readonly string _table;
        readonly MagicField _cle;

        public InsSignerVente(string table, MagicField cle)
        {
            _table = table;
            _cle = cle;
        }

        internal override void Executer(NpgsqlConnection cnx, NpgsqlTransaction tx)
        {
            Commande(cnx, tx, "UPDATE " + _table + " AS t SET signature = encode(sha256(convert_to(t::text, 'UTF8')), 'hex') WHERE t." + _cle.Nom + " = @p0", new[] { _cle.Valeur });
        }
    }
}
