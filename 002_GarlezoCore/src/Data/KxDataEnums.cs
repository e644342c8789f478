namespace Garlezo.Core.Data
{
    /// <summary>
    /// What a KxData call does with its target.
    /// </summary>
    public enum ActionType
    {
        Select,
        Insert,
        Update,
        Delete,
        Scalar,
        ScalarCount,
        ExecuteProcedure
    }

    /// <summary>
    /// Where a KxData call's SQL comes from: a stored procedure, a generated table statement, a
    /// named statement in the KxResource table (Dynamic), the target name itself (Static), or
    /// nothing at all.
    /// </summary>
    public enum TargetType
    {
        StoredProc,
        Table,
        Dynamic,
        Static,
        NoTarget
    }

    public enum KxValueType
    {
        Short,
        Int,
        Long,
        Boolean,
        String,
        DateTime,
        Image,
        Decimal,
        Guid,
        Text
    }

    public enum KxDataOrderType
    {
        Ascending,
        Descending
    }
}
