/*
 * Describes one column of a database table as a mutable model: its SqlDbType, nullability, size or
 * precision and scale, identity, collation and a nested DefaultValue. Equals compares name,
 * nullability and type, and then only the size, precision or default details that the type makes
 * meaningful. GetHashCode uses just Name and Type, so it stays consistent with Equals. Other
 * members derive facts from Type and Size, such as the matching .NET type, a rough byte size, and
 * the value a new row gets when no value is supplied. Copies are made by MemberwiseClone,
 * optionally under a new name.
 */
using System;
using System.Data;

namespace JALMEFEN.DbServices.Model.Entities {
    [Serializable]
	public class TableColumn : TableEntityBase {
	
        /// <summary>
        /// Size value meaning MAX length; hasMaxLength tests for it and ToString prints it as MAX.
        /// </summary>
        public const int VarCharMax = -1;

        public SqlDbType Type;
        public bool IsOriginallyText;
        public bool IsNullable;
        
        /// <summary>
        /// Column default held either as a named kind in Type or, when Type is None, as literal
        /// text in RawValue.
        /// </summary>
        public struct DefaultValue {
            public const string ZERO = "0";
            public DefaultValueType Type;
            string _rawValue;
            public string RawValue {
                get { return _rawValue; }
                // A value equal to "0" is stored as the ZERO constant itself; any other value,
                // null included, is kept as given.
                set { _rawValue = ZERO.Equals(value) ? ZERO : value; }
            }
            public string ConstraintName;

            /// <summary>
            /// Delegates to ValrirexDb.getDefaultBits, passing a copy of this struct and the given
            /// company id.
            /// </summary>
            public int getDefaultBits(int companyId) => ValrirexDb.getDefaultBits(this, companyId);
            public bool IsDefaultExpression;

            /// <summary>
            /// True when there is non-blank literal text or a kind other than None; with Type None
            /// and a null, empty or whitespace RawValue there is no default.
            /// </summary>
            public bool HasValue { get { return !String.IsNullOrWhiteSpace(RawValue) || Type != DefaultValueType.None; } }

            public override string ToString()
            {
                if (!HasValue)
                    return "(no default)";
                // Example: Type None with RawValue "(getdate())" prints DEFAULT (getdate()); Type
                // Zero prints DEFAULT Zero, whatever RawValue holds.
                return (Type == DefaultValueType.None ? "DEFAULT " + RawValue : "DEFAULT " + Type.ToString());
            }
            
            /// <summary>
            /// Treats a named kind and its literal spelling as equal: Zero matches None with
            /// RawValue "0", and One matches None with "1". Two equal kinds other than None match
            /// without looking at RawValue, and two None defaults match only on equal RawValue.
            /// TableColumn.Equals compares defaults by its own rule, under which Zero and None with
            /// "0" differ.
            /// </summary>
            public static bool operator ==(DefaultValue lhs, DefaultValue rhs) {
                if ( lhs.Type != DefaultValueType.None && lhs.Type == rhs.Type )
                    return true;
                if ( lhs.Type == DefaultValueType.Zero && rhs.Type == DefaultValueType.None && rhs.RawValue == ZERO )
                    return true;
                if ( rhs.Type == DefaultValueType.Zero && lhs.Type == DefaultValueType.None && lhs.RawValue == ZERO )
                    return true;
                if ( lhs.Type == DefaultValueType.One && rhs.Type == DefaultValueType.None && rhs.RawValue == "1" )
                    return true;
                if ( rhs.Type == DefaultValueType.One && lhs.Type == DefaultValueType.None && lhs.RawValue == "1" )
                    return true;
                return lhs.Type == DefaultValueType.None && rhs.Type == DefaultValueType.None && lhs.RawValue == rhs.RawValue;
            }
            public static bool operator !=(DefaultValue a, DefaultValue b) {
                return !(a == b );
            }
        }
        public DefaultValue Default;
        public int Size;                  
        
        public int Precision;
        /// <summary>
        /// Nullable; ToString prints a null scale as empty, and Equals counts null as different
        /// from 0.
        /// </summary>
        public int? Scale;

        public bool Identity;
        
        public string Collation;

        /// <summary>
        /// Cache for Role; null until its first read.
        /// </summary>
        Nullable<ValrirexDb.ColumnRole> role = null;
        /// <summary>
        /// Name is stored as returned by ValrirexDb.GetCommonReferenceToColumnName, not as passed.
        /// </summary>
        public TableColumn( string name )  {
            this.Name = ValrirexDb.GetCommonReferenceToColumnName(name);
        }

        /// <summary>
        /// Computed from Type and Name by ValrirexDb.DetermineRole on first read and then cached,
        /// so later changes to Type or Name do not change it, and copies made by copyOf or
        /// ShallowCopy carry the cached value.
        /// </summary>
        public ValrirexDb.ColumnRole Role {
            get {
                if(role == null )
                    role = ValrirexDb.DetermineRole( this.Type, this.Name );
                return role.Value;
            }
        }

