/*
 * Processes outbound commands through the base polling service. When the constructor flag is set,
 * it then pushes a STUP settings command directly to the device after each processed command. A
 * timestamped cache entry for each device limits that push. The command is sent when no entry
 * exists or when the entry is more than an hour old, and the entry is rewritten after a send.
 */
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan;

public class ElratraG0OutboundMessageService : OutboundMessagePollingService
{
    const string KEY_FCT_FORCE_DEFAULT_SETTINGS = "FCT_FORCE_DEFAULT_SETTINGS_{0}"; //device id
    const int FCT_FORCE_DEFAULT_SETTINGS_TIMEOUT_MIN = -60; //force settings every hour
    ICache _cache;
    bool _forceDefaultSettings;

    public ElratraG0OutboundMessageService(ICache cache, IMQ mq, NLog.ILogger logger, IOutboundMessageRepository outboundMessageRepository, bool forceDefaultSettings) : base(mq, logger, outboundMessageRepository, null)
    {
        _cache = cache;
        _forceDefaultSettings = forceDefaultSettings;
    }

    public override void process( OutboundMessageCommand command )
    {
        // The cast throws if the command is of another type, so this service accepts only commands
        // for this device family.
        ElraTraG0OutboundMessageCommand cancmd = (ElraTraG0OutboundMessageCommand)command;
        
        //process the command as usual
        base.process( cancmd );

        //SFCT settings command doesn't need to be queued, will be processed on the fly
        if (_forceDefaultSettings)
        {
            sendForceDefaultSettings( cancmd );
        }
    }

    public void sendForceDefaultSettings( ElraTraG0OutboundMessageCommand command )
    {
        Device d = command.Destination;
        string cacheKey = string.Format( KEY_FCT_FORCE_DEFAULT_SETTINGS, d.ID );
        bool hasKey = _cache.HasKey(cacheKey);
        DateTime? lastsent = null;
        if (hasKey)
        {
            lastsent = _cache.GetKeyTimestamp(cacheKey);
        }
        bool resend = false;
        // If the key exists but has no timestamp, resend stays false and the method returns.
        // Example: last sent at 10:00 and checked at 11:30, 10:00 is earlier than the 10:30
        // threshold, so the command is sent again.
        if (lastsent != null)
        {
            if (lastsent < DateTime.Now.AddMinutes(FCT_FORCE_DEFAULT_SETTINGS_TIMEOUT_MIN))
            {
                resend = true;
            }
        }
        if (hasKey && !resend) 
        {
            //don't resend
            return;
        }

        // Carries the current UTC time as HHmmss plus 60, e.g. at 14:27:02 UTC the message is
        // "STUP,142702,60".
        try {
            //STUP,CurrentTime,HR,BrakingThreshold,AccThreshold,CorneringThreshold,AlarmFlag,PowerCutAlarm,SpeedingVoice
            //180223,00:00,00:00,00:00,18:00,23:59,,S,S,S,0,0,S,,E,N,N,,,,,,,,,,,,,60,60,60,60,N,001320,,,D,E,,,,,
            //STUP,142702,60
            string message = string.Format( "STUP,{0},60", DateTime.UtcNow.ToString("HHmmss"));
            command.send( message );
            // Rewriting the entry restarts the one-hour window for this device.
            _cache.CacheTimestamped<bool>(cacheKey, true);
        } catch ( Exception e )
        {
            // Exceptions here are logged rather than rethrown, so process never fails because of
            // this step.
            _logger.Info("Failed sending command: " + e.Message);
        }
    }

}
