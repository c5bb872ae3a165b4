using NLog;
using System.Security.Cryptography;
using System.Numerics;
using System.Linq.Expressions;

namespace QuariVan
{
    public partial class FCTTMProcessor : TMProcessor
    {
    }
}
