
/*
 * Extended report input only sets the destination's content object type to 22.
 */
namespace QuariVan
{
    public partial class TramigoM2Mv2Processor : TramigoProcessor
    {
        public static void processExtendedReportInput(byte[] bytes, TramigoProcessedData dest)
        {
            dest.ContentObject.Type = 22;
        }
    }
}
