using System;

namespace Garlezo.Core.Data
{
    /// <summary>
    /// Key field matched with BETWEEN in generated table statements. Value holds the lower bound
    /// and ToValue the upper bound.
    /// </summary>
    [Serializable]
    public class KxBETWEENDataValue : KxDataValue
    {
        private object toValue;
        public object ToValue
        {
            get { return toValue; }
            set { toValue = value; }
        }

        public KxBETWEENDataValue(string name, object fromValue, object toValue, KxValueType dataType) :
            base(name, fromValue, dataType)
        {
            this.toValue = toValue;
        }
    }
}
