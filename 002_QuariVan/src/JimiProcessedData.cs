namespace QuariVan
{
    /// <summary>
    /// Carries no fields of its own; only its DraleVik base is used.
    /// </summary>
    public class JimiProcessedData : DraleVik
    {


        public JimiProcessedData()
        {

        }




    }
}