        /// <summary>
        /// Uses only Name and Type, which Equals requires to match, so equal columns hash alike; a
        /// null Name throws here.
        /// </summary>
        public override int GetHashCode() {           
            return Name.GetHashCode() + 395 * Type.GetHashCode();
        }
        public override bool Equals(object obj) {
            return Equals(obj as TableColumn);
        }
        /// <summary>
        /// Equal when name (ordinal, case-sensitive), nullability and type match, plus precision
        /// and scale for Decimal and Money, size for variable-length types, and the default.
        /// Identity, collation, IsOriginallyText, and the size of fixed-length types such as Char
        /// are not compared.
        /// </summary>
        public bool Equals(TableColumn col) {
            if( col == null )
                return false;
            if (!String.Equals(this.Name, col.Name, StringComparison.Ordinal) || this.IsNullable != col.IsNullable || col.Type != this.Type )
                return false;
            if (this.usesPrecision()) {
                if ( this.Precision != col.Precision || this.Scale != col.Scale )
                    return false;
            }
            if (this.isVariableLengthType() && this.Size != col.Size)
                return false;

            // Defaults must have the same Type, and RawValue is compared only when both are None,
            // so two Zero defaults with different text are equal.
            if (this.Default.Type != col.Default.Type || 
                this.Default.Type == DefaultValueType.None && 
                    !String.Equals(this.Default.RawValue, col.Default.RawValue, StringComparison.Ordinal))
                return false;
            return true;
        }

      

        /// <summary>
        /// Rough byte count of one value in a variable-length column: string length times two for
        /// text types, array length for binary types. Example: "abc" in a VarChar column gives 6.
        /// Null gives 0, and any other column type throws.
        /// </summary>
        internal long estimateSizeOfVarLengthData( object v ) {
            if( v == null)
                return 0;
            if( this.Type == SqlDbType.NVarChar || this.Type == SqlDbType.VarChar || this.Type == SqlDbType.Text || this.Type == SqlDbType.NText)
                return (long) ((string)v).Length * 2;
            if (this.Type == SqlDbType.VarBinary || this.Type == SqlDbType.Image)
                return ((byte[])v).Length;
            throw new InvalidOperationException("Do not know how to evaluate size of " + this.Type);
        }

        /// <summary>
        /// Same result as ShallowCopy: a MemberwiseClone, so the DefaultValue struct and the cached
        /// role are copied as they are, and the name is replaced only when newName is non-null.
        /// </summary>
        public static TableColumn copyOf(TableColumn col, string newName = null) {
            var tc = (TableColumn)col.MemberwiseClone();
            if (newName != null)
                tc.Name = newName;
            return tc;
        }
        /// <summary>
        /// Types whose Size is compared in Equals and may be VarCharMax.
        /// </summary>
        public bool isVariableLengthType() {
            return this.Type == SqlDbType.NVarChar || this.Type == SqlDbType.VarChar || this.Type == SqlDbType.VarBinary || this.Type == SqlDbType.Text || this.Type == SqlDbType.NText || this.Type == SqlDbType.Image;
        }
        /// <summary>
        /// Types whose Precision and Scale are compared in Equals; ToString prints precision and
        /// scale only for Decimal, so Money prints with Size.
        /// </summary>
        public bool usesPrecision() {
            return this.Type == SqlDbType.Decimal || this.Type == SqlDbType.Money;
        }
        /// <summary>
        /// Fixed-length counterparts; the Size of these types is not part of Equals.
        /// </summary>
        public bool isFixedLengthType() {
            return this.Type == SqlDbType.Char || this.Type == SqlDbType.NChar || this.Type == SqlDbType.Binary;
        }

        public bool hasMaxLength() {
            return isVariableLengthType() && this.Size == VarCharMax;
        }
        /// <summary>
        /// Character types only; Xml, which SystemType maps to string, is not included.
        /// </summary>
        public bool canHoldText() {
            return this.Type == SqlDbType.NVarChar || this.Type == SqlDbType.NText || this.Type == SqlDbType.VarChar || this.Type == SqlDbType.Char || this.Type == SqlDbType.Text || this.Type == SqlDbType.NChar;
        }
        /// <summary>
        /// Example output: `Price` Decimal(18,2) NOT NULL (no default), or `Code` NVarChar(MAX)
        /// NULL DEFAULT '' when Size is -1. Types without a length still print their Size in
        /// parentheses.
        /// </summary>
        public override string ToString()
        {
            if (Type == SqlDbType.Decimal)
                return String.Format("`{0}` {1}({2},{3}) {4}NULL {5}",
                  Name,
                  Type,
                  Precision,
                  Scale,
                  this.IsNullable ? "" : "NOT ",
                  Default
                  );

            return String.Format("`{0}` {1}({2}) {3}NULL {4}",
                  Name,
                  Type,
                  Size == VarCharMax ? "MAX" : Size.ToString(),
                  this.IsNullable ? "" : "NOT ",
                  Default
                  );
        }

