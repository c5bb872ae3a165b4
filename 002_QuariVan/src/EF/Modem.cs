using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace QuariVan.EF
{
    /// <summary>
    /// A listener of the gateway, named by its pseudo-IMEI, with the port it listens on.
    /// </summary>
    [Table("Modem")]
    public class Modem
    {
        public int ID { get; set; }
        public string IMEI { get; set; }
        public string Port { get; set; }
        public Nullable<bool> Active { get; set; }
    }
}
