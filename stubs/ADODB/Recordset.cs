// Stand-in for the ADODB COM library (COM does not run here): an in-memory Recordset with the
// members XStream calls, rows and fields held in lists.
using System.Collections.Generic;

namespace ADODB
{
    public enum DataTypeEnum
    {
        adBoolean = 11,
        adInteger = 3,
        adBigInt = 20,
        adDouble = 5,
        adDecimal = 14,
        adDate = 7,
        adVarWChar = 202,
        adLongVarBinary = 205
    }

    public class Field
    {
        private readonly Recordset recordset;
        private readonly int index;

        internal Field(Recordset recordset, int index, string name, DataTypeEnum type)
        {
            this.recordset = recordset;
            this.index = index;
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public DataTypeEnum Type { get; }

        public dynamic Value
        {
            get { return recordset.CurrentRow[index]; }
            set { recordset.CurrentRow[index] = value; }
        }
    }

    public class Fields
    {
        private readonly Recordset recordset;
        private readonly List<Field> fields = new List<Field>();

        internal Fields(Recordset recordset)
        {
            this.recordset = recordset;
        }

        public int Count
        {
            get { return fields.Count; }
        }

        public Field this[int index]
        {
            get { return fields[index]; }
        }

        public Field this[string name]
        {
            get
            {
                Field field = fields.Find(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));
                if (field == null)
                {
                    throw new KeyNotFoundException("Item cannot be found in the collection: " + name);
                }
                return field;
            }
        }

        public void Append(string name, DataTypeEnum type)
        {
            fields.Add(new Field(recordset, fields.Count, name, type));
        }
    }

    public class Recordset
    {
        private readonly List<object[]> rows = new List<object[]>();
        private int position;
        private bool open;

        public Recordset()
        {
            Fields = new Fields(this);
        }

        public Fields Fields { get; }

        public int RecordCount
        {
            get { return rows.Count; }
        }

        public bool EOF
        {
            get { return position >= rows.Count; }
        }

        internal object[] CurrentRow
        {
            get
            {
                if (!open || EOF)
                {
                    throw new System.InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
                }
                return rows[position];
            }
        }

        public void Open()
        {
            open = true;
        }

        public void AddNew()
        {
            rows.Add(new object[Fields.Count]);
            position = rows.Count - 1;
        }

        /// <summary>
        /// Does nothing, unlike ADO, where Update saves the row begun by AddNew; in this stub that
        /// row is already kept.
        /// </summary>
        public void Update()
        {
        }

        /// <summary>
        /// Does nothing, unlike ADO, which drops the row begun by AddNew; in this stub that row
        /// stays.
        /// </summary>
        public void CancelUpdate()
        {
        }

        public void MoveFirst()
        {
            position = 0;
        }

        /// <summary>
        /// Moves on even when EOF is already true, where ADO raises an error.
        /// </summary>
        public void MoveNext()
        {
            position++;
        }

        public void Close()
        {
            open = false;
        }
    }
}
