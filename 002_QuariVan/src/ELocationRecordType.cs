namespace QuariVan
{
    /// <summary>
    /// LocationReport.Type codes of the Queclink reports. Shared meanings take the EReportType
    /// number: a position with speed is moving, a stop after a trip start is stopped and a stop
    /// with no start location is parked, as TripReportCheckService.GetReportTypeFromSpeed does.
    /// </summary>
    public enum ELocationRecordType
    {
        GPSReceive = (int)EReportType.Info,
        SpeedLimit = (int)EReportType.Moving,
        StopReport = (int)EReportType.Stopped,
        FirstReport = (int)EReportType.Parked,
        IgnitionOn = (int)EReportType.IgnitionOn,
        IgnitionOff = (int)EReportType.IgnitionOff,
        HarshAccellerate = (int)EReportType.HarshAcceleration,
        HarshBraking = (int)EReportType.HarshDeceleration,
        HarshCornering = (int)EReportType.HarshCornering,
        Tilt = (int)EReportType.TiltAlarm,
        LowPower = (int)EReportType.Power,
        MainPowerDisconnected = (int)EReportType.PowerCut,
        Min15NoMovementAlarm = (int)EReportType.MotionAlarm,
        MainPoweredMounted = 200,
        OBDIIConnected = 201,
        OBDIIDisconnected = 202,
        MultiInOneReport = 203,
        VibrationReport = 204,
        NoVibrationReport = 205
    }
}
