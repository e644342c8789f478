namespace Garlezo.Core.Resources
{
    /// <summary>
    /// Gives the text saved under a name in the KxResource table, such as the SQL of a dynamic
    /// KxData statement.
    /// </summary>
    public class KxResourceProvider
    {
        public KxResourceProvider()
        {
        }

        /// <summary>
        /// The stored text, or an empty string when no resource has that name.
        /// </summary>
        public string GetResource(string name)
        {
            return KxResource.Translate(KxResource.GetResourceData(name));
        }
    }
}
