/*
 * Holds one sort key for KxData: a field name and a direction, ascending unless set otherwise.
 * BuildOrderBy reads the entries in order to write the ORDER BY clause of generated Select
 * statements.
 */
namespace Garlezo.Core.Data
{
    public class KxDataOrder
    {
        private KxDataOrderType orderType = KxDataOrderType.Ascending;

        public KxDataOrderType OrderType
        {
            get { return orderType; }
            set { orderType = value; }
        }

        private string fieldName;

        public string FieldName
        {
            get { return fieldName; }
            set { fieldName = value; }
        }
        /// <summary>
        /// Leaves the direction at its Ascending default.
        /// </summary>
        public KxDataOrder(string FieldName)
        {
            this.FieldName = FieldName;
        }
        public KxDataOrder(string FieldName, KxDataOrderType orderType)
        {
            this.FieldName = FieldName;
            this.OrderType = orderType;
        }
      }
}
