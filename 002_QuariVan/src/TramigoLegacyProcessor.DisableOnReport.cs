/*
 * Tries several payload formats in turn, fills a dynamic content object from the first that
 * matches, and stores it on the destination.
 */
using System;
using System.Dynamic;
using System.Text.RegularExpressions;

namespace QuariVan
{
	public partial class TramigoLegacyProcessor : TramigoProcessor 
	{
		static bool processDisableOnReport(byte[] bytes, TramigoProcessedData dest, EReportType type)
		{
			dynamic content = new ExpandoObject();
			bool handled = false;

			// The generic report pattern is tried when the disable-on pattern fails.
			Match match = _rgxDisableOnReport.Match(dest.PayloadString);
			if (!match.Success)
			{
                match = _rgxGenericReport.Match(dest.PayloadString);
			}
			if (match.Success)
			{
				getMainReportCommonFields(content, match);
				handled = true;
			}

			// In case FORMAT1 doesn't match, try other fromats
			if (!handled)
			{
				Match gnsMatch = null;
				handled = doMatchGenericAnalog(bytes, dest, content, out gnsMatch);
			}
			if (!handled)
			{
				handled = doMatchNoCoord(bytes, dest, content);
			}
			
			// Type and ContentObject are set even when no format matched, so callers must check
			// the returned flag.
			content.Type = (int)type;
			dest.ContentObject = content;
			return handled;
		}
	}

}
