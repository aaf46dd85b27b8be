/*
 * Copies tabular data between ADO.NET DataTables and ADODB Recordsets in both directions, mapping
 * column types through two private switch tables and leaving the recordset on its first record
 * whenever it has any.
 */
using System;
using System.Data;
using ADODB;

namespace LordeVan.Utilities.Database
{
    /// <summary>
    /// Converts between ADO.NET DataTables and ADODB Recordsets.
    /// </summary>
    public static class DatabaseUtility
    {
        /// <summary>
        /// Builds one DataTable column per field, in field order, then copies every record, so
        /// column index i of each row matches field i.
        /// </summary>
        public static DataTable DataTableFromRecordSet(Recordset recordset)
        {
            DataTable table = new DataTable();
            for (int i = 0; i < recordset.Fields.Count; i++)
            {
                table.Columns.Add(recordset.Fields[i].Name, FromDataType(recordset.Fields[i].Type));
            }
            // A recordset that reports no records yields a table with columns but no rows, and the
            // recordset is not moved.
            if (recordset.RecordCount > 0)
            {
                for (recordset.MoveFirst(); !recordset.EOF; recordset.MoveNext())
                {
                    DataRow row = table.NewRow();
                    for (int i = 0; i < recordset.Fields.Count; i++)
                    {
                        // A null field value is stored as DBNull.Value, the table's marker for a
                        // missing value.
                        row[i] = (object)recordset.Fields[i].Value ?? DBNull.Value;
                    }
                    table.Rows.Add(row);
                }
                // Rewinds so the caller can read the recordset again from its first record.
                recordset.MoveFirst();
            }
            return table;
        }

        public static Recordset RecordsetFromDataTable(DataTable table)
        {
            Recordset recordset = new Recordset();
            foreach (DataColumn column in table.Columns)
            {
                // Fields must be appended before Open, and each column type goes through
                // ToDataType.
                recordset.Fields.Append(column.ColumnName, ToDataType(column.DataType));
            }
            recordset.Open();
            foreach (DataRow row in table.Rows)
            {
                recordset.AddNew();
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // DBNull cells are written as null so the field holds no value.
                    recordset.Fields[i].Value = row.IsNull(i) ? null : row[i];
                }
                recordset.Update();
            }
            if (recordset.RecordCount > 0)
            {
                recordset.MoveFirst();
            }
            return recordset;
        }

        private static Type FromDataType(DataTypeEnum type)
        {
            switch (type)
            {
                // Only these seven field types give a typed column; every other type, such as
                // adVarWChar or adSmallInt, becomes a string column.
                case DataTypeEnum.adBoolean: return typeof(bool);
                case DataTypeEnum.adInteger: return typeof(int);
                case DataTypeEnum.adBigInt: return typeof(long);
                case DataTypeEnum.adDouble: return typeof(double);
                case DataTypeEnum.adDecimal: return typeof(decimal);
                case DataTypeEnum.adDate: return typeof(DateTime);
                case DataTypeEnum.adLongVarBinary: return typeof(byte[]);
                default: return typeof(string);
            }
        }

        private static DataTypeEnum ToDataType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return DataTypeEnum.adBoolean;
                // Int16 widens to adInteger and Single to adDouble, so a short column that makes
                // the round trip comes back as int.
                case TypeCode.Int16:
                case TypeCode.Int32: return DataTypeEnum.adInteger;
                case TypeCode.Int64: return DataTypeEnum.adBigInt;
                case TypeCode.Single:
                case TypeCode.Double: return DataTypeEnum.adDouble;
                case TypeCode.Decimal: return DataTypeEnum.adDecimal;
                case TypeCode.DateTime: return DataTypeEnum.adDate;
                case TypeCode.String: return DataTypeEnum.adVarWChar;
                // byte[] has TypeCode.Object and lands here; any other type, such as Guid, is
                // stored as wide text.
                default: return type == typeof(byte[]) ? DataTypeEnum.adLongVarBinary : DataTypeEnum.adVarWChar;
            }
        }
    }
}
