namespace QuariVan
{
    /// <summary>
    /// Interface for TramigoClient to enable testing with mocks
    /// </summary>
    public interface ITramigoClient
    {
        /// <summary>
        /// IsBinaryMode can be set from outside; IncompleteData is read-only.
        /// </summary>
        bool IsBinaryMode { get; set; }
        IncompleteDataManager IncompleteData { get; }
    }
}
