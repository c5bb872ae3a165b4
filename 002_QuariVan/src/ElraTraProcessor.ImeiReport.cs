/*
 * Hex-encodes the first eight bytes of the processed content and attaches them to the destination
 * as a dynamic report with an IMEI field.
 */
using System.Dynamic;
using System.Linq.Expressions;
using System.Text.Json;

namespace QuariVan;
public partial class ElraTraProcessor : TMProcessor {

	private static void processReportIMEI(byte[] data, ElraTraProcessedData dest)
	{
		byte[] content = dest.Content;
		dynamic report = new ExpandoObject();
		// Extract first 8 bytes for IMEI
		byte[] imeiBytes = new byte[8];
		// Throws if Content holds fewer than eight bytes.
		System.Buffer.BlockCopy(content, 0, imeiBytes, 0, 8);
		// Convert to hex string
		string imei = BitConverter.ToString(imeiBytes).Replace("-", "");
		report.IMEI = imei;
		dest.ContentObject = report;
	}
}
