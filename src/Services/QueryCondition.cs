namespace LANNOLOR.Services
{
    /// <summary>
    /// One condition of a repository query's filter. The ISYBAU repository ignores filters, so it
    /// carries no members.
    /// </summary>
    public class QueryCondition
    {
    }
}