        /// <summary>
        /// Instance form of copyOf; a null newName keeps the current name.
        /// </summary>
        public TableColumn ShallowCopy(string newName = null)
        {
            TableColumn copy = (TableColumn)MemberwiseClone();
            if (newName != null)
                copy.Name = newName;
            return copy;
        }

        /// <summary>
        /// Maps the column type to the .NET type used for its values; Timestamp maps to byte[], Xml
        /// to string, and any type not listed falls back to object.
        /// </summary>
        public Type SystemType
        {
            get
            {
                switch(Type) {
                    case SqlDbType.Bit:
                        return typeof(bool);
                    case SqlDbType.TinyInt:
                        return typeof(byte);
                    case SqlDbType.SmallInt:
                        return typeof(short);
                    case SqlDbType.Int:
                        return typeof(int);
                    case SqlDbType.BigInt:
                        return typeof(long);
                    case SqlDbType.Decimal:
                    case SqlDbType.Money:
                    case SqlDbType.SmallMoney:
                        return typeof(decimal);
                    case SqlDbType.Float:
                        return typeof(double);
                    case SqlDbType.Real:
                        return typeof(float);
                    case SqlDbType.Binary:
                    case SqlDbType.Image:
                    case SqlDbType.VarBinary:
                        return typeof(byte[]);
                    case SqlDbType.Char:
                    case SqlDbType.NChar:
                    case SqlDbType.NText:
                    case SqlDbType.NVarChar:
                    case SqlDbType.Text:
                    case SqlDbType.VarChar:
                        return typeof(string);
                    case SqlDbType.DateTime:
                    case SqlDbType.SmallDateTime:
                    case SqlDbType.Date:
                    case SqlDbType.DateTime2:
                        return typeof(DateTime);
                    case SqlDbType.Timestamp:
                        return typeof(byte[]);
                    case SqlDbType.UniqueIdentifier:
                        return typeof(Guid);
                    case SqlDbType.Xml:
                        return typeof(string);
                }
                return typeof(object);
            }
        }

        /// <summary>
        /// Rough storage size in bytes of one value. Text types count two bytes per unit of Size
        /// and binary types count Size, so a MAX column (Size -1) gives -2 or -1. Money,
        /// SmallMoney, Xml and every other unlisted type throw.
        /// </summary>
        public int EstimatedSizeInBytes
        {
            get
            {
                switch (Type)
                {
                    case SqlDbType.Bit:
                        return 1;
                    case SqlDbType.TinyInt:
                        return 1;
                    case SqlDbType.SmallInt:
                        return 2;
                    case SqlDbType.Int:
                        return 4;
                    case SqlDbType.BigInt:
                        return 8;
                    case SqlDbType.Binary:
                    case SqlDbType.Image:
                    case SqlDbType.VarBinary:
                        return Size;
                    case SqlDbType.SmallDateTime:
                    case SqlDbType.Date:
                        return 4;
                    case SqlDbType.DateTime:
                    case SqlDbType.DateTime2:
                        return 8;
                    case SqlDbType.Float:
                        return 8;
                    case SqlDbType.Real:
                        return 4;
                    case SqlDbType.Decimal:
                        return 16;
                    case SqlDbType.UniqueIdentifier:
                        return 16;
                    case SqlDbType.Timestamp:
                        return 8;
                    case SqlDbType.Char:
                    case SqlDbType.NChar:
                    case SqlDbType.NText:
                    case SqlDbType.NVarChar:
                    case SqlDbType.Text:
                    case SqlDbType.VarChar:
                        return Size * 2;
                    default:
                        throw new InvalidOperationException("Unexpected column type " + Type);
                }
            }
        }

        /// <summary>
        /// Value a new row gets for this column when none is supplied. A Zero or One default wins
        /// over nullability and yields a bool for Bit and a boxed int otherwise, even for BigInt or
        /// Decimal columns. NewUuid yields a fresh random Guid. Without such a default, nullable
        /// columns get null and non-nullable ones a type-based value.
        /// </summary>
        public object GetDefaultValue()
        {
            switch(Default.Type) {
                case DefaultValueType.Zero:
                    return Type == SqlDbType.Bit ? false : 0 as object;
                case DefaultValueType.One:
                    return Type == SqlDbType.Bit ? true : 1 as object;
                case DefaultValueType.NewUuid:
                    return Guid.NewGuid();
                default:
                    break; // defer to nullability and .NET mapping
            }
            if (IsNullable)
                return null;
            var st = SystemType;
            // Non-nullable text gets an empty string, and dates get 1 January 1900 rather than
            // DateTime.MinValue.
            if (st == typeof(string))
                return string.Empty;
            if (st == typeof(DateTime))
                return new DateTime(1900, 1, 1);
            if (st.IsValueType) {
                // A Guid column named exactly NoteID gets SequentialGuid.Generate() instead of
                // Guid.Empty.
                if (Name == "NoteID" && st == typeof(Guid))
                    return SequentialGuid.Generate();
                return Activator.CreateInstance(st); // default(T) for your type
            }
            // Reached for byte[] and object types, so non-nullable binary columns still get null.
            return null;
        }

    }


    

}
