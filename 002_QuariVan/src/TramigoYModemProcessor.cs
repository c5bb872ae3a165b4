/*
 * Classifies Tramigo messages during a firmware transfer and tracks its progress on the client.
 * Text replies starting 'fw,start' or 'fw,update' after a 20-byte prefix are first parsed by
 * TramigoLegacyProcessor. They then switch the client into binary mode and store the result as its
 * LastTramigoProcessedData. Later binary buffers carrying ACK, NAK or UCK bytes update flags and a
 * CurrentPacket counter on that stored result's dynamic ContentObject, so a start or update reply
 * must arrive first. The counter advances on ACK and is re-synchronised from the one-byte packet
 * number that follows a NAK.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuariVan;

public class TramigoYModemProcessor : TramigoProcessor
{
    // | fw,start,<length> | Firmware authorization start |
    //  | 5x fw,update,<packet-nr> | Firmware update response, move to packet nr |
    //  | NAK(21) | Block Request |
    //  | ACK(6) | Last Block ACK’d (sent from terminal) |
    //  | UCK(67) | Current Transfer complete or no more data available to send (sent from terminal) |
    
    public const string RESPONSE_FW_START = "fw,start";
    public const string RESPONSE_FW_UPDATE = "fw,update";
    public const string PATTERN_RESPONSE_FW_START = @"^fw,start.*";
    public const string PATTERN_RESPONSE_FW_UPDATE = @"^fw,update,(?<PacketIndex>\d+).*";
    
    public const byte FW_ACK = 0x06; // 6  // Last Block ACK'd (sent from terminal)
    public const byte FW_UCK = 0x43; // 67 // Current Transfer complete or no more data available to send (sent from terminal)
    public const byte FW_NAK = 0x15; // 21 // Block Request
    public const byte FW_PLUS = 0x2B; // 43
    
    /// <summary>
    /// Compiled once and shared by the static checks and by processFwUpdate, which reads the
    /// PacketIndex group.
    /// </summary>
    private static readonly Regex _rgxResponseFwStart = new (PATTERN_RESPONSE_FW_START, RegexOptions.Compiled);
    private static readonly Regex _rgxResponseFwUpdate = new (PATTERN_RESPONSE_FW_UPDATE, RegexOptions.Compiled);
    
    public static bool IsFwStart(TMClientReceivedData d)
    {
        var l = d.Data.ToList();
        // Twenty bytes or fewer leave no text after the 20-byte prefix, so the message cannot be a
        // start reply; the remaining text is matched from its first character.
        if (l.Count <= 20) return false;
        var bData = l.Skip(20).ToArray();
        var sData = System.Text.Encoding.ASCII.GetString(bData);
        var mFwStart = _rgxResponseFwStart.Match(sData);
        return mFwStart.Success;
    }

    public static bool IsFwUpdate(TMClientReceivedData d)
    {
        var l = d.Data.ToList();
        // Same 20-byte prefix rule as IsFwStart, but the pattern also needs a decimal packet
        // number after 'fw,update,'.
        if (l.Count <= 20) return false;
        var bData = l.Skip(20).ToArray();
        var sData = System.Text.Encoding.ASCII.GetString(bData);
        var mFwUpdate = _rgxResponseFwUpdate.Match(sData);
        return mFwUpdate.Success;
    }
    
    public static bool StartsWithYModemData(TMClientReceivedData d)
    {
        // An empty buffer yields 0, which matches no case, so it is not YModem data; only the
        // first byte is inspected, and FW_PLUS is not accepted.
        var bData = d.Data.FirstOrDefault();
        switch (bData)
        {
            case FW_ACK:
            case FW_UCK:
            case FW_NAK:
                return true;
            default:
                return false;
        }
    }

    public static bool IsYModemData(TMClientReceivedData args)
    {
        return IsFwStart(args) || IsFwUpdate(args) || StartsWithYModemData(args);
    }

    public override ProcessedData Process(TMClientReceivedData data)
    {
        return ProcessData(data);
    }

    /// <summary>
    /// Start is tested before update, and both return the client's stored result, which the helper
    /// has just replaced. Any other buffer needs a stored result from an earlier start or update,
    /// or it throws.
    /// </summary>
    public static TramigoProcessedData ProcessData(TMClientReceivedData args)
    {
        var client = (TramigoClient)args.Client;
        
        if (IsFwStart(args))
        {
            processFwStart(args);
            return client.LastTramigoProcessedData!;
        }

        if (IsFwUpdate(args))
        {
            processFwUpdate(args);
            return client.LastTramigoProcessedData!;
        }

        var lastData = client.LastTramigoProcessedData;
        if (lastData == null) throw new Exception("Tramigo client in binary mode has no processed data");

        var data = args.Data;

        dynamic cObject = resolveLastDataDynamicContent(lastData);
        // Contains searches the whole buffer, not just its start. ACK is tested before NAK and
        // UCK, so a buffer holding both ACK and NAK counts as ACK only when the ACK comes first.
        if (data.Contains(FW_ACK) && (Array.IndexOf(data, FW_NAK) == -1 || Array.IndexOf(data, FW_ACK) < Array.IndexOf(data, FW_NAK)))
        {
            cObject.IsFwAck = true;
            cObject.IsFwNak = false;
            cObject.IsFwUck = false;
            // An ACK moves on to the next packet, e.g. 7 becomes 8.
            cObject.CurrentPacket++;
        }
        else if (data.Contains(FW_NAK))
        {
            cObject.IsFwNak = true;
            cObject.IsFwAck = false;
            cObject.IsFwUck = false;
            cObject.CurrentPacket = getRequestedPacket(cObject.CurrentPacket, data);
        }
        else if (data.Contains(FW_UCK))
        {
            // Completion changes only the flags; CurrentPacket keeps its value.
            cObject.IsFwUck = true;
            cObject.IsFwNak = false;
            cObject.IsFwAck = false;
        }

        // The stored object is mutated in place and returned, so the client's
        // LastTramigoProcessedData already holds the new flags and counter.
        return lastData;
    }

    private static int getRequestedPacket(int lastPacket, byte[] data)
    {
        var iFeedback = Array.FindIndex(data, d => d == FW_NAK);
        // The requested packet is the byte right after the first NAK; a NAK as the last byte has
        // none and throws.
        if (iFeedback == -1 || iFeedback + 1 >= data.Length) throw new Exception("Missing request packet");
        
        // Keeps the high bits of the last packet and replaces its low byte, then shifts by 256
        // when the result lies more than 128 away. For example, last 300 with byte 5 gives 256 | 5
        // = 261, unchanged. Last 260 with byte 254 gives 510, more than 128 ahead, so 254. Last
        // 254 with byte 2 gives 2, more than 128 behind, so 258.
        int bFeedbackContent = (lastPacket & ~byte.MaxValue) | data[iFeedback + 1];
        
        // The last packet counter supplies the high bits; the nearest match to it is taken
        if (bFeedbackContent - lastPacket > (byte.MaxValue + 1) / 2 && bFeedbackContent > byte.MaxValue)
            bFeedbackContent -= byte.MaxValue + 1;
        else if (lastPacket - bFeedbackContent > (byte.MaxValue + 1) / 2)
            bFeedbackContent += byte.MaxValue + 1;
        return bFeedbackContent;
    }

    private static ExpandoObject resolveLastDataDynamicContent(TramigoProcessedData lastData)
    {
        // Creates and attaches an empty ExpandoObject when the result has none, so the later
        // dynamic assignments have a target.
        dynamic cObject = lastData.ContentObject;
        if (cObject == null)
        {
            cObject = new ExpandoObject();
            lastData.ContentObject = cObject;
        }

        if (!lastData.HasProperty(@"IsFwAck"))
        {
            initContentObject(cObject);
        }

        return (ExpandoObject)cObject;
    }

    private static void initContentObject(dynamic cObject)
    {
        // CurrentPacket starts at 0, the value an ACK increments or a NAK's low byte is merged
        // into.
        cObject.IsFwAck = false;
        cObject.IsFwNak = false;
        cObject.IsFwUck = false;
        cObject.CurrentPacket = 0;
    }

    private static TramigoProcessedData processFwStart(TMClientReceivedData args)
    {
        // Parses the text reply through the legacy processor; only IsFwAck is set here, while the
        // other flags and CurrentPacket keep whatever the content object held.
        var lastData = TramigoLegacyProcessor.ProcessData(args);
        
        dynamic cObject = resolveLastDataDynamicContent(lastData);
        cObject.IsFwAck = true;
        lastData.ContentObject = cObject;
        
        var client = (TramigoClient)args.Client;
        // Storing the result on the client is what ProcessData later requires before it can handle
        // ACK, NAK and UCK buffers.
        client.IsBinaryMode = true;
        client.LastTramigoProcessedData = lastData;
        return lastData;
    }
    
    /// <summary>
    /// Auswertung von "fw,update"
    /// </summary>
    /// <param name="args"></param>
    private static TramigoProcessedData processFwUpdate(TMClientReceivedData args)
    {
        var lastData = TramigoLegacyProcessor.ProcessData(args);
        
        dynamic cObject = resolveLastDataDynamicContent(lastData); 
        
        // The packet number is read from the parsed PayloadString, e.g. 'fw,update,12' sets
        // CurrentPacket to 12.
        var m = _rgxResponseFwUpdate.Match(lastData.PayloadString);
        if (m.Success)
        {
            cObject.IsFwAck = true;
            var sPacket = m.Groups["PacketIndex"].ToString();
            cObject.CurrentPacket = int.Parse(sPacket);//if not success, the CurrentPacket ↑ is used
        }

        lastData.ContentObject = cObject;

        var client = (TramigoClient)args.Client;
        client.IsBinaryMode = true;
        client.LastTramigoProcessedData = lastData;
        return lastData;
    }
}
