namespace QuariVan
{
    public enum EDeviceType
    {
        T22 = 1,
        T23Track,
        T23Premium,
        Pocket,
        T24,
        ElraTraOBD,
        QueclinkOBD,
        T24ESim,
        PelvotraIQLAT,
        PelvotraLite,
        T24Fleet,
        T24FleetEsim,
        MCPTT = 14,
        ElraTraG0 = 15,
        G501 = 16,
        G500M = 17,
        C32 = 18,
        FCTTM = 19
    }
}
