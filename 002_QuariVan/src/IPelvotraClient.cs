namespace QuariVan
{
    /// <summary>
    /// Interface for PelvotraClient to enable testing with mocks
    /// </summary>
    public interface IPelvotraClient
    {
        /// <summary>
        /// IsBinaryMode can be set from outside; IncompleteData is read-only.
        /// </summary>
        bool IsBinaryMode { get; set; }
        IncompleteDataManager IncompleteData { get; }
    }
}
