/*
 * Maps business objects to SQL tables by reflection: the runtime type name is the table, each
 * public property is a column, and a property whose type is itself a BusinessObject is a foreign
 * key column named after the property plus Id. PopulateOne reads one row by Id and fills the
 * properties, loading linked objects recursively. Insert and Update write every property but Id
 * through parameters that Columns gathers and Command binds. Insert stores the new key in Id,
 * which the other two use in their WHERE clause.
 */
using LIB.AdvancedProperties;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace LIB.AdvancedProperties
{
    public enum DisplayModeFlag
    {
        Full
    }
}

namespace LIB.BusinessObjects
{
    public class BusinessObject
    {
        public long Id { get; set; }
        public string Name { get; set; }

        public void PopulateOne(BusinessObject item, bool full, User user, SqlConnection conn)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            string sql = "SELECT * FROM [" + item.GetType().Name + "] WHERE Id = @Id";
            using (IDataReader reader = Command(sql, item, row, conn).ExecuteReader())
            {
                if (!reader.Read())
                {
                    throw new KeyNotFoundException(item.GetType().Name + " " + item.Id + " not found");
                }
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[reader.GetName(i)] = reader.GetValue(i);
                }
            }
            foreach (PropertyInfo p in item.GetType().GetProperties())
            {
                object value = row[Column(p)];
                if (value is DBNull)
                {
                    continue;
                }
                // The column holds a foreign key: a new instance of the property type takes that
                // Id and loads itself, so loading an EquipmentData also queries its Equipment and
                // Document.
                if (Linked(p))
                {
                    BusinessObject linked = (BusinessObject)Activator.CreateInstance(p.PropertyType);
                    linked.Id = Convert.ToInt64(value);
                    linked.PopulateOne(linked, full, user, conn);
                    value = linked;
                }
                // Integer columns become enum members, e.g. a stored 2 gives TransferError. A
                // linked object passes through ChangeType unchanged because its type already
                // matches.
                p.SetValue(item, p.PropertyType.IsEnum ? Enum.ToObject(p.PropertyType, value) : Convert.ChangeType(value, p.PropertyType), null);
            }
        }

        /// <summary>
        /// For a Document this lists Name, FileName and Ext with same-named parameters. The
        /// appended SELECT SCOPE_IDENTITY() returns the key the database assigned, which becomes
        /// item.Id.
        /// </summary>
        public void Insert(BusinessObject item, string comment, SqlConnection conn, User user)
        {
            Dictionary<string, object> columns = Columns(item);
            string sql = "INSERT INTO [" + item.GetType().Name + "] (" + string.Join(", ", columns.Keys) +
                ") VALUES (@" + string.Join(", @", columns.Keys) + "); SELECT SCOPE_IDENTITY()";
            item.Id = Convert.ToInt64(Command(sql, item, columns, conn).ExecuteScalar());
        }

        public void Update(BusinessObject item, DisplayModeFlag mode, string comment, SqlConnection conn, User user, object extra)
        {
            Dictionary<string, object> columns = Columns(item);
            List<string> sets = new List<string>(columns.Keys).ConvertAll(column => column + " = @" + column);
            string sql = "UPDATE [" + item.GetType().Name + "] SET " + string.Join(", ", sets) + " WHERE Id = @Id";
            Command(sql, item, columns, conn).ExecuteNonQuery();
        }

        private static SqlCommand Command(string sql, BusinessObject item, Dictionary<string, object> columns, SqlConnection conn)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            foreach (KeyValuePair<string, object> column in columns)
            {
                cmd.Parameters.AddWithValue("@" + column.Key, column.Value);
            }
            cmd.Parameters.AddWithValue("@Id", item.Id);
            return cmd;
        }

        private static bool Linked(PropertyInfo p)
        {
            return typeof(BusinessObject).IsAssignableFrom(p.PropertyType);
        }

        /// <summary>
        /// E.g. EquipmentData.Equipment maps to EquipmentId, and Path maps to Path.
        /// </summary>
        private static string Column(PropertyInfo p)
        {
            return Linked(p) ? p.Name + "Id" : p.Name;
        }

        /// <summary>
        /// A set linked object is written as its Id, and any null becomes DBNull.Value so the
        /// parameter carries a database null.
        /// </summary>
        private static Dictionary<string, object> Columns(BusinessObject item)
        {
            Dictionary<string, object> columns = new Dictionary<string, object>();
            foreach (PropertyInfo p in item.GetType().GetProperties())
            {
                object value = p.GetValue(item, null);
                if (p.Name != "Id")
                {
                    columns[Column(p)] = Linked(p) && value != null ? ((BusinessObject)value).Id : value ?? DBNull.Value;
                }
            }
            return columns;
        }
    }

    public class User : BusinessObject
    {
        public User(long id)
        {
            Id = id;
        }
    }

    public class Document : BusinessObject
    {
        public string FileName { get; set; }
        public string Ext { get; set; }
    }
}

namespace MedProjectLib.BusinessObjects
{
    using LIB.BusinessObjects;

    /// <summary>
    /// Stored as integers: Draft 0, New 1, TransferError 2.
    /// </summary>
    public enum EquipmentDataStatus
    {
        Draft,
        New,
        TransferError
    }

    public class Equipment : BusinessObject
    {
        public Equipment()
        {
        }

        public Equipment(long id)
        {
            Id = id;
        }

        public string ConnectionInfo { get; set; }
    }

    public class EquipmentData : BusinessObject
    {
        public EquipmentData()
        {
        }

        public EquipmentData(long id)
        {
            Id = id;
        }

        public string Path { get; set; }
        public Equipment Equipment { get; set; }
        public EquipmentDataStatus EquipmentDataStatus { get; set; }
        public Document Document { get; set; }
    }
}
