/*
 * Contract for looking up the ControlCenter record tied to a numeric device id.
 */
namespace QuariVan
{
    public interface IControlCenterRepository
    {   
        QuariVan.EF.ControlCenter getByDeviceId(int deviceid);
     
    }
}
