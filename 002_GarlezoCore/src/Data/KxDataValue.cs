/*
 * Holds one named value for a KxData call with its SQL-facing details: value type, whether null is
 * allowed and a field size. Each constructor chains to a shorter one, so name and value are set
 * first and each overload adds one setting.
 */
using System;

namespace Garlezo.Core.Data
{
    /// <summary>
    /// A named value for a KxData call: a key field, a data parameter or an output parameter.
    /// Not nullable and without a size limit unless set.
    /// </summary>
    [Serializable]
    public class KxDataValue
    {
        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private object value;
        public object Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// String is used when only a name and value are given.
        /// </summary>
        private KxValueType valueType = KxValueType.String;
        public KxValueType ValueType
        {
            get { return valueType; }
            set { valueType = value; }
        }

        private bool nullable = false;
        public bool Nullable
        {
            get { return nullable; }
            set { nullable = value; }
        }

        /// <summary>
        /// Zero means no size has been set.
        /// </summary>
        private int fieldSize = 0;
        public int FieldSize
        {
            get { return fieldSize; }
            set { fieldSize = value; }
        }

        public KxDataValue(string name, object value)
        {
            this.name = name;
            this.value = value;
        }

        public KxDataValue(string name, object value, KxValueType dataType)
            : this(name, value)
        {
            this.valueType = dataType;
        }

        public KxDataValue(string name, object value, KxValueType dataType, bool allowsNull)
            : this(name, value, dataType)
        {
            this.nullable = allowsNull;
        }

        public KxDataValue(string name, object value, KxValueType dataType, int size)
            : this(name, value, dataType)
        {
            this.fieldSize = size;
        }

        /// <summary>
        /// Chains through the size overload, which in turn sets name, value and type, then adds
        /// nullability.
        /// </summary>
        public KxDataValue(string name, object value, KxValueType dataType, int size, bool allowsNull)
            : this(name, value, dataType, size)
        {
            this.nullable = allowsNull;
        }
    }
}
