namespace QuariVan
{
    /// <summary>
    /// What a Permission row's Access_Value names; zero is left for an unset type.
    /// </summary>
    public enum EPermissionTypes
    {
        Device = 1
    }
}
