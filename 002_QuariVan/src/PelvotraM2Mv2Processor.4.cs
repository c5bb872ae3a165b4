
namespace QuariVan
{
    public partial class PelvotraM2Mv2Processor : PelvotraProcessor
    {
        /// <summary>
        /// Only tags the content type; the bytes are not read.
        /// </summary>
        public static void processExtendedReportInput(byte[] bytes, PelvotraProcessedData dest)
        {
            // 22 marks this as the extended report type.
            dest.ContentObject.Type = 22;
        }
    }
}
