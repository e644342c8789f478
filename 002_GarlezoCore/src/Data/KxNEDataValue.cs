/*
 * Marks a key field as a not-equal test, adding no data or behaviour of its own, since each
 * constructor passes its arguments straight to KxDataValue. MakeSql checks for this type and
 * writes <> for values or IS NOT NULL for DBNull.Value.
 */
namespace Garlezo.Core.Data
{
    public class KxNEDataValue : KxDataValue
    {
        public KxNEDataValue(string name, object value) :
            base(name, value)
        {
        }
        public KxNEDataValue(string name, object value, KxValueType dataType) :
            base(name, value, dataType)
        {
        }
        public KxNEDataValue(string name, object value, KxValueType dataType, bool allowsNull) :
            base(name, value, dataType, allowsNull)
        {
        }
        public KxNEDataValue(string name, object value, KxValueType dataType, int size) :
            base(name, value, dataType,size)
        {
        }
        public KxNEDataValue(string name, object value, KxValueType dataType, int size, bool allowsNull) :
            base(name, value, dataType,size,allowsNull)
        {
        }
    }
}
